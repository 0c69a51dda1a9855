namespace Flashback.UI.Controls.Behaviours
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Interactivity;
    using System.Windows.Media;
    using System.Windows.Threading;

    /// <summary>
    /// Each selection change scrolls the selected item to the middle of the list's viewport.
    /// </summary>
    public class ScrollIntoCenterOfViewForListBox : Behavior< ListBox >
    {
        /// <summary>
        /// When false, an item whose container is already visible is left where it is.
        /// </summary>
        public bool ScrollWhenVisible { get; set; }

        protected override void OnAttached()
        {
            base.OnAttached();

            this.AssociatedObject.SelectionChanged
                += this.AssociatedObject_SelectionChanged;
        }

        private void AssociatedObject_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e )
        {
            if ( sender is ListBox )
            {
                var lb = sender as ListBox;

                ScrollToCenterOfView( lb, lb.SelectedItem, this.ScrollWhenVisible );
            }
        }

        //Scroll selected item to center of scrollviewer
        public static void ScrollToCenterOfView(
            ItemsControl itemsControl,
            object item,
            bool scrollWhenVisible )
        {
            // Scroll immediately if possible
            if ( !TryScrollToCenterOfView( itemsControl, item, scrollWhenVisible ) )
            {
                // Otherwise wait until everything is loaded, then scroll
                if (itemsControl is ListBox)
                {
                    ((ListBox) itemsControl).ScrollIntoView(item);
                }

                // The container may not exist yet under virtualisation. ScrollIntoView realises
                // it, and a single retry runs once layout has reached Loaded priority; its result
                // is ignored.
                itemsControl
                    .Dispatcher
                    .BeginInvoke(
                        DispatcherPriority.Loaded,
                        (Action)( () => TryScrollToCenterOfView( itemsControl, item, scrollWhenVisible ) ));
            }
        }

        /// <returns> true if the item is centered successfully, false if not</returns>
        private static bool TryScrollToCenterOfView(
            ItemsControl itemsControl,
            object item,
            bool scrollWhenVisible )
        {
            // Find the container
            var container = itemsControl.ItemContainerGenerator.ContainerFromItem( item ) as UIElement;

            if ( container == null )
            {
                return false;
            }

            // Walk up the element tree to the nearest scroll content presenter.
            // If there is none then return.
            ScrollContentPresenter scp = null;
            // The walk stops at the items control so that a presenter belonging to an outer scroll
            // viewer is never used.
            for ( Visual vis = container; vis != null && vis != itemsControl; vis = VisualTreeHelper.GetParent( vis ) as Visual )
            {
                if ( ( scp = vis as ScrollContentPresenter ) != null )
                {
                    break;
                }
            }

            if ( scp == null )
            {
                return false;
            }

            if ( container.IsVisible && !scrollWhenVisible )
            {
                return true;
            }

            // With content scrolling, the panel implementing IScrollInfo (directly, or as the
            // first child of the ItemsPresenter) owns the offsets. Otherwise the presenter scrolls
            // in pixels.
            var iScrollInfo = scp.CanContentScroll
                                  ? scp.Content as IScrollInfo
                                    ?? FirstVisualChild( scp.Content as ItemsPresenter ) as IScrollInfo
                                    ?? scp
                                  : scp;

            // Determine the child's position relative to the panel
            var elementSize = container.RenderSize;
            // Adding the current offsets turns this viewport position into a position within the
            // whole extent.
            var center = container.TransformToAncestor( (Visual)iScrollInfo )
                                  .Transform( new Point( elementSize.Width / 2, elementSize.Height / 2 ) );

            // Factor the panel's current scroll position into the answer.
            center.Y += iScrollInfo.VerticalOffset;
            center.X += iScrollInfo.HorizontalOffset;

            // Adjust for logical scrolling
            if ( iScrollInfo is StackPanel || iScrollInfo is VirtualizingStackPanel )
            {
                // Logical scrolling measures offsets in items, so the centre of item 4 is 4.5.
                var logicalCenter = itemsControl.ItemContainerGenerator.IndexFromContainer( container ) + 0.5;
                var orientation = iScrollInfo is StackPanel
                                      ? ( iScrollInfo as StackPanel ).Orientation
                                      : ( iScrollInfo as VirtualizingStackPanel ).Orientation;

                if ( orientation == Orientation.Horizontal )
                {
                    center.X = logicalCenter;
                }
                else
                {
                    center.Y = logicalCenter;
                }
            }

            // Center the item in the scroll viewer, if desired.
            if ( iScrollInfo.CanVerticallyScroll )
            {
                // Example: centre 10.5, viewport 5, extent 20 gives 8. A centre of 1.5 gives
                // Max(0, -1) = 0, and 19.5 gives Min(15, 17) = 15, so the offset never passes
                // either end.
                iScrollInfo.SetVerticalOffset( CenteringOffset( center.Y, iScrollInfo.ViewportHeight, iScrollInfo.ExtentHeight ) );
            }

            if ( iScrollInfo.CanHorizontallyScroll )
            {
                iScrollInfo.SetHorizontalOffset( CenteringOffset( center.X, iScrollInfo.ViewportWidth, iScrollInfo.ExtentWidth ) );
            }

            return true;
        }

        // Calculates offset required to scroll such that the center of item lies at the center of the scroll viewer.
        private static double CenteringOffset( double center, double viewport, double extent ) { return Math.Min( extent - viewport, Math.Max( 0, center - ( viewport / 2 ) ) ); }

        // Returns the first visual child of the given visual, if any
        private static DependencyObject FirstVisualChild( Visual visual )
        {
            // Null when the content is not an ItemsPresenter or has no children yet.
            if ( visual == null )
            {
                return null;
            }

            if ( VisualTreeHelper.GetChildrenCount( visual ) == 0 )
            {
                return null;
            }

            return VisualTreeHelper.GetChild( visual, 0 );
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            // Unsubscribing stops the detached behaviour from scrolling the list and from being
            // kept alive by it.
            this.AssociatedObject.SelectionChanged
                -= this.AssociatedObject_SelectionChanged;
        }
    }
}
