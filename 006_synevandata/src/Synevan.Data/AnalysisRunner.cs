using System.Collections.Generic;
using System.Linq;

namespace Synevan.Data
{
    /// <summary>
    /// Runs the analysis of the queued stages of a project: <see cref="PreRunAnalysis"/> prepares the queue,
    /// <see cref="PerformAnalysis"/> runs it and <see cref="PostRunAnalysis"/> tidies up. Each program derives its runner.
    /// </summary>
    public abstract class AnalysisRunner
    {
        /// <summary>Gets or sets the receiver of the progress of the analysis.</summary>
        public IAnalysisProgress Progress { get; protected set; }

        /// <summary>Gets or sets the project analysed.</summary>
        public SynevanProject TheProject { get; protected set; }

        /// <summary>Prepares the analysis queue of the project; null when the analysis cannot be run.</summary>
        public abstract IEnumerable<Stage> PreRunAnalysis(SynevanProject project);

        /// <summary>Runs the analysis of the queued stages.</summary>
        public abstract bool PerformAnalysis(IEnumerable<Stage> analysisQueue);

        /// <summary>Tidies up after the analysis.</summary>
        public abstract void PostRunAnalysis();

        /// <summary>
        /// Returns the stages of <see cref="TheProject"/> queued to run (<see cref="ERunFlag.ToRun"/>), each after the stage it starts from.
        /// </summary>
        /// <param name="isAnalysisNeeded">True when a queued stage starts from a stage that is neither queued nor analysed successfully:
        /// that stage must be analysed first.</param>
        public List<Stage> PrepareAnalysisQueue(out bool isAnalysisNeeded)
        {
            isAnalysisNeeded = false;
            // Only ToRun stages are taken, in the project's order.
            var queued = TheProject.Stages.Where(s => s.RunFlag == ERunFlag.ToRun).ToList();
            var queue = new List<Stage>();
            // The queued ancestors of each stage are added before it. With C starting from B, B
            // from A, all queued and listed C, A, B, the queue is A, B, C.
            foreach (var stage in queued)
                Enqueue(stage, queued, queue);

            foreach (var stage in queue)
            {
                // The walk goes up through the ancestors that are not queued. It stops at a queued
                // one, because that one runs first and its own ancestors are checked in its own
                // turn.
                for (var parent = stage.StartFrom; parent != null && !queued.Contains(parent); parent = parent.StartFrom)
                {
                    // Any ancestor on that path without a Succeeded result means the queue cannot
                    // start from existing results.
                    if (parent.Result == null || parent.Result.Status != EAnalysisStatus.Succeeded)
                    {
                        isAnalysisNeeded = true;
                        break;
                    }
                }
            }
            return queue;
        }

        // Adds the queued stages a stage starts from before the stage itself.
        private static void Enqueue(Stage stage, List<Stage> queued, List<Stage> queue)
        {
            // A stage already added as the ancestor of an earlier stage is skipped.
            if (queue.Contains(stage))
                return;
            if (stage.StartFrom != null && queued.Contains(stage.StartFrom))
                Enqueue(stage.StartFrom, queued, queue);
            if (!queue.Contains(stage))
                queue.Add(stage);
        }
    }
}
