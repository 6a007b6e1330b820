using System;
using System.IO;
using Synevan.G2Cmd;
using Xunit;

namespace Synevan.Tests
{
    [Collection("Graph")]
    public class SybeLixTests
    {
        internal static string Example()
        {
            var dir = Path.GetDirectoryName(new Uri(typeof(SybeLixTests).Assembly.CodeBase).LocalPath);
            while (!Directory.Exists(Path.Combine(dir, "examples")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "examples", "Footing.g2x");
        }

        private static int Run(out string output, params string[] args)
        {
            var outWriter = new StringWriter();
            var errWriter = new StringWriter();
            var (stdout, stderr) = (Console.Out, Console.Error);
            Console.SetOut(outWriter);
            Console.SetError(errWriter);
            try { return Program.Main(args); }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
                output = outWriter.ToString() + errWriter.ToString();
            }
        }

        [Fact]
        public void ExampleProjectRunsToTheLicenceRefusalAndFails()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".g2x");
            File.Copy(Example(), file);
            try
            {
                string output;
                Assert.Equal(1, Run(out output, "-v", file));
                Assert.Contains("Analysis stopped: No licence is available", output);
                Assert.Contains("The analysis ended with an error: No licence is available", output);
                Assert.Contains("Stage 'Footing': not analysed", output);
                Assert.Contains("No licence is available", File.ReadAllText(Path.ChangeExtension(file, ".log")));
            }
            finally
            {
                File.Delete(file);
                File.Delete(Path.ChangeExtension(file, ".log"));
            }
        }

        [Fact]
        public void MissingFileAndNonProjectFileGiveTheirErrors()
        {
            string output;
            Assert.Equal(1, Run(out output, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".g2x")));
            Assert.Contains("Cannot read", output);

            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".g2x");
            File.WriteAllText(file, "<Materials />");
            try
            {
                Assert.Equal(1, Run(out output, file));
                Assert.Contains("not a project file", output);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
