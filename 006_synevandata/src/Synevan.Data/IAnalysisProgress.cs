/*
 * Contract through which an analysis reports progress. It covers step counters, a termination
 * flag, progress fractions, stage and analysis names, text pages and named plot pages. Plot
 * methods are keyed by a plotPageName string, while text output goes to EProgressPage values.
 */
using System;
using System.Collections.Generic;

namespace Synevan.Data
{
    public interface IAnalysisProgress
    {
        int TotalSteps { get; set; }
        int CurrentStep { get; set; }
        /// <summary>
        /// Has both a getter and a setter, so either side of the interface can set the termination
        /// flag or read it.
        /// </summary>
        bool MustTerminate { get; set; }

        /// <summary>
        /// The solver and stage progress setters are write-only: callers push these values and
        /// cannot read them back here. Only TotalProgress can be read.
        /// </summary>
        double SolverProgress { set; }
        double StageProgress { set; }

        double TotalProgress { get; }

        string StageName { set; }

        string LastStageName { get; set; }

        string AnalysisName { set; }
        void InitializeProgressPlot(String plotPageName, double minX, double maxX);
        void AddProgressPlotLine(String plotPageName, string seriesName, String color);
        /// <summary>
        /// One overload adds a single (x, y) point to a named series. The other takes a sequence of
        /// double arrays for that series.
        /// </summary>
        void UpdateProgressPlot(String plotPageName, String name, double x, double y);
        void UpdateProgressPlot(String plotPageName, String name, IEnumerable<double[]> values);
        void UpdatePlotTitles(string plotPageName, String xtitle, String ytitle);
        void WriteLine(EProgressPage page, String message);
        /// <summary>
        /// The icon is nullable. The two-argument WriteLine takes no icon.
        /// </summary>
        void WriteLine(EProgressPage page, String message, EProgressIcon? image);
        void ShowPage(EProgressPage page);
        void ShowPage(String plotPageName);
        void UpdateHistogram(string plotPageName, IEnumerable<double[]> values);
        void UpdateRunFlag(String stageID, ERunFlag runFlag);
        void Terminate();
        void ClearPage(EProgressPage page);
        void ClearPlots();
    }
}
