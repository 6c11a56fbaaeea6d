/*
 * Test helpers: a temporary folder, and a run of chosen checks of an engine between the run's own
 * Begin and Finish, as Run joins them, so a test need not wait for every check.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrilaVia.Tests
{
    internal static class Harness
    {
        internal static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "prilavia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// An engine with its reports under a new temporary folder and the client's own log
        /// folders, as the window's engine reads them.
        /// </summary>
        internal static DiagnosticEngine Engine()
        {
            return new DiagnosticEngine("127.0.0.1", 1, 500, TempFolder(), null);
        }

        /// <summary>
        /// Begins a run, calls the named private checks in order, finishes the run and returns it.
        /// </summary>
        internal static DiagnosticRun Checks(DiagnosticEngine engine, params string[] checks)
        {
            DiagnosticRun run = Begin(engine);
            foreach (string check in checks)
            {
                Call(engine, check);
            }
            Call(engine, "Finish");
            return run;
        }

        /// <summary>
        /// Begins a run of the engine without calling any check, for tests that call one private
        /// method with arguments through Call.
        /// </summary>
        internal static DiagnosticRun Begin(DiagnosticEngine engine)
        {
            Call(engine, "Begin", new object[] { null });
            return (DiagnosticRun)typeof(DiagnosticEngine).GetField("run", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine);
        }

        /// <summary>
        /// Calls a private instance method of the engine and returns what it returns.
        /// </summary>
        internal static object Call(DiagnosticEngine engine, string name, params object[] arguments)
        {
            MethodInfo method = typeof(DiagnosticEngine).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
                .First(m => m.Name == name && m.GetParameters().Length == arguments.Length);
            try
            {
                return method.Invoke(engine, arguments);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        internal static DiagnosticResult Row(DiagnosticRun run, string title)
        {
            return run.Results.FirstOrDefault(r => r.Title == title);
        }
    }
}
