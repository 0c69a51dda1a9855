// Plain stand-in for ManagedWinapi's Hotkey (not served; on Windows it registers a system-wide hotkey with the desktop and
// raises HotkeyPressed when the user presses it). Here the desktop is StandInDesktop: enabling a Hotkey registers its
// combination there (a combination that an enabled Hotkey holds already throws HotkeyAlreadyInUseException), and
// StandInDesktop.PressHotkey is the user pressing keys. HotkeyPressed comes on the thread that created the Hotkey when that
// thread had a synchronization context (the UI thread, as the real one's message window would), else on the presser's.
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using ManagedWinapi.Windows;

namespace ManagedWinapi
{
    public class Hotkey : Component
    {
        private readonly SynchronizationContext context;

        private Keys keyCode;

        private bool ctrl;

        private bool alt;

        private bool shift;

        private bool windowsKey;

        private bool enabled;

        public Hotkey()
        {
            context = SynchronizationContext.Current;
        }

        /// <summary>Raised when the combination is pressed while the hotkey is enabled.</summary>
        public event EventHandler HotkeyPressed;

        /// <summary>
        /// Whether the hotkey is registered. Enabling throws HotkeyAlreadyInUseException (and stays disabled) when another
        /// enabled Hotkey has the same combination.
        /// </summary>
        public bool Enabled
        {
            get => enabled;
            set
            {
                if (value == enabled)
                {
                    return;
                }

                if (value)
                {
                    StandInDesktop.RegisterHotkey(this);
                }
                else
                {
                    StandInDesktop.UnregisterHotkey(this);
                }

                enabled = value;
            }
        }

        /// <summary>The key, without modifiers. Changing a part of an enabled hotkey registers it anew (see Enabled).</summary>
        public Keys KeyCode
        {
            get => keyCode;
            set => Change(ref keyCode, value);
        }

        public bool Ctrl
        {
            get => ctrl;
            set => Change(ref ctrl, value);
        }

        public bool Alt
        {
            get => alt;
            set => Change(ref alt, value);
        }

        public bool Shift
        {
            get => shift;
            set => Change(ref shift, value);
        }

        public bool WindowsKey
        {
            get => windowsKey;
            set => Change(ref windowsKey, value);
        }

        internal bool Matches(Keys key, bool control, bool alternate, bool shiftKey, bool windows)
        {
            return keyCode == key && ctrl == control && alt == alternate && shift == shiftKey && windowsKey == windows;
        }

        internal bool SameCombination(Hotkey other)
        {
            return other.Matches(keyCode, ctrl, alt, shift, windowsKey);
        }

        internal void RaiseHotkeyPressed()
        {
            if (context != null)
            {
                context.Send(_ => HotkeyPressed?.Invoke(this, EventArgs.Empty), null);
            }
            else
            {
                HotkeyPressed?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Enabled = false;
            }

            base.Dispose(disposing);
        }

        // An enabled hotkey that can't take the new combination is left disabled, and the exception is thrown.
        private void Change<T>(ref T field, T value)
        {
            if (Equals(field, value))
            {
                return;
            }

            if (!enabled)
            {
                field = value;
                return;
            }

            StandInDesktop.UnregisterHotkey(this);
            field = value;
            try
            {
                StandInDesktop.RegisterHotkey(this);
            }
            catch
            {
                enabled = false;
                throw;
            }
        }
    }

    /// <summary>Thrown when a hotkey is enabled whose combination is registered already.</summary>
    public class HotkeyAlreadyInUseException : Exception
    {
        public HotkeyAlreadyInUseException()
            : base("The hotkey is already in use.")
        {
        }
    }
}
