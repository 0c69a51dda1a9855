/*
 * Shows a SnapshotViewModel in a tabbed control. Once loaded and visible, it shows the screenshot
 * tab only when the model has an image, binds the property grid to the view model's Model with
 * some entity properties expanded, and selects the first visible tab. Separately, when the scroll
 * viewer first becomes visible and a focus point exists, a one-second timer zooms the zoom control
 * to that point once. DisableWebPreview raises PropertyChanged so bindings can follow it.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Flashback.Entities.DataContext;
using Flashback.UI.Controls.ZoomAndPan;
using Flashback.UI.Framework;
using JetBrains.Annotations;
using NLog;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Application = System.Windows.Application;
using DataObject = System.Windows.DataObject;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using Clipboard = System.Windows.Clipboard;
using Flashback.Entities;
using Flashback.UI.CommonViewModels;
using Flashback.UI.Events;

namespace Flashback.UI.Controls.SnapshotInfo
{
    /// <summary>
    ///     Interaction logic for DocumentSnapshotInfoControl.xaml
    /// </summary>
    public partial class DocumentSnapshotInfoControl : INotifyPropertyChanged
    {
        [UsedImplicitly] private static readonly Logger Log = LogManager.GetCurrentClassLogger();


        private bool disableWebPreview;
        /// <summary>
        /// Created at most once per instance and never reset to null, so the delayed zoom happens
        /// only the first time the scroll viewer turns visible with a focus point.
        /// </summary>
        private DispatcherTimer timer;
        
        public DocumentSnapshotInfoControl()
        {
            InitializeComponent();

            // The visibility handler is attached only at run time, not in the designer.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                scrollViewer.IsVisibleChanged += ScrollViewerOnIsVisibleChanged;
            }
            Loaded += OnLoaded;
        }

        public SnapshotViewModel ViewModel
        {
            // The cast returns null for a null DataContext and throws InvalidCastException for any
            // other type.
            get { return (SnapshotViewModel) DataContext; }
            set { DataContext = value; }
        }

        public bool DisableWebPreview
        {
            get { return disableWebPreview; }
            set
            {
                // Raises PropertyChanged only on an actual change.
                if (value.Equals(disableWebPreview)) return;
                disableWebPreview = value;
                OnPropertyChanged();
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // UpdateTabs dereferences ViewModel, so it runs only when the DataContext really is a
            // SnapshotViewModel.
            if (IsVisible && DataContext is SnapshotViewModel)
            {
                UpdateTabs();
            }
        }

        private void ScrollViewerOnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            if ((bool) args.NewValue)
            {
                if (ViewModel.ScreenShotFocusPoint != null && timer == null)
                {
                    timer = new DispatcherTimer();
                    timer.Interval = TimeSpan.FromSeconds(1);
                    // The tick stops the timer first, so the zoom fires once, about one second
                    // after the viewer becomes visible.
                    timer.Tick += (s, e) =>
                                  {
                                      timer.Stop();
                                      zoomControl.MaxZoomToPoint((Point) ViewModel.ScreenShotFocusPoint);
                                  };
                    timer.Start();
                }
            }
        }

        private void UpdateTabs()
        {
            screenShotTab.Visibility = ViewModel.HasScreenshotImage ? Visibility.Visible : Visibility.Collapsed;
            if (ViewModel != null)
            {
                propertyGrid.SelectedObject = ViewModel.Model;
                ExpandProperties((IEnumerable<PropertyItem>) propertyGrid.Properties);
            }
            // First needs at least one visible TabItem; with none it throws
            // InvalidOperationException.
            tabControl.Items.OfType<TabItem>().First(t => t.Visibility == Visibility.Visible).IsSelected = true;
        }

        /// <summary>
        /// Walks the grid items recursively. Items named TopicId get their Value set to null. Items
        /// of an entity type from ShouldExpandType are expanded and their children walked the same
        /// way. For example, a Topic property is opened and its own properties processed.
        /// IsExpandable is true only for IEnumerable-typed properties, and string counts too, since
        /// it implements IEnumerable.
        /// </summary>
        private static void ExpandProperties(IEnumerable<PropertyItem> propertyItemCollection)
        {
            foreach (var item in propertyItemCollection)
            {
                if (item.DisplayName == "TopicId")
                {
                    item.Value = null;
                }
                if (ShouldExpandType(item.PropertyType))
                {
                    item.IsExpanded = true;
                    ExpandProperties((IEnumerable<PropertyItem>) item.Properties);
                }
                item.IsExpandable = typeof (IEnumerable).IsAssignableFrom(item.PropertyType);
            }
        }

        private static bool ShouldExpandType(Type propertyType)
        {
            // IsAssignableFrom also matches types derived from the four listed.
            if (new[]{typeof (Snapshot), typeof (Topic), typeof (ApplicationInfo), typeof(ChangeInfo)}.Any(t => t.IsAssignableFrom(propertyType))) return true;
            return false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate to a local keeps a concurrent unsubscribe between the null
            // check and the call from causing a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private void referenceControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
