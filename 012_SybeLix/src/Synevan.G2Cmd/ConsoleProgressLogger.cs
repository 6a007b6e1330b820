/*
 * Implements the analysis progress interface for a command-line run by turning it into plain text
 * output. Only messages for the log page are kept: each goes to LogWriter when one is assigned and
 * is also echoed to the console when the logger was built with verbose set. Page, plot, histogram
 * and run-flag calls have empty bodies, so an analysis can report through the same interface while
 * the console run ignores that traffic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Synevan.Data;

namespace Synevan.G2Cmd
{
	public class ConsoleProgressLogger : IAnalysisProgress
	{
		public ConsoleProgressLogger(bool verbose)
		{
			IsEcho = verbose;
		}

		private readonly bool IsEcho;
		/// <summary>
		/// Messages for any page other than Log are dropped, and a Log message with no LogWriter
		/// and verbose off goes nowhere.
		/// </summary>
		public void WriteLine(EProgressPage page, string message)
		{
			if (page == EProgressPage.Log)
			{
				if (LogWriter != null)
					LogWriter.WriteLine(message);
				if (IsEcho)
					Console.WriteLine(message);
			}
		}

		/// <summary>
		/// The icon is discarded, and the text follows the same rules as the two-argument overload.
		/// </summary>
		public void WriteLine(EProgressPage page, string message, EProgressIcon? image)
		{
			WriteLine(page, message);
		}

		public void Terminate()
		{}

		public void ShowPage(EProgressPage page)
		{
		}

		public void ShowPage(string plotPageName)
		{
		}

		public void UpdateHistogram(string plotPageName, IEnumerable<double[]> values)
		{
		}

		public void UpdateProgressPlot(string plotPageName, string name, IEnumerable<double[]> values)
		{
		}

		public void UpdatePlotTitles(string plotPageName, string xtitle, string ytitle)
		{
		}

		public void InitializeProgressPlot(string plotPageName, double minX, double maxX)
		{
		}

		public void AddProgressPlotLine(string plotPageName, string seriesName, string color)
		{
		}

		public void UpdateProgressPlot(string plotPageName, string name, double x, double y)
		{
		}

		public void UpdateRunFlag(string stageID, ERunFlag runFlag)
		{
		}

		public void ClearPage(EProgressPage page)
		{
		}

		public void ClearPlots()
		{
		}

		public int TotalSteps { get; set; }

		public int CurrentStep { get; set; }

		public double SolverProgress
		{
			private get;
			set;
		}

		public double StageProgress
		{
			private get;
			set;
		}

		public double TotalProgress
		{
			get;
		}

		public string StageName
		{
			private get;
			set;
		}

		public string LastStageName
		{
			get;
			set;
		}

		public string AnalysisName
		{
			private get;
			set;
		}

		public bool MustTerminate
		{
			get;
			set;
		}


		public TextWriter LogWriter
		{
			get;
			set;
		}
	}
}
