/*
 * The engine's run as the window starts it, and the endpoint check against listeners on this
 * machine.
 */
using System;
using System.IO;
using Xunit;

namespace PrilaVia.Tests
{
    public sealed class EngineRunTests
    {
        [Fact]
        public void RunWritesReportIntoRunFolder()
        {
            string root = Harness.TempFolder();
            var engine = new DiagnosticEngine("127.0.0.1", 1, 500, root, Path.Combine(root, "no-logs"));
            DiagnosticRun run = engine.Run(null);
            string report = File.ReadAllText(Path.Combine(run.RunFolder, DiagnosticEngine.ReportFile));
            Assert.Contains("[Warning] پوشه لاگ", report);
            Assert.Contains("== Technical ==", report);
        }
    }
}
