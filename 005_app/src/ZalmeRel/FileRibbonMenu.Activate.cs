using System;
using System.Windows;
using WelviRel.GUI;

namespace ZalmeRel
{
    public partial class FileRibbonMenu
    {
        /// <summary>The file menu's "Activate licence": the main window's activation, which the licence agent runs.</summary>
        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            // Only UnauthorizedAccessException is caught and shown as a warning; any other
            // failure, including a main window of another type, propagates.
            try
            {
                ((MainWindow)Application.Current.MainWindow).TryActivateLicense();
            }
            catch (UnauthorizedAccessException ex)
            {
                SynevanMessageBox.Show(MessageBoxImage.Warning, ex.Message);
            }
        }
    }
}
