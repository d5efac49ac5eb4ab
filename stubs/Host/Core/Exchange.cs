// Stand-in for the host application's exchange logging and result codes.
using System;

namespace QUADATO.Harness.Core.Exchange
{
    public enum ExchangeResult
    {
        Success,
        Ok,
        OkWithWarnings,
        Cancelled,
        Error
    }

    public static class Logger
    {
        [Flags]
        public enum Verbosity
        {
            ImportantMessages = 1,
            Messages = 2,
            Errors = 4,
            Warnings = 8
        }

        private static Verbosity level = Verbosity.ImportantMessages | Verbosity.Errors | Verbosity.Warnings;
        private static int indentation;

        private static bool ShowsMessages => (level & (Verbosity.Messages | Verbosity.ImportantMessages)) != 0;

        private static bool ShowsVerbose => Common.Log.Verbose;

        public static void Init(Verbosity v)
        {
            level = v;
            indentation = 0;
        }

        private static void Output(bool shown, string prefix, string msg)
        {
            if (shown)
            {
                Console.Error.WriteLine(new string(' ', 2 * indentation) + prefix + msg);
            }
        }

        public static void Write(string msg) => Output(ShowsMessages, "", msg);

        public static void WriteError(string msg) => Output((level & Verbosity.Errors) != 0, "ERROR: ", msg);

        public static void WriteWarning(string msg) => Output((level & Verbosity.Warnings) != 0, "WARNING: ", msg);

        public static void WriteVerbose(string msg) => Output(ShowsVerbose, "", msg);

        public static void IncreaseIndentationLevel() => indentation++;

        public static void DecreaseIndentationLevel() => indentation = Math.Max(0, indentation - 1);

        // The opening bracket stands at the outer level, the closing one at the same level after decreasing.
        public static void IncreaseIndentationLevel(string bracket, bool verbose)
        {
            Output(verbose ? ShowsVerbose : ShowsMessages, "", bracket);
            IncreaseIndentationLevel();
        }

        public static void DecreaseIndentationLevel(string bracket, bool verbose)
        {
            DecreaseIndentationLevel();
            Output(verbose ? ShowsVerbose : ShowsMessages, "", bracket);
        }

        public static void Finish() => Console.Error.Flush();
    }
}
