using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Synevan.App;
using Synevan.Shared;
using Synevan.Shared.Controls;

namespace ZalmeRel
{
	/// <summary>
	///  Opens the welcome window (new, open, examples, recent files) over the file menu's actions.
	/// </summary>
	public static class G2Welcome
	{
		/// <summary>
		///  Shows the welcome window as a dialog owned by the main window.
		/// </summary>
		public static void Show()
		{
			var context = SynevanAppContext.Current;
			// A new Args is made on each call, so ShowWelcome starts true every time.
			var welcome = new Welcome(new Actions(FileRibbonMenu.Instance), new TraceLogger(), context.Samples, new Args());
			Window owner = Application.Current?.MainWindow;
			// The same owner rule as the about box: never itself, and only a loaded window.
			if (owner != null && owner != welcome && owner.IsLoaded)
				welcome.Owner = owner;
			// This blocks until the welcome window closes.
			welcome.ShowDialog();
		}

		#region Nested Types
		/// <summary>
		///  The welcome window's actions, done by the file menu; opening asks first to save a modified project.
		/// </summary>
		private class Actions : IWelcomeActions
		{
			private readonly FileRibbonMenu menu;

			public Actions(FileRibbonMenu menu)
			{
				this.menu = menu;
			}

			public bool OpenProject()
			{
				// Short-circuits: if the save prompt is cancelled, no file dialog opens and false
				// is returned.
				return menu.PromptToSave() && menu.OpenProjectDialog();
			}

			public void OpenExample(string file)
			{
				if (menu.PromptToSave())
					menu.OpenExampleProject(file);
			}

			public void OpenRecentFile(string file)
			{
				if (menu.PromptToSave())
					menu.OpenRecentProject(file);
			}

			public void NewProject()
			{
				menu.NewProject();
			}
		}

		/// <summary>
		///  What the welcome window shows: its title and text, the recent files and the brand image.
		/// </summary>
		private class Args : IWelcomeArgs
		{
			private bool showWelcome = true;

			public string Title => SynevanAppContext.AppDisplayName + " - Welcome";

			public bool ShowWelcome
			{
				get { return showWelcome; }
				set { showWelcome = value; }
			}

			/// <summary>
			/// A fresh copy is made on each read, so later changes to the list do not alter an
			/// array already handed out.
			/// </summary>
			public string[] RecentFiles => SynevanAppContext.Current.AppSettings.RecentFiles.ToArray();

			public string Description => "Welcome to " + SynevanAppContext.AppDisplayName + ": start a new project, open one, or try an example.";

			public ImageSource FileIcon => SynevanAppContext.Current.BrandImage;

			public double InitialAspectScaleFactor => 1;
		}

		/// <summary>
		///  Writes the welcome window's messages to <see cref="Trace"/>.
		/// </summary>
		internal class TraceLogger : ILogger
		{
			public void Info(object data)
			{
				// Passing the data as an argument keeps braces in it from being read as format
				// items.
				Trace.TraceInformation("{0}", data);
			}

			public void Error(Exception ex)
			{
				Trace.TraceError("{0}", ex);
			}

			public void Warn(object data)
			{
				Trace.TraceWarning("{0}", data);
			}

			public void Flush()
			{
				Trace.Flush();
			}
		}
		#endregion
	}
}
