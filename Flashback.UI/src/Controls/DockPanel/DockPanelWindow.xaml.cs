/*
 * Code-behind for a dock panel window that keeps its DockPanelViewModel as the DataContext and
 * forwards activation, deactivation and closing to it. Keys pressed in the search box drive the
 * view model: Up and Down move the selection through the current snapshot list of the active
 * space, Return inserts the selected references and hides the panel, and Escape deactivates it.
 */
namespace Flashback.UI.Controls.DockPanel
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Application;

    public partial class DockPanelWindow
    {
        public DockPanelWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Must be set before any handler below runs, because each one calls into it without a null
        /// check.
        /// </summary>
        public DockPanelViewModel ViewModel
        {
            get { return (DockPanelViewModel)this.DataContext; }
            set { this.DataContext = value; }
        }

        private void DockPanelWindow_OnDeactivated( object sender, EventArgs e ) { this.ViewModel.OnDockPanelDeactivated(); }

        private void DockPanelWindow_OnIsVisibleChanged( object sender, DependencyPropertyChangedEventArgs e )
        {
        }

        protected override void OnActivated( EventArgs e )
        {
            System.Diagnostics.Contracts.Contract.Requires( e != null );

            this.ViewModel.OnDockPanelActivated();
            base.OnActivated( e );
        }

        protected override void OnClosing( System.ComponentModel.CancelEventArgs e )
        {
            System.Diagnostics.Contracts.Contract.Requires( e != null );

            base.OnClosing( e );
            EventLogger.Log( "UI.ClosingMainWindow" );

            this.ViewModel.OnDockPanelClosing();

            // Outside taskbar mode a close from the title bar or Alt+F4 only hides the panel, so it
            // can be shown again; the hiding waits until the closing is over.
            if ( !this.ShowInTaskbar )
            {
                e.Cancel = true;
                this.Dispatcher.BeginInvoke( new Action( this.ViewModel.Hide ) );
            }
        }

        private void SearchBox_OnPreviewKeyDown( object sender, KeyEventArgs e )
        {
            if ( e.Key == Key.Return )
            {
                // Marked handled first, so the search box does not also process the Return key.
                e.Handled = true;

                this.ViewModel.InsertSelectedReferencesAndHide();
            }
            else if ( e.Key == Key.Up || e.Key == Key.Down )
            {
                var listViewModel = this.ViewModel.ActiveSpace.SnapshotListStack.CurrentList.ViewModel;
                var snapshots = listViewModel.Snapshots.OfType<CommonViewModels.SnapshotViewModel>().ToList();

                // With no selection, or a selection that is not in the list, the first snapshot is
                // chosen; this is null if the list is empty.
                if ( listViewModel.SelectedSnapshot == null )
                {
                    listViewModel.SelectedSnapshot = snapshots.FirstOrDefault();
                }
                else
                {
                    var index = snapshots.IndexOf( listViewModel.SelectedSnapshot );

                    if ( index == -1 )
                    {
                        listViewModel.SelectedSnapshot = snapshots.FirstOrDefault();
                    }
                    else
                    {
                        // Clamped at both ends: with 5 snapshots, Up at index 0 stays at 0 and
                        // Down at index 4 stays at 4 (Math.Min(4, 5)), while Up at index 2 gives
                        // 1.
                        var newIndex = Math.Max( 0, index - 1 );

                        if ( e.Key == Key.Down )
                        {
                            newIndex = Math.Min( snapshots.Count - 1, index + 1 );
                        }

                        listViewModel.SelectedSnapshot = snapshots[ newIndex ];
                    }

                    // The hovered snapshot follows only when a selection already existed before
                    // the key press.
                    listViewModel.HoveredSnapshot = listViewModel.SelectedSnapshot;
                }

                e.Handled = true;
            }
            else if ( e.Key == Key.Escape )
            {
                // Escape is not marked handled here, and the window's KeyUp handler below also
                // deactivates, so one press can reach OnDockPanelDeactivated twice.
                this.ViewModel.OnDockPanelDeactivated();
            }
        }

        private void DockPanelWindow_OnKeyUp( object sender, KeyEventArgs e )
        {
            if ( e.Key == Key.Escape )
            {
                this.ViewModel.OnDockPanelDeactivated();
            }
        }
    }
}
