// Stand-in for the host application's common services: singletons, log switch, progress and localisation.
using System;

namespace QUADATO.Harness.Common
{
    public abstract class Singleton<T> where T : class
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        protected Singleton()
        {
        }

        public static T Instance => instance.Value;
    }

    public static class Log
    {
        public static bool Verbose { get; set; }
    }
}

namespace QUADATO.Harness.Common.Helpers
{
    // Placeholder: src imports this namespace but uses none of its types.
    internal static class HelpersPlaceholder
    {
    }
}

namespace QUADATO.Harness.Common.Interfaces
{
    public interface IProgress
    {
        void BeginProgress(string caption, bool cancellable);

        void DoProgress(float progress, string caption);

        bool IsCancelled { get; }

        void EndProgress();
    }

    public class ConsoleProgress : IProgress
    {
        private string _caption;

        public bool IsCancelled => false;

        public void BeginProgress(string caption, bool cancellable)
        {
            _caption = caption;
            Console.Error.WriteLine(caption);
        }

        public void DoProgress(float progress, string caption)
        {
            string text = caption ?? _caption;
            if (float.IsNaN(progress) || float.IsInfinity(progress))
            {
                Console.Error.WriteLine(text);
            }
            else
            {
                Console.Error.WriteLine("{0}: {1}%", text, ((int)Math.Round(Math.Max(0, Math.Min(1, progress)) * 100)).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public void EndProgress()
        {
            Console.Error.WriteLine("{0}: done", _caption);
        }
    }
}

namespace QUADATO.Harness.Common.LrsSystem
{
    public class LRS
    {
        private LRS()
        {
        }

        // The stand-in has no translations: every key gives its default text.
        public string this[string key, string defaultText] => defaultText;
    }
}

namespace QUADATO.Harness.Common.Persistence.Reflection
{
    public class ClassSerializationInfoCollection
    {
    }
}
