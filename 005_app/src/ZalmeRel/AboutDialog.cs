/*
 * Builds the about window in code: a stack holding the optional brand image, the program's name,
 * its assembly version and a button that closes it. Nothing is shown until the caller opens the
 * window.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Synevan.App;

namespace ZalmeRel
{
    /// <summary>
    /// About box: the brand image, the program's name and version, and an OK button.
    /// </summary>
    public class AboutDialog : Window
    {
        public AboutDialog(ImageSource brandImage)
        {
            // GetEntryAssembly is null when no managed entry point started the process, so the
            // assembly holding this class is used instead.
            Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = assembly.GetName();
            string name = SynevanAppContext.AppDisplayName ?? assemblyName.Name;

            Title = "About " + name;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The main window becomes the owner only when it is another window that is already
            // loaded, since WPF rejects a window as its own owner or one not yet shown.
            if (Application.Current != null && Application.Current.MainWindow != this
                && Application.Current.MainWindow != null && Application.Current.MainWindow.IsLoaded)
                Owner = Application.Current.MainWindow;

            var panel = new StackPanel { Margin = new Thickness(16), MinWidth = 260 };
            if (brandImage != null)
                panel.Children.Add(new Image { Source = brandImage, MaxHeight = 160, MaxWidth = 400, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 0, 12) });
            panel.Children.Add(new TextBlock { Text = name, FontSize = 18, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            panel.Children.Add(new TextBlock { Text = "Version " + assemblyName.Version, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });

            var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, MinWidth = 80, Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            // Setting DialogResult closes the window, but it is only allowed when the window was
            // opened with ShowDialog; Enter and Esc both activate this button.
            ok.Click += (sender, e) => DialogResult = true;
            panel.Children.Add(ok);

            Content = panel;
        }
    }
}
