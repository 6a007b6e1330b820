/*
 * Opens a file in the running GUI through a System.ServiceModel contract. The service side refuses
 * while an analysis runs, closes every window except the main one, activates it and passes the
 * path to the ribbon menu's open routine. The client only forwards calls over its channel.
 */
using System;
using System.Linq;
using Synevan.App;
using System.ServiceModel;
using System.Windows;
using ZalmeRel;

namespace WelviRel.Services
{
    public class InformationService : IInformationService
    {
        public void OpenFile(string file)
        {
            if (SynevanAppContext.Current.AnalysisRunning)
            {
                MessageBox.Show("WelviRel is already running. Consider using Batch Run or WelviRelCmd to process multiple projects at the same time.", "WelviRel", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // The running check comes first, so a null or empty path still shows the warning
            // during an analysis.
            if (String.IsNullOrEmpty(file))
                return;

            // ToArray takes a snapshot, so closing windows does not change the collection being
            // enumerated.
            foreach (var window in Application.Current.Windows.Cast<Window>().Where(w => w != Application.Current.MainWindow).ToArray())
                window.Close();

            Application.Current.MainWindow.Activate();
            FileRibbonMenu.Instance.OpenFile(file);
        }
    }

    public class InformationServiceClient : ClientBase<IInformationService>, IInformationService
    {
        public void OpenFile(string file)
        {
            Channel.OpenFile(file);
        }
    }

}
