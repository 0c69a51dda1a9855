// Replacement of the unserved Extended WPF Toolkit's PropertyGrid: only the members Flashback's
// DocumentSnapshotInfoControl uses. It lists the browsable public properties of SelectedObject (TypeDescriptor) as
// read-only name/value rows sorted by name; an item whose IsExpanded is set shows its value's own properties below it,
// and an IsExpandable item gets a toggle for that. Setting PropertyItem.Value changes what the row shows only: it is
// not written back to the object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    public class PropertyGrid : Control
    {
        public static readonly DependencyProperty SelectedObjectProperty = DependencyProperty.Register(
            nameof(SelectedObject), typeof(object), typeof(PropertyGrid),
            new FrameworkPropertyMetadata(null, (d, e) => ((PropertyGrid) d).OnSelectedObjectChanged(e.NewValue)));

        private const double IndentPerLevel = 14;

        private readonly Grid rows = new Grid();
        private ScrollViewer scrollViewer;
        private bool rebuildPending;

        public PropertyGrid()
        {
            rows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var scroller = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ScrollViewer");
            scroller.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            scroller.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            Template = new ControlTemplate(typeof(PropertyGrid)) { VisualTree = scroller };
            Properties = new PropertyItemCollection(new List<PropertyItem>());
        }

        public object SelectedObject
        {
            get { return GetValue(SelectedObjectProperty); }
            set { SetValue(SelectedObjectProperty, value); }
        }

        /// <summary>One item per browsable property of <see cref="SelectedObject"/>, sorted by display name.</summary>
        public PropertyItemCollection Properties { get; private set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (scrollViewer != null)
                scrollViewer.Content = null;
            scrollViewer = GetTemplateChild("PART_ScrollViewer") as ScrollViewer;
            if (scrollViewer != null)
                scrollViewer.Content = rows;
        }

        internal static PropertyItemCollection CreateItems(object instance, int level, PropertyGrid grid)
        {
            var items = new List<PropertyItem>();
            if (instance != null)
            {
                foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(instance, new Attribute[] { BrowsableAttribute.Yes }))
                    items.Add(new PropertyItem(descriptor, instance, level, grid));
            }
            items.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
            return new PropertyItemCollection(items);
        }

        /// <summary>Coalesces changes of the items into one rebuild of the rows.</summary>
        internal void ScheduleRebuild()
        {
            if (rebuildPending)
                return;
            rebuildPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                rebuildPending = false;
                RebuildRows();
            }));
        }

        private void OnSelectedObjectChanged(object selectedObject)
        {
            Properties = CreateItems(selectedObject, 0, this);
            ScheduleRebuild();
        }

        private void RebuildRows()
        {
            rows.Children.Clear();
            rows.RowDefinitions.Clear();
            foreach (var item in Properties)
                AddRows(item);
        }

        private void AddRows(PropertyItem item)
        {
            var row = rows.RowDefinitions.Count;
            rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var toggle = new TextBlock
            {
                Width = 12,
                Text = item.IsExpandable ? (item.IsExpanded ? "\u25BE" : "\u25B8") : string.Empty,
                Cursor = item.IsExpandable ? Cursors.Hand : null
            };
            if (item.IsExpandable)
                toggle.MouseLeftButtonDown += (s, e) =>
                {
                    item.IsExpanded = !item.IsExpanded;
                    e.Handled = true;
                };
            var name = new DockPanel { Margin = new Thickness(2 + item.Level * IndentPerLevel, 1, 8, 1) };
            name.Children.Add(toggle);
            name.Children.Add(new TextBlock { Text = item.DisplayName, ToolTip = item.PropertyType.FullName });
            var value = new TextBox
            {
                Text = item.ValueText,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 1, 2, 1)
            };
            var line = new Border { BorderBrush = SystemColors.ControlLightBrush, BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid.SetRow(line, row);
            Grid.SetColumnSpan(line, 2);
            Grid.SetRow(name, row);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            rows.Children.Add(line);
            rows.Children.Add(name);
            rows.Children.Add(value);

            if (item.IsExpanded)
            {
                foreach (var child in item.Properties)
                    AddRows(child);
            }
        }
    }

    public class PropertyItemCollection : ReadOnlyCollection<PropertyItem>
    {
        internal PropertyItemCollection(IList<PropertyItem> items)
            : base(items)
        {
        }
    }

    public class PropertyItem
    {
        private readonly PropertyGrid grid;
        private object value;
        private string error;
        private bool isExpanded;
        private bool isExpandable;
        private PropertyItemCollection properties;

        internal PropertyItem(PropertyDescriptor descriptor, object instance, int level, PropertyGrid grid)
        {
            this.grid = grid;
            Level = level;
            DisplayName = descriptor.DisplayName;
            PropertyType = descriptor.PropertyType;
            try
            {
                value = descriptor.GetValue(instance);
            }
            catch (Exception ex)
            {
                // A getter that throws (e.g. a lazy load without its context) shows its message instead of a value.
                error = (ex.InnerException ?? ex).Message;
            }
        }

        public string DisplayName { get; }

        public Type PropertyType { get; }

        /// <summary>The value shown; setting it replaces what is shown (and the nested properties), not the object's property.</summary>
        public object Value
        {
            get { return value; }
            set
            {
                this.value = value;
                error = null;
                properties = null;
                Changed();
            }
        }

        /// <summary>Whether the properties of the value are shown below this item.</summary>
        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                if (isExpanded == value) return;
                isExpanded = value;
                Changed();
            }
        }

        /// <summary>Whether the user gets a toggle to expand and collapse this item.</summary>
        public bool IsExpandable
        {
            get { return isExpandable; }
            set
            {
                if (isExpandable == value) return;
                isExpandable = value;
                Changed();
            }
        }

        /// <summary>The browsable properties of <see cref="Value"/>, read when first asked for.</summary>
        public PropertyItemCollection Properties
        {
            get { return properties ?? (properties = PropertyGrid.CreateItems(value, Level + 1, grid)); }
        }

        internal int Level { get; }

        internal string ValueText
        {
            get
            {
                if (error != null) return "(" + error + ")";
                try
                {
                    return FormatValue(value);
                }
                catch (Exception ex)
                {
                    return "(" + ex.Message + ")";
                }
            }
        }

        private static string FormatValue(object value)
        {
            if (value == null) return string.Empty;
            if (value is string text) return text;
            if (value is IEnumerable)
            {
                // The count is read from a Count property (ICollection<T> too), not by enumerating.
                var count = (value as ICollection)?.Count ?? TypeDescriptor.GetProperties(value)["Count"]?.GetValue(value);
                return count != null ? string.Format(CultureInfo.CurrentCulture, "({0} items)", count) : "(collection)";
            }
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        private void Changed()
        {
            grid?.ScheduleRebuild();
        }
    }
}
