using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Flashback.UI.Configuration;
using Keys = System.Windows.Forms.Keys;

namespace Flashback.UI.Settings
{
    /// <summary>
    /// A box that takes a key combination: pressing keys with Ctrl, Alt, Shift or Windows (or a
    /// function key alone) sets <see cref="HotKey"/>; Backspace or Delete alone clears it; Tab and
    /// Escape alone keep their usual meaning. The global hotkeys are off while the Settings window is
    /// open, so the combinations in use reach this box.
    /// </summary>
    public class HotKeyBox : TextBox
    {
        public static readonly DependencyProperty HotKeyProperty = DependencyProperty.Register(
            nameof(HotKey), typeof(HotKey), typeof(HotKeyBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnHotKeyChanged));

        public HotKeyBox()
        {
            IsReadOnly = true;
            IsReadOnlyCaretVisible = false;
            IsUndoEnabled = false;
            ContextMenu = null;
            ToolTip = "Press the keys to use. Backspace: none.";
            UpdateText();
        }

        public HotKey HotKey
        {
            get => (HotKey)GetValue(HotKeyProperty);
            set => SetValue(HotKeyProperty, value);
        }

        /// <summary>The text of a hotkey as the user knows it ("Ctrl+Alt+S"); "None" for none.</summary>
        public static string DisplayText(HotKey hotKey)
        {
            if (hotKey == null)
            {
                return "None";
            }

            try
            {
                return hotKey.GetDisplayStringForCulture(CultureInfo.CurrentCulture);
            }
            catch (Exception)
            {
                // KeyGesture refuses some combinations (e.g. a letter alone); they are still shown.
                var key = KeyInterop.KeyFromVirtualKey((int)hotKey.Key);
                return hotKey.Modifiers == ModifierKeys.None ? key.ToString() : hotKey.Modifiers.ToString().Replace(", ", "+") + "+" + key;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var modifiers = Keyboard.Modifiers;

            if (modifiers == ModifierKeys.None && (key == Key.Tab || key == Key.Escape))
            {
                base.OnPreviewKeyDown(e);
                return;
            }

            e.Handled = true;

            if (modifiers == ModifierKeys.None && (key == Key.Back || key == Key.Delete))
            {
                HotKey = null;
                return;
            }

            if (IsModifierKey(key))
            {
                // Only the modifiers so far: shown until the key comes.
                Text = ModifierText(modifiers) + "…";
                return;
            }

            if (modifiers == ModifierKeys.None && !IsFunctionKey(key))
            {
                // A plain key would be taken from every program.
                Text = "Add Ctrl, Alt, Shift or Windows";
                return;
            }

            var virtualKey = KeyInterop.VirtualKeyFromKey(key);
            HotKey = new HotKey((Keys)virtualKey, modifiers);
            UpdateText();
        }

        protected override void OnPreviewKeyUp(KeyEventArgs e)
        {
            base.OnPreviewKeyUp(e);
            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                UpdateText();
            }
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            UpdateText();
        }

        private static void OnHotKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((HotKeyBox)d).UpdateText();
        }

        private void UpdateText()
        {
            Text = DisplayText(HotKey);
        }

        private static bool IsModifierKey(Key key)
        {
            return key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt || key == Key.RightAlt
                || key == Key.LeftShift || key == Key.RightShift || key == Key.LWin || key == Key.RWin;
        }

        private static bool IsFunctionKey(Key key)
        {
            return (key >= Key.F1 && key <= Key.F24) || key == Key.Pause || key == Key.Scroll || key == Key.PrintScreen;
        }

        private static string ModifierText(ModifierKeys modifiers)
        {
            return modifiers == ModifierKeys.None ? string.Empty : modifiers.ToString().Replace(", ", "+") + "+";
        }
    }
}
