using System;
using System.Threading.Tasks;

namespace Flashback.Common.Logging
{
    public static class ExceptionLogging
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>Writes the exceptions nothing caught (of any thread, and of tasks nobody awaited) to the log.</summary>
        public static void LogUnhandledExceptions()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Fatal(e.ExceptionObject as Exception, "Unhandled exception");
            TaskScheduler.UnobservedTaskException += (s, e) =>
                {
                    Log.Error(e.Exception, "Unobserved task exception");
                    e.SetObserved();
                };
        }
    }
}
