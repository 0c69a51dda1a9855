using System.Windows;
using System.Windows.Input;

namespace Flashback.UI.Controls.FloatingWindow
{
    /// <summary>
    /// Shows the snapshot just captured over the captured window, with a box for its note when
    /// the capture asks for one. Enter or the button ends the note.
    /// </summary>
    public partial class OverlayWindow
    {
        public OverlayWindow()
        {
            this.InitializeComponent();
        }

        public OverlayWindowViewModel ViewModel
        {
            get => (OverlayWindowViewModel)this.DataContext;
            set => this.DataContext = value;
        }

        private void SaveNote_OnClick(object sender, RoutedEventArgs e)
        {
            this.ViewModel.HideWindow();
        }

        private void NotesTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.ViewModel.HideWindow();
                e.Handled = true;
            }
        }
    }
}
