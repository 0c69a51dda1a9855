using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Flashback.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// The program keeps its folder (and NLog its log) under %APPDATA%, which this host does
        /// not set: the tests get one of their own before anything logs. Every open space's indexer
        /// holds a pool thread, and the tests open many spaces at once.
        /// </summary>
        [ModuleInitializer]
        internal static void Prepare()
        {
            System.Threading.ThreadPool.SetMinThreads(64, 64);
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPDATA")))
            {
                Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Path.GetTempPath(), "fbtests", "appdata"));
            }
        }
    }
}
