/*
 * Contracts for a welcome screen: the actions it can trigger and the data it displays, such as
 * recent files and an icon.
 */
namespace Synevan.Shared.Controls
{
  public interface IWelcomeActions
	{
    bool OpenProject();
    void OpenExample(string file);
    void OpenRecentFile(string file);
    void NewProject();
	}

  public interface IWelcomeArgs
  {
    string Title { get; }
    bool ShowWelcome { get; set; }
    string[] RecentFiles { get; }
  	string Description { get; }
  	System.Windows.Media.ImageSource FileIcon { get; }
  	double InitialAspectScaleFactor { get; }
	}
}
