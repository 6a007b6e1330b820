/*
 * Shows the license log file from the local application data folder in a window, last line first,
 * reading it once when the window is built.
 */
#region Using directives

using Synevan.App;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;

#endregion

namespace WelviRel.GUI
{
    // Interaction logic for LicenseLogWindow.xaml
    public partial class LicenseLogWindow : Window
    {
        static string LicenseLogFile { get { return Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ) + "\\License.Log.txt"; } }
        public LicenseLogWindow( Window owner )
        {
            InitializeComponent();
            this.Owner = owner;

            RefreshLicenseLog();
        }
        void ButtonClose_Click( object sender, RoutedEventArgs e )
        {
            // Setting DialogResult requires the window to have been opened with ShowDialog.
            DialogResult = true;
            Close();
        }
        void RefreshLicenseLog()
        {
            // Any read failure, such as a missing file, is swallowed and leaves LogText as it was.
            try
            {
                string[] lines = File.ReadAllLines( LicenseLogFile );
                // The file's last lines appear first: lines A, B, C display as C, B, A.
                Array.Reverse( lines );
                LogText.Text = string.Join( "\n", lines );
            }
            catch
            {
            }
        }
    }
}
