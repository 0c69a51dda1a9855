using System.Windows.Input;

namespace Flashback.UI.Controls.DockPanel
{
    /// <summary>
    /// The stripe at the screen's right edge: a right click opens the dock panel, a left click
    /// tells how to use it.
    /// </summary>
    public partial class MiniDockPanelWindow
    {
        public MiniDockPanelWindow()
        {
            this.InitializeComponent();
        }

        public DockPanelViewModel ViewModel
        {
            get => (DockPanelViewModel)this.DataContext;
            set => this.DataContext = value;
        }

        private void Stripe_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ViewModel.ShowMiniDockPanelUsageToolTip();
        }

        private void Stripe_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ViewModel.ShowDockPanel(false, "Stripe");
        }
    }
}
