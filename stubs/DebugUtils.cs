// Stand-in for the maker's BelsaTra.BaseServices.DebugUtils library (not served by any
// registry): only the members that BelsaTra.GarmeRix calls.
using System;
using System.Diagnostics;
using System.Windows;
using log4net;

namespace BelsaTra.BaseServices.DebugUtils
{
    /// <summary>
    /// Writes "enter" and "leave (N ms)" at Debug to the logger "ScopedTrace".
    /// </summary>
    public class ScopedTraceNET : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger("ScopedTrace");
        private readonly string name;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public ScopedTraceNET(string name)
        {
            this.name = name;
            log.Debug($"{name} enter");
        }

        public static bool IsEnabled()
        {
            return log.IsDebugEnabled;
        }

        public void Dispose()
        {
            log.Debug($"{name} leave ({stopwatch.ElapsedMilliseconds} ms)");
        }
    }

    public class ScopedTraceNETSafe : ScopedTraceNET
    {
        public ScopedTraceNETSafe(string name, FrameworkElement element)
            : base($"{name} [{element?.GetType().Name} '{element?.Name}']")
        {
        }
    }
}
