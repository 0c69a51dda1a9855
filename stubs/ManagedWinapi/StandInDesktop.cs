// Plain stand-in for the Windows desktop that SystemWindow reports: a run opens windows of
// processes it names and says which one is in front. The processes are real ones (a copy of
// `sleep` under the wanted name), so that a window's Process has that name. It also holds the hotkeys that are
// registered (enabled ManagedWinapi.Hotkey objects) and is where a run presses keys (PressHotkey).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ManagedWinapi.Windows
{
    using ManagedWinapi;

    public static class StandInDesktop
    {
        private static readonly object SyncRoot = new object();

        private static readonly List<Process> Started = new List<Process>();

        private static readonly List<Hotkey> Hotkeys = new List<Hotkey>();

        private static SystemWindow foreground;

        public static SystemWindow Foreground
        {
            get
            {
                lock (SyncRoot)
                {
                    return foreground;
                }
            }

            set
            {
                lock (SyncRoot)
                {
                    foreground = value;
                }
            }
        }

        /// <summary>Opens a window of a new process with that name and brings it to the front.</summary>
        public static SystemWindow OpenWindow(string processName, string title, RECT rectangle)
        {
            var window = new SystemWindow(StartProcess(processName), title, rectangle);
            Foreground = window;
            return window;
        }

        /// <summary>Starts a process called processName that runs until the stand-in desktop is closed.</summary>
        public static Process StartProcess(string processName)
        {
            var folder = Path.Combine(Path.GetTempPath(), "standin-desktop");
            Directory.CreateDirectory(folder);
            var executable = Path.Combine(folder, processName);
            if (!File.Exists(executable))
            {
                File.Copy("/bin/sleep", executable);
            }

            var process = Process.Start(new ProcessStartInfo(executable, "3600") { UseShellExecute = false });

            // Mono names a process after the modules it has mapped, and reads the name once: wait until the copy runs.
            var maps = "/proc/" + process.Id + "/maps";
            for (var tries = 0; tries < 100 && !File.ReadAllText(maps).Contains(executable); tries++)
            {
                Thread.Sleep(50);
            }

            lock (SyncRoot)
            {
                Started.Add(process);
            }

            return process;
        }

        /// <summary>
        /// What the user's Ctrl+C does: puts the text or the files on the clipboard (Mono's, on
        /// the X display) and tells the clipboard's listeners.
        /// </summary>
        public static void Copy(string text, params string[] files)
        {
            var thread = new Thread(() =>
                {
                    var data = new DataObject();
                    if (text != null)
                    {
                        data.SetText(text);
                    }

                    if (files.Length > 0)
                    {
                        var list = new StringCollection();
                        list.AddRange(files);
                        data.SetFileDropList(list);
                    }

                    Clipboard.SetDataObject(data, true);
                });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            ClipboardNotifier.RaiseClipboardChanged();
        }

        /// <summary>
        /// What the user's key press does: raises HotkeyPressed of the enabled Hotkey with that combination. False when no
        /// hotkey has it (on Windows the keys would then go to the window in front).
        /// </summary>
        public static bool PressHotkey(Keys keyCode, bool ctrl = false, bool alt = false, bool shift = false, bool windowsKey = false)
        {
            Hotkey[] pressed;
            lock (SyncRoot)
            {
                pressed = Hotkeys.FindAll(h => h.Matches(keyCode, ctrl, alt, shift, windowsKey)).ToArray();
            }

            foreach (var hotkey in pressed)
            {
                hotkey.RaiseHotkeyPressed();
            }

            return pressed.Length > 0;
        }

        internal static void RegisterHotkey(Hotkey hotkey)
        {
            lock (SyncRoot)
            {
                if (Hotkeys.Exists(h => h != hotkey && h.SameCombination(hotkey)))
                {
                    throw new HotkeyAlreadyInUseException();
                }

                if (!Hotkeys.Contains(hotkey))
                {
                    Hotkeys.Add(hotkey);
                }
            }
        }

        internal static void UnregisterHotkey(Hotkey hotkey)
        {
            lock (SyncRoot)
            {
                Hotkeys.Remove(hotkey);
            }
        }

        /// <summary>Ends the processes of the windows it opened; no window is in front afterwards.</summary>
        public static void Close()
        {
            lock (SyncRoot)
            {
                foreground = null;
                foreach (var process in Started)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }

                Started.Clear();
            }
        }
    }
}
