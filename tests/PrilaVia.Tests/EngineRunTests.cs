/*
 * The engine's run as the window starts it, and the endpoint check against listeners on this
 * machine.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PrilaVia.Tests
{
    public sealed class EngineRunTests
    {
        [Fact]
        public void RunWritesReportIntoRunFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "prilavia-" + Guid.NewGuid().ToString("N"));
            var engine = new DiagnosticEngine("127.0.0.1", 1, 500, root, Path.Combine(root, "no-logs"));
            DiagnosticRun run = engine.Run(null);
            Assert.True(File.Exists(Path.Combine(run.RunFolder, DiagnosticEngine.ReportFile)));
            Assert.Contains(run.Results, r => r.Title.StartsWith("پوشه لاگ", StringComparison.Ordinal));
        }
    }
}
