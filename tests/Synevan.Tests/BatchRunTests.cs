/*
 * Runs BatchScheduler over two copies of an example project and one path with no file behind it,
 * and checks that a batch starts only once, that IsRunning is already false when BatchRunFinished
 * fires, and that each file's outcome is logged in input order. The licence agent's ExecuteMethod
 * throws for every protected method, so both existing files fail with exit code 1 and the summary
 * counts 0 of 3 successes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Synevan.Data;
using WelviRel.Analysis;
using Xunit;

namespace Synevan.Tests
{
    public class BatchRunTests
    {
        [Fact]
        public void BatchRunRunsEachFileBySybeLixAndReportsEachOutcome()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var first = Path.Combine(dir, "First.g2x");
            var second = Path.Combine(dir, "Second copy.g2x");
            var missing = Path.Combine(dir, "Missing.g2x");
            File.Copy(SybeLixTests.Example(), first);
            File.Copy(SybeLixTests.Example(), second);

            // The handler records IsRunning at the moment the event is raised, so the test can
            // check that the batch is marked finished before listeners are told, not only some
            // time later.
            bool? runningWhenFinished = null;
            var finished = new ManualResetEvent(false);
            EventHandler onFinished = (s, e) => { runningWhenFinished = BatchScheduler.IsRunning; finished.Set(); };
            BatchScheduler.BatchRunFinished += onFinished;
            try
            {
                // An empty file list starts nothing and returns false.
                Assert.False(BatchScheduler.Execute(new string[0]));
                Assert.True(BatchScheduler.Execute(new[] { first, missing, second }));
                Assert.True(BatchScheduler.IsRunning);
                var state = BatchScheduler.State;
                // A second Execute while a batch is running returns false and leaves the same
                // State object in place.
                Assert.False(BatchScheduler.Execute(new[] { first }));
                Assert.Same(state, BatchScheduler.State);

                Assert.True(finished.WaitOne(TimeSpan.FromSeconds(120)), "The batch run did not finish in time.");
                Assert.False(runningWhenFinished.Value);
                Assert.False(BatchScheduler.IsRunning);

                var log = state.GetLines(EProgressPage.Log);
                var text = state.LogText;
                // One "=====" header per input file, the missing file included.
                Assert.Equal(3, log.Count(l => l.StartsWith("=====")));
                Assert.Equal(2, log.Count(l => l.StartsWith("Analysis stopped: No licence is available")));
                Assert.Equal(2, log.Count(l => l.StartsWith("The analysis ended with an error: No licence is available")));
                Assert.Contains("First.g2x: failed (exit code 1)", log);
                Assert.Contains("Second copy.g2x: failed (exit code 1)", log);
                Assert.Contains("Project file not found: " + missing, log);
                Assert.Contains("Missing.g2x: failed: not run", log);
                // The missing file's outcome is logged before the second file's, so files are
                // handled in the order given.
                Assert.True(text.IndexOf("Missing.g2x: failed") < text.IndexOf("Second copy.g2x: failed"));
                Assert.Equal("Batch run finished: 0 of 3 file(s) succeeded.", log.Last());
                // The second file's run also writes its output to "Second copy.log" beside the
                // project.
                Assert.Contains("No licence is available", File.ReadAllText(Path.ChangeExtension(second, ".log")));
                // TotalProgress reaches 1.0 even though every file failed.
                Assert.Equal(1.0, state.TotalProgress);
            }
            finally
            {
                BatchScheduler.BatchRunFinished -= onFinished;
                Directory.Delete(dir, true);
            }
        }
    }
}
