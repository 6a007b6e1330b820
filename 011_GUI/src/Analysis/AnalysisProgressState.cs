using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Synevan.Data;

namespace WelviRel.Analysis
{
    /// <summary>
    /// Progress state of an analysis run or a batch run: the log lines per page, the progress values, plot points and run flags.
    /// Any thread may write to it; PropertyChanged is raised on the writing thread.
    /// </summary>
    public class AnalysisProgressState : IAnalysisProgress, INotifyPropertyChanged
    {
        private readonly object Sync = new object();
        private readonly Dictionary<EProgressPage, List<string>> Pages = new Dictionary<EProgressPage, List<string>>();
        private readonly Dictionary<string, List<double[]>> Plots = new Dictionary<string, List<double[]>>();
        private readonly Dictionary<string, ERunFlag> RunFlags = new Dictionary<string, ERunFlag>();
        private int _TotalSteps, _CurrentStep;
        private bool _MustTerminate;
        private double _SolverProgress, _StageProgress;
        private string _StageName, _LastStageName, _AnalysisName, _CurrentPlotPage;
        private EProgressPage _CurrentPage;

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

        /// <summary>The page and the plot page last asked to be shown.</summary>
        public EProgressPage CurrentPage { get => _CurrentPage; private set => Set(ref _CurrentPage, value); }
        public string CurrentPlotPage { get => _CurrentPlotPage; private set => Set(ref _CurrentPlotPage, value); }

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

        #endregion

        #region Log pages

        /// <summary>The lines of each page, joined by new lines (PropertyChanged names them on each change).</summary>
        public string LogText => GetText(EProgressPage.Log);
        public string MessagesText => GetText(EProgressPage.Messages);
        public string SolverText => GetText(EProgressPage.Solver);

        /// <summary>A copy of the lines of a page.</summary>
        public string[] GetLines(EProgressPage page)
        {
            lock (Sync)
                return Pages.TryGetValue(page, out var lines) ? lines.ToArray() : new string[0];
        }

        public string GetText(EProgressPage page) => string.Join(Environment.NewLine, GetLines(page));

        public void WriteLine(EProgressPage page, string message)
        {
            WriteLine(page, message, null);
        }

        /// <summary>Appends a line to the page; warnings and errors go to the Messages page as well.</summary>
        public void WriteLine(EProgressPage page, string message, EProgressIcon? image)
        {
            bool toMessages = page != EProgressPage.Messages && image.HasValue && image.Value >= EProgressIcon.Warning;
            lock (Sync)
            {
                Append(page, message);
                if (toMessages)
                    Append(EProgressPage.Messages, message);
            }
            OnPropertyChanged(PageProperty(page));
            if (toMessages)
                OnPropertyChanged(nameof(MessagesText));
        }

        public void ClearPage(EProgressPage page)
        {
            lock (Sync)
                Pages.Remove(page);
            OnPropertyChanged(PageProperty(page));
        }

        public void ShowPage(EProgressPage page) => CurrentPage = page;

        public void ShowPage(string plotPageName) => CurrentPlotPage = plotPageName;

        public void Terminate() => MustTerminate = true;

        private void Append(EProgressPage page, string message)
        {
            if (!Pages.TryGetValue(page, out var lines))
                Pages[page] = lines = new List<string>();
            lines.Add(message ?? string.Empty);
        }

        private static string PageProperty(EProgressPage page)
            => page == EProgressPage.Messages ? nameof(MessagesText) : page == EProgressPage.Solver ? nameof(SolverText) : nameof(LogText);

        #endregion

        #region Plots, histograms and run flags

        /// <summary>A copy of the (x, y) points of a plot series, or of a histogram (series name null).</summary>
        public double[][] GetPlotPoints(string plotPageName, string seriesName)
        {
            lock (Sync)
                return Plots.TryGetValue(PlotKey(plotPageName, seriesName), out var points) ? points.ToArray() : new double[0][];
        }

        /// <summary>The run flag last reported for the stage, or null.</summary>
        public ERunFlag? GetRunFlag(string stageID)
        {
            lock (Sync)
                return RunFlags.TryGetValue(stageID, out var flag) ? flag : (ERunFlag?)null;
        }

        /// <summary>Empties the plot page (its series and histogram).</summary>
        public void InitializeProgressPlot(string plotPageName, double minX, double maxX)
        {
            lock (Sync)
                foreach (var key in Plots.Keys.Where(k => k.StartsWith(PlotKey(plotPageName, ""))).ToList())
                    Plots.Remove(key);
            OnPropertyChanged("Plots");
        }

        public void AddProgressPlotLine(string plotPageName, string seriesName, string color) => EditPlot(plotPageName, seriesName, null, true);

        public void UpdateProgressPlot(string plotPageName, string name, double x, double y) => EditPlot(plotPageName, name, new[] { new[] { x, y } }, false);

        public void UpdateProgressPlot(string plotPageName, string name, IEnumerable<double[]> values) => EditPlot(plotPageName, name, values, false);

        public void UpdateHistogram(string plotPageName, IEnumerable<double[]> values) => EditPlot(plotPageName, null, values, true);

        public void UpdatePlotTitles(string plotPageName, string xtitle, string ytitle)
        {
        }

        public void ClearPlots()
        {
            lock (Sync)
                Plots.Clear();
            OnPropertyChanged("Plots");
        }

        public void UpdateRunFlag(string stageID, ERunFlag runFlag)
        {
            lock (Sync)
                RunFlags[stageID] = runFlag;
            OnPropertyChanged("RunFlags");
        }

        private void EditPlot(string plotPageName, string seriesName, IEnumerable<double[]> points, bool clear)
        {
            lock (Sync)
            {
                string key = PlotKey(plotPageName, seriesName);
                if (clear || !Plots.ContainsKey(key))
                    Plots[key] = new List<double[]>();
                if (points != null)
                    Plots[key].AddRange(points);
            }
            OnPropertyChanged("Plots");
        }

        private static string PlotKey(string plotPageName, string seriesName) => plotPageName + "\n" + seriesName;

        #endregion

        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
