using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Synevan.Data;

namespace WelviRel.Analysis
{
    /// <summary>
    /// Progress state of an analysis run or a batch run: the log lines per page and the progress values, which the
    /// progress dialog shows. Plots are not shown: their calls are taken and left. Any thread may write to it;
    /// PropertyChanged is raised on the writing thread.
    /// </summary>
    public class AnalysisProgressState : IAnalysisProgress, INotifyPropertyChanged
    {
        private readonly object Sync = new object();
        private readonly Dictionary<EProgressPage, List<string>> Pages = new Dictionary<EProgressPage, List<string>>();
        private int _TotalSteps, _CurrentStep;
        private bool _MustTerminate;
        private double _SolverProgress, _StageProgress;
        private string _StageName, _LastStageName, _AnalysisName;

        public event PropertyChangedEventHandler PropertyChanged;

        #region Progress values

        public int TotalSteps { get => _TotalSteps; set { if (Set(ref _TotalSteps, value)) OnPropertyChanged(nameof(TotalProgress)); } }
        public int CurrentStep { get => _CurrentStep; set { if (Set(ref _CurrentStep, value)) OnPropertyChanged(nameof(TotalProgress)); } }
        public bool MustTerminate { get => _MustTerminate; set => Set(ref _MustTerminate, value); }
        public double SolverProgress { get => _SolverProgress; set => Set(ref _SolverProgress, value); }
        public double StageProgress { get => _StageProgress; set { if (Set(ref _StageProgress, value)) OnPropertyChanged(nameof(TotalProgress)); } }
        public string StageName { get => _StageName; set => Set(ref _StageName, value); }
        public string LastStageName { get => _LastStageName; set => Set(ref _LastStageName, value); }
        public string AnalysisName { get => _AnalysisName; set => Set(ref _AnalysisName, value); }

        /// <summary>Fraction done (0..1): finished steps plus the progress of the current one, or the stage progress alone.</summary>
        public double TotalProgress
        {
            get
            {
                if (TotalSteps <= 0)
                    return Math.Max(0, Math.Min(1, StageProgress));
                return Math.Max(0, Math.Min(1, (Math.Max(CurrentStep - 1, 0) + StageProgress) / TotalSteps));
            }
        }

        public void Terminate() => MustTerminate = true;

        #endregion

        #region Log pages

        /// <summary>The lines of the log page, joined by new lines (PropertyChanged names it on each change).</summary>
        public string LogText => string.Join(Environment.NewLine, GetLines(EProgressPage.Log));

        /// <summary>A copy of the lines of a page.</summary>
        public string[] GetLines(EProgressPage page)
        {
            lock (Sync)
                return Pages.TryGetValue(page, out var lines) ? lines.ToArray() : new string[0];
        }

        public void WriteLine(EProgressPage page, string message)
        {
            lock (Sync)
            {
                if (!Pages.TryGetValue(page, out var lines))
                    Pages[page] = lines = new List<string>();
                lines.Add(message ?? string.Empty);
            }
            OnPropertyChanged(nameof(LogText));
        }

        public void WriteLine(EProgressPage page, string message, EProgressIcon? image) => WriteLine(page, message);

        public void ClearPage(EProgressPage page)
        {
            lock (Sync)
                Pages.Remove(page);
            OnPropertyChanged(nameof(LogText));
        }

        #endregion

        #region Pages, plots and run flags that the progress dialog does not show

        public void ShowPage(EProgressPage page) { }
        public void ShowPage(string plotPageName) { }
        public void InitializeProgressPlot(string plotPageName, double minX, double maxX) { }
        public void AddProgressPlotLine(string plotPageName, string seriesName, string color) { }
        public void UpdateProgressPlot(string plotPageName, string name, double x, double y) { }
        public void UpdateProgressPlot(string plotPageName, string name, IEnumerable<double[]> values) { }
        public void UpdateHistogram(string plotPageName, IEnumerable<double[]> values) { }
        public void UpdatePlotTitles(string plotPageName, string xtitle, string ytitle) { }
        public void ClearPlots() { }
        public void UpdateRunFlag(string stageID, ERunFlag runFlag) { }

        #endregion

        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
