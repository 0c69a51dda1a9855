/*
 * Stops and restarts every running process with a given name through the Windows Restart Manager
 * API in rstrtmgr.dll. Restart opens a session, registers the processes that GetProcesses finds,
 * shuts them down, waits, restarts them and then closes the session. Each step runs only when the
 * native call before it returned zero, the success code. Progress callbacks from shutdown and
 * restart go to ReportPercentage, and results are logged at debug level. The P/Invoke declarations
 * at the end define the native structures and entry points these calls use.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NLog;
using System.Diagnostics.Contracts;
using NLog.Fluent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using System.Threading;


namespace Flashback.Application
{
    /// <summary>
    /// A helper wrapper class for the Restart Manager functions as described in MSDN.
    /// </summary>
    public static class RestartManager
    {
        /// <summary>
        /// Restarts the processes listening on a certain process name.
        /// </summary>
        public static void Restart(string processName)
        {
            IntPtr handle;
            // A fresh GUID serves as the session key, so each call opens its own session.
            string key = Guid.NewGuid().ToString();
            if (RmStartSession(out handle, 0, key) == 0)
            {
                Log.Debug("Restart Manager session created with ID {0}", key);
                // If no process matches the name, an empty array is registered.
                RM_UNIQUE_PROCESS[] processes = GetProcesses(processName);
                if (RmRegisterResources(handle, 0, null, (uint)processes.Length, processes, 0, null) == 0)
                {
                    Log.Debug("Successfully registered resources.");
                    // RmShutdownOnlyRegistered limits the shutdown to the processes registered
                    // above.
                    if (RmShutdown(handle, RM_SHUTDOWN_TYPE.RmShutdownOnlyRegistered, ReportPercentage) == 0)
                    {
                        Log.Debug("Applications stopped successfully.");
                        // Blocks the calling thread for five seconds after the shutdown before
                        // asking for the restart.
                        Thread.Sleep(5 * 1000);
                        if (RmRestart(handle, 0, ReportPercentage) == 0)
                        {
                            Log.Debug("Applications restarted successfully.");
                        }
                    }
                }

                // Reached whenever the session was opened, even when registration, shutdown or
                // restart did not succeed, so the session handle is released in those cases too.
                if (RmEndSession(handle) == 0)
                {
                    Log.Debug("Restart Manager session ended.");
                }
            }
        }

        #region Win32 Driver
        /// <summary>
        /// Returns the currently running processes.
        /// </summary>
        /// <param name="name">The name of the processes without the .exe</param>
        static RM_UNIQUE_PROCESS[] GetProcesses(string name)
        {
            List<RM_UNIQUE_PROCESS> processes = new List<RM_UNIQUE_PROCESS>();
            foreach (Process process in Process.GetProcessesByName(name))
            {
                // Each entry pairs the process ID with the process creation time, which Restart
                // Manager uses to tell this process apart from a later one that reuses the same
                // ID.
                RM_UNIQUE_PROCESS info = new RM_UNIQUE_PROCESS();
                info.dwProcessId = process.Id;
                FILETIME creationTime;
                FILETIME exitTime;
                FILETIME kernelTime;
                FILETIME userTime;
                GetProcessTimes(process.Handle, out creationTime, out exitTime, out kernelTime, out userTime);
                info.ProcessStartTime = creationTime;
                processes.Add(info);
                // The Process object is disposed once its ID and start time are copied into the
                // struct.
                process.Dispose();
            }
            return processes.ToArray();
        }

        static void ReportPercentage(uint percent)
        {
            // Each percent-complete value is written to the console on its own line.
            Console.WriteLine(percent);
        }
        #endregion

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();






        #region Win32 PInvoke

        [Flags]
        enum RM_SHUTDOWN_TYPE : uint
        {
            RmForceShutdown = 0x1,
            RmShutdownOnlyRegistered = 0x10
        }

        /// <summary>
        /// Field order and types mirror the native RM_UNIQUE_PROCESS layout that
        /// RmRegisterResources receives.
        /// </summary>
        struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public FILETIME ProcessStartTime;
        }

        delegate void RM_WRITE_STATUS_CALLBACK(uint nPercentComplete);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Auto)]
        static extern int RmStartSession(out IntPtr pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        static extern int RmEndSession(IntPtr pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Auto)]
        static extern int RmRegisterResources(IntPtr pSessionHandle,
                                              UInt32 nFiles,
                                              string[] rgsFilenames,
                                              UInt32 nApplications,
                [In] RM_UNIQUE_PROCESS[] rgApplications,
                                              UInt32 nServices,
                                              string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        static extern int RmShutdown(IntPtr pSessionHandle,
                                     RM_SHUTDOWN_TYPE lActionFlags,
              RM_WRITE_STATUS_CALLBACK fnStatus);

        [DllImport("rstrtmgr.dll")]
        static extern int RmRestart(IntPtr pSessionHandle, int dwRestartFlags, RM_WRITE_STATUS_CALLBACK fnStatus);

        [DllImport("kernel32.dll")]
        private static extern bool GetProcessTimes(IntPtr hProcess, out FILETIME lpCreationTime,
               out FILETIME lpExitTime, out FILETIME lpKernelTime, out FILETIME lpUserTime);
        #endregion
    }
}
