/*
 * Stands up the plug-in the way the host does, once per test run. The static constructor registers
 * a TestProgress as the IProgress singleton and then loads the DXF exchange assembly; Get resolves
 * services from the same container. The sink records each progress value and asks a replaceable
 * rule whether to cancel, so tests can stop an import after a chosen number of steps. Because this
 * sink is static, the assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using QUADATO.Harness.Common.Interfaces;
using QUADATO.Harness.Common.IoC;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Loads the plug-in once, as the host does, with a progress sink the tests can steer.</summary>
    internal static class Plugin
    {
        public static readonly TestProgress Progress = new TestProgress();

        static Plugin()
        {
            // The sink is registered before the plug-in assembly is loaded.
            SimpleIoCContainer.Register(typeof(IProgress), LifeDefinition.Singleton, () => Progress, null);
            SimpleIoCContainer.LoadPlugin(Assembly.Load("QUADATO.Harness.Exchange.DXF"));
        }

        public static T Get<T>() => SimpleIoCContainer.GetInstance<T>();

        public static IEnumerable<System.Drawing.Color> Pixels(System.Drawing.Bitmap bitmap) =>
            Enumerable.Range(0, bitmap.Height).SelectMany(y => Enumerable.Range(0, bitmap.Width).Select(x => bitmap.GetPixel(x, y)));

        /// <summary>
        /// Test files are looked up in a "data" folder under the test output directory.
        /// </summary>
        public static string Data(string name) => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "data", name);
    }

    internal class TestProgress : IProgress
    {
        public readonly List<float> Reported = new List<float>();
        public Func<int, bool> CancelAt = n => false;
        public Action OnProgress = () => { };

        /// <summary>
        /// The cancel rule is given the count of values reported so far.
        /// </summary>
        public bool IsCancelled => CancelAt(Reported.Count);

        /// <summary>
        /// Clearing here leaves Reported holding only the current run.
        /// </summary>
        public void BeginProgress(string caption, bool cancellable) => Reported.Clear();

        public void DoProgress(float progress, string caption)
        {
            Reported.Add(progress);
            // The hook runs after the value is recorded, so it sees the new count.
            OnProgress();
        }

        public void EndProgress()
        {
        }
    }
}
