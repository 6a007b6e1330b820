using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Synevan.Data;
using WelviRel.GUI;

namespace WelviRel.Analysis
{
    /// <summary>
    /// Batch run: analyses project files one after another in the background, each by SybeLix in its own process,
    /// all writing to one progress state. Only ShowDialog uses WPF.
    /// </summary>
    public static class BatchScheduler
    {
        private static readonly object Sync = new object();
        private static volatile bool _IsRunning;

        /// <summary>Raised when a batch run has ended, on the synchronization context of the Execute call if it had one.</summary>
        public static event EventHandler BatchRunFinished;

        public static bool IsRunning => _IsRunning;

        /// <summary>The progress state of the running or last batch run (null before the first one).</summary>
        public static AnalysisProgressState State { get; private set; }

        /// <summary>Starts a batch run of the files; false if a batch run is already running or no file is given.</summary>
        public static bool Execute(string[] fileNames)
        {
            if (fileNames == null || fileNames.Length == 0)
                return false;
            AnalysisProgressState state;
            lock (Sync)
            {
                if (_IsRunning)
                    return false;
                _IsRunning = true;
                State = state = new AnalysisProgressState { AnalysisName = "Batch run", TotalSteps = fileNames.Length };
            }
            var files = (string[])fileNames.Clone();
            var context = SynchronizationContext.Current;
            Task.Factory.StartNew(() => Run(files, state, context), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return true;
        }

        private static void Run(string[] files, AnalysisProgressState state, SynchronizationContext context)
        {
            int succeeded = 0, done = 0;
            try
            {
                var runner = new ProcessAnalysisRunner();
                for (; done < files.Length && !state.MustTerminate; done++)
                {
                    string file = files[done];
                    state.CurrentStep = done + 1;
                    state.StageProgress = 0;
                    state.StageName = Path.GetFileName(file);
                    state.WriteLine(EProgressPage.Log, $"===== [{done + 1}/{files.Length}] {file}", EProgressIcon.Information);

                    int exitCode = runner.Run(file, state);
                    if (exitCode == 0)
                        succeeded++;
                    string outcome = exitCode == 0 ? "succeeded"
                        : exitCode == ProcessAnalysisRunner.NotRun ? "failed: not run"
                        : "failed (exit code " + exitCode + ")";
                    state.WriteLine(EProgressPage.Log, $"{Path.GetFileName(file)}: {outcome}", exitCode == 0 ? EProgressIcon.Information : EProgressIcon.Error);
                    state.StageProgress = 1;
                }
            }
            catch (Exception ex)
            {
                state.WriteLine(EProgressPage.Log, "The batch run stopped: " + ex.Message, EProgressIcon.Error);
            }
            finally
            {
                state.WriteLine(EProgressPage.Log, $"Batch run finished: {succeeded} of {files.Length} file(s) succeeded"
                    + (done < files.Length ? $", {files.Length - done} not run." : "."));
                _IsRunning = false;
                if (context != null)
                    context.Post(_ => OnBatchRunFinished(), null);
                else
                    OnBatchRunFinished();
            }
        }

        private static void OnBatchRunFinished()
        {
            BatchRunFinished?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>Shows the batch log over the main window (needs WPF: compiled only when called).</summary>
        public static void ShowDialog()
        {
            if (State == null)
                return;
            var owner = Application.Current?.MainWindow;
            var dialog = new ProgressDialog(EProgressType.BatchMode, State);
            if (owner != null && owner.IsVisible)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            dialog.Show();
        }
    }
}
