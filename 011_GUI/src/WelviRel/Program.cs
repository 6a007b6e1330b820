using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Windows;
using Synevan.App;
using Synevan.Data;
using Synevan.G2Cmd;
using Synevan.Localize;
using Synevan.Shared;
using WelviRel.GUI;
using WelviRel.Services;
using ZalmeRel;

namespace WelviRel
{
    /// <summary>
    /// WelviRel: the application that draws the stages of a project and shows their results.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The file named on the command line is opened only after the window has loaded, so these
        /// handlers run on this STA thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Only the first argument is used; any further arguments are ignored.
            string filename = args.FirstOrDefault();

            // a second instance hands its file to the first one and ends
            if (filename != null && HandOver(Path.GetFullPath(filename)))
                return 0;

            SynevanAppContext.AppName = "WelviRel";
            Synevan.Shared.Localizer.Default = new DefaultLocalizer();
            // GetExecutingAssembly inside the runner gives the G2Cmd assembly, so these resources
            // come from there. A null culture selects the neutral files.
            SynevanProject.LoadXmlResources(G2AnalysisRunner.ReadXmlResources(null));

            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // an error that reaches the dispatcher (the licence agent's refusal after the window has loaded) ends the application
            app.DispatcherUnhandledException += (sender, e) =>
            {
                // Marking the error handled stops WPF from tearing the process down. Shutdown(1)
                // then makes app.Run return 1 as the exit code.
                e.Handled = true;
                // The message of the innermost exception is shown, not that of any wrapper.
                MessageBox.Show(app.MainWindow, "WelviRel ended with an error: " + e.Exception.GetBaseException().Message, SynevanAppContext.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                app.Shutdown(1);
            };

            // For example, this is %APPDATA%\WelviRel\Settings.xml for the current user.
            var settings = new SynevanAppSettings(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelviRel", "Settings.xml"));
            var samples = new SampleRepository(new G2Welcome.TraceLogger(), SampleRepository.G2VideoFeed) { SamplesFolder = SynevanAppContext.ExamplesFolder };
            SynevanAppContext.Current = new SynevanAppContext(settings, samples);

            var splash = new SplashWindow(SynevanAppContext.Current.BrandImage, SynevanAppContext.Current.BrandImage);
            splash.Show();

            var window = new MainWindow();
            app.MainWindow = window;
            ServiceHost host = null;
            window.Loaded += (sender, e) =>
            {
                // the first instance answers the next ones (on this thread, through its synchronization context)
                try
                {
                    host = new ServiceHost(typeof(InformationService));
                    host.Open();
                }
                catch (CommunicationException)
                {
                    // If the host cannot open, this instance still runs but does not answer later
                    // instances.
                    host = null;
                }
                if (filename != null)
                    FileRibbonMenu.Instance.OpenFile(Path.GetFullPath(filename));
            };
            window.Show();
            int code = app.Run();
            // The host is closed only while it is Opened, because closing a faulted WCF host
            // throws.
            if (host != null && host.State == CommunicationState.Opened)
                host.Close();
            return code;
        }

        /// <summary>Hands the file to a running instance; false when none answers.</summary>
        private static bool HandOver(string filename)
        {
            var client = new InformationServiceClient();
            try
            {
                client.OpenFile(filename);
                client.Close();
                return true;
            }
            catch (CommunicationException)
            {
                // After a CommunicationException the channel may be faulted, and Close would
                // throw, so it is aborted instead.
                client.Abort();
                return false;
            }
        }
    }
}
