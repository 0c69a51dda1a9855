using System;
using System.Windows;
using System.Windows.Input;
using Flashback.UI.Framework;

namespace Flashback.UI.Settings
{
    /// <summary>
    /// The Settings window, found for SettingsViewModel by the WindowManager (same namespace,
    /// XxxViewModel → XxxView), which sets the DataContext, binds the Title to DisplayName and ends
    /// the view model (DeactivateAsync with close) when the window closes. The buttons call the
    /// view model; the IResults of OK and Cancel (Helpers.CloseResult) close this window.
    /// </summary>
    public partial class SettingsView
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        public SettingsViewModel ViewModel => DataContext as SettingsViewModel;

        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            var viewModel = ViewModel;
            if (viewModel != null)
            {
                // A text box bound on focus loss has not given its value yet.
                CommitFocusedTextBox();
                ResultRunner.Run(viewModel.Ok(), this, viewModel);
            }
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            CloseWithoutSaving();
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape in a hotkey box belongs to the box only when it has modifiers (it takes those).
            if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                CloseWithoutSaving();
            }
        }

        /// <summary>
        /// Also when the window is closed otherwise (its X): the view model turns the hotkeys on
        /// again unless it just saved. (The WindowManager's deactivation does the same; it runs once.)
        /// </summary>
        private void Window_OnClosed(object sender, EventArgs e)
        {
            ViewModel?.EndEditing();
        }

        private void CloseWithoutSaving()
        {
            var viewModel = ViewModel;
            if (viewModel == null)
            {
                Close();
                return;
            }

            ResultRunner.Run(viewModel.Cancel(), this, viewModel);
        }

        private static void CommitFocusedTextBox()
        {
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox textBox)
            {
                textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
            }
        }
    }
}
