/*
 * Reads the project file named on the command line, asks G2AnalysisRunner for the queued stages,
 * runs them with progress written to a log beside the file, and prints each stage's outcome.
 * PostRunAnalysis sits in a finally, so it runs even when PerformAnalysis throws. Exit code 2
 * means no file was given. Exit code 1 means the file was unreadable or rejected, the queue was
 * null, the run threw, or any stage did not succeed.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Synevan.Data;
using Synevan.Localize;

namespace Synevan.G2Cmd
{
	/// <summary>
	/// SybeLix: runs the G2 analysis of the stages queued in a project file.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			bool verbose = args.Contains("-v");
			// The file is the first argument other than "-v", so the flag may stand on either side
			// of it: "-v p.g2x" and "p.g2x -v" both give p.g2x.
			string filename = args.FirstOrDefault(a => a != "-v");
			if (filename == null)
			{
				Console.WriteLine("Usage: SybeLix [-v] <project.g2x>");
				Console.WriteLine("  Runs the G2 analysis of the stages queued in the project; the analysis log goes to <project>.log (and to the console with -v).");
				return 2;
			}

			Synevan.Shared.Localizer.Default = new DefaultLocalizer();
			SynevanProject.LoadXmlResources(G2AnalysisRunner.ReadXmlResources(null));

			SynevanProject project;
			string errorMessage;
			try
			{
				var settings = new XmlReaderSettings { IgnoreComments = true, IgnoreWhitespace = true };
				using (var reader = XmlReader.Create(filename, settings))
					project = G2AnalysisRunner.ReadProject(reader, out errorMessage);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("Cannot read " + filename + ": " + ex.Message);
				return 1;
			}
			if (project == null)
			{
				// A null project without an exception means ReadProject rejected the content;
				// errorMessage may still be null, hence the fallback text.
				Console.Error.WriteLine(filename + ": " + (errorMessage ?? "not a project file"));
				return 1;
			}

			// The log name only swaps the extension, so p.g2x logs to p.log in the same folder,
			// and any earlier log there is overwritten.
			using (var log = new StreamWriter(Path.ChangeExtension(filename, ".log")))
			{
				var progress = new ConsoleProgressLogger(verbose) { LogWriter = log };
				var runner = new G2AnalysisRunner(progress);
				var queue = runner.PreRunAnalysis(project);
				// A null queue and an empty queue exit differently: null exits with 1 here, while
				// an empty list exits with 0 below.
				if (queue == null)
				{
					Console.Error.WriteLine("A queued stage starts from a stage without results: analyse that stage first.");
					return 1;
				}
				// The queue is materialised once, so the stages that are analysed are the same
				// objects that are reported and checked afterwards.
				var stages = queue.ToList();
				if (stages.Count == 0)
				{
					Console.WriteLine("No stage is queued for analysis.");
					return 0;
				}

				bool failed = false;
				try
				{
					runner.PerformAnalysis(stages);
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine("The analysis ended with an error: " + ex.Message);
					failed = true;
				}
				finally
				{
					runner.PostRunAnalysis();
				}

				foreach (var stage in stages)
				{
					// A stage with no Result counts as None, prints "not analysed" and makes the
					// exit code 1.
					var status = stage.Result == null ? EAnalysisStatus.None : stage.Result.Status;
					failed |= status != EAnalysisStatus.Succeeded;
					Console.WriteLine("Stage '" + stage.Name + "': " + (status == EAnalysisStatus.Succeeded ? "succeeded"
						: status == EAnalysisStatus.Failed ? "failed" : status == EAnalysisStatus.Terminated ? "terminated" : "not analysed"));
				}

				// The analysed stages (no longer queued) keep their status and results in the project file, beside the presentation state WelviRel stored there.
				if (stages.Any(s => s.RunFlag != ERunFlag.ToRun))
				{
					string state;
					// TryGetValue leaves state null when the key is absent, and SaveProject is
					// then given no writer callback.
					project.DeferredRead.TryGetValue("PresentationState", out state);
					project.SaveProject(filename, true, false, false, state == null ? null : (Action<XmlWriter>)(w => w.WriteRaw(state)));
				}
				return failed ? 1 : 0;
			}
		}
	}
}
