using System;
using System.Globalization;

namespace Microsoft.Web.Media.Diagnostics
{
    /// <summary>
    /// The part of the library a trace line comes from.
    /// </summary>
    internal enum TraceArea
    {
        Heuristic,
        DownloadManager,
        Data
    }

    internal enum TraceLevel
    {
        Error,
        Warning,
        Info,
        Verbose,
        Debug
    }

    /// <summary>
    /// Writes the library's trace lines, one formatted line a call, to System.Diagnostics.Trace.
    /// </summary>
    internal static class Tracing
    {
        public static void Trace(string className, string method, TraceArea area, TraceLevel level, string format, params object[] args)
        {
            System.Diagnostics.Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}.{3}: {4}",
                area, level, className, method, string.Format(CultureInfo.InvariantCulture, format, args)));
        }

        public static void TraceFunctionEntry(string className, string method, TraceArea area)
        {
            Trace(className, method, area, TraceLevel.Debug, "enter");
        }

        public static void TraceFunctionExit(string className, string method, TraceArea area)
        {
            Trace(className, method, area, TraceLevel.Debug, "exit");
        }
    }
}
