/*
 * Shows a warning window that the user cannot close until a host id can be read through RLMHelper
 * or the application is shut down. Both buttons set allowClose before closing, because OnClosing
 * cancels every close attempt while that flag is false.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Synevan;
using Synevan.Shapes;
using G2;
using System.Windows.Threading;

namespace WelviRel.GUI
{
    /// <summary>
    /// Interaction logic for LicenseLostDialog.xaml
    /// </summary>
    public partial class LicenseLostDialog : Window
    {
        /// <summary>
        /// Cuts the 32x32 region starting at x=32 out of the icon strip; being static, it is loaded
        /// once and shared by all instances.
        /// </summary>
        private static readonly BitmapSource WarningImage = new CroppedBitmap(
            new BitmapImage(
                new Uri( "pack://application:,,,/WelviRel;component/Resources/Icons/MessageIcons.png" )
            ),
            new System.Windows.Int32Rect( 32, 0, 32, 32 )
        );

        private MessageBoxResult Result = MessageBoxResult.Cancel;

        private bool allowClose = false;

        private LicenseLostDialog()
        {
            InitializeComponent();

            this.MessageIcon.Source = WarningImage;

            // Owner is set only when the current thread has access to the main window; if that
            // check throws InvalidOperationException, the dialog simply has no owner.
            try
            {
                if ( Application.Current.MainWindow.CheckAccess() )
                {
                    this.Owner = Application.Current.MainWindow;
                }
            }
            catch ( InvalidOperationException ) { }
        }

        protected override void OnClosed( EventArgs e )
        {
            base.OnClosed( e );
        }

        protected override void OnClosing( CancelEventArgs e )
        {
            base.OnClosing( e );

            if ( !allowClose )
            {
                e.Cancel = true;

                return;
            }
        }

        private void OkButton_Click( object sender, RoutedEventArgs e )
        {
            // Tries three host id queries in turn and keeps the first non-null result; if all
            // three return null, the click does nothing and the dialog stays open.
            string hostid = Synevan.LicensingRLM.RLMHelper.Instance.GetHostId( 11 );
            if ( hostid == null )
            {
                hostid = Synevan.LicensingRLM.RLMHelper.Instance.GetHostId( 12 );
            }
            if ( hostid == null )
            {
                hostid = Synevan.LicensingRLM.RLMHelper.Instance.GetHostId( 13 );
            }
            if ( hostid != null )
            {
                this.allowClose = true;
                Close();
            }
        }

        private void ShutdownButton_Click( object sender, RoutedEventArgs e )
        {
            // Set before Shutdown so that OnClosing no longer cancels the closing of this window.
            this.allowClose = true;
            Application.Current.Shutdown();

        }
    }
}
