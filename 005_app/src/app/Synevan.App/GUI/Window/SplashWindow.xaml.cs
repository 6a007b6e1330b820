/*
 * Splash window showing two images that closes itself through a thread-pool timer. Each first
 * close request is cancelled so the window fades out over one second and then really closes. Close
 * marshals onto the UI thread because the timer callback runs off it.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ZalmeRel
{
	public partial class SplashWindow : Window, IDisposable
	{
		private readonly Timer CloseTimer;

		public SplashWindow( ImageSource icon, ImageSource brand )
		{
			InitializeComponent();

			IconImage.Source = icon;
			BrandImage.Source = brand;

			Closing += SplashWindow_Closing;

			// The first tick comes after 10 s and repeats every 10 s until it is disposed in
			// Closing.
			CloseTimer = new Timer( _ => Close(), 0, 10000, 10000 );
		}

		private void SplashWindow_Closing( object sender, CancelEventArgs e )
		{
			CloseTimer.Dispose();
			// Unsubscribing lets the Close issued when the fade completes go through instead of
			// being cancelled again.
			Closing -= SplashWindow_Closing;
			e.Cancel = true;
			var fade = new DoubleAnimation( 0, TimeSpan.FromSeconds( 1 ) );
			fade.Completed += ( s, _ ) => Close();
			BeginAnimation( OpacityProperty, fade );
		}

		public new void Close()
		{
			if( Dispatcher.CheckAccess() == true )
			{
				base.Close();
			}
			else
			{
				Dispatcher.Invoke( System.Windows.Threading.DispatcherPriority.Normal, new Action( () => base.Close() ) );
			}
		}

		protected virtual void Dispose( bool disposing )
		{
			if( disposing == true )
			{
				CloseTimer.Dispose();
			}
		}

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
	}
}
