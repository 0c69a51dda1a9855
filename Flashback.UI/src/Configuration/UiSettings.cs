using System.Globalization;
using System.Windows.Forms;
using System.Windows.Input;
using Flashback.Common;

namespace Flashback.UI.Configuration
{
    /// <summary>
    /// The initializers are the defaults for new settings. Clone is shallow, so the clone shares
    /// its HotKey instances with this one.
    /// </summary>
    public class UiSettings : ISettingsBase
    {
        public bool ShowIconInTaskBar { get; set; }

        public bool ShowStripe { get; set; } = true;

        public bool MakeSnapshotOnTrayDoubleClick { get; set; } = true;

        public bool MakeSnapshotOnClipboardDoubleCopy { get; set; } = true;

        public HotKey CaptureSilentHotKey { get; set; } = new HotKey(Keys.S, ModifierKeys.Control | ModifierKeys.Alt);

        public HotKey CaptureWithNoteHotKey { get; set; } = new HotKey(Keys.N, ModifierKeys.Control | ModifierKeys.Alt);

        public HotKey InsertReferenceHotKey { get; set; } = new HotKey(Keys.R, ModifierKeys.Control | ModifierKeys.Alt);

        public ISettingsBase Clone()
        {
            return (ISettingsBase)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// A global key combination, kept as its key and modifiers so that it is saved with the
    /// settings.
    /// </summary>
    public class HotKey
    {
        /// <summary>
        /// Parameterless, so an instance can be created before Key and Modifiers are set.
        /// </summary>
        public HotKey()
        {
        }

        public HotKey(Keys key, ModifierKeys modifiers)
        {
            this.Key = key;
            this.Modifiers = modifiers;
        }

        public Keys Key { get; set; }

        public ModifierKeys Modifiers { get; set; }

        public string GetDisplayStringForCulture(CultureInfo culture)
        {
            // Key holds a Windows Forms key code; KeyInterop turns it into the WPF key that
            // KeyGesture takes.
            return new KeyGesture(KeyInterop.KeyFromVirtualKey((int)this.Key), this.Modifiers).GetDisplayStringForCulture(culture);
        }
    }
}
