// Replacement of Caliburn.Micro's WPF window manager (Caliburn.Micro.Platform, not served; Caliburn.Micro.Core 5 is served
// and has no IWindowManager): called members only, real work. ShowWindow finds the view of a view model by Caliburn's naming
// convention, creates it (a Window as it is, any other view wrapped in a Window), binds it to the view model (DataContext,
// IViewAware.AttachView, Title from IHaveDisplayName) and shows it; the window drives the view model's life cycle
// (IActivate on show, IGuardClose before closing, IDeactivate when closed, and a view model that closes itself closes the window).
namespace Caliburn.Micro
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    /// <summary>Shows view models in windows.</summary>
    public interface IWindowManager
    {
        /// <summary>Shows a non-modal window for the view model.</summary>
        /// <param name="rootModel">The view model.</param>
        /// <param name="context">The view context, passed on to IViewAware.AttachView.</param>
        /// <param name="settings">Window properties to set, by name (e.g. "Width", "WindowStartupLocation").</param>
        void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null);
    }

    /// <summary>The WPF window manager.</summary>
    public class WindowManager : IWindowManager
    {
        private static readonly ConditionalWeakTable<Window, object> GeneratedWindows = new ConditionalWeakTable<Window, object>();

        public void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            if (rootModel == null)
            {
                throw new ArgumentNullException(nameof(rootModel));
            }

            var view = CreateView(rootModel);
            var window = view as Window ?? WrapInWindow(view);

            if (view is FrameworkElement element)
            {
                element.DataContext = rootModel;
            }

            window.DataContext = rootModel;
            (rootModel as IViewAware)?.AttachView(view, context);

            if (rootModel is IHaveDisplayName
                && window.ReadLocalValue(Window.TitleProperty) == DependencyProperty.UnsetValue
                && BindingOperations.GetBindingBase(window, Window.TitleProperty) == null)
            {
                window.SetBinding(Window.TitleProperty, new Binding(nameof(IHaveDisplayName.DisplayName)) { Mode = BindingMode.TwoWay });
            }

            ApplySettings(window, settings);
            WindowConductor.Conduct(rootModel, window);
            window.Show();
        }

        /// <summary>
        /// The view type of a view model type by Caliburn's naming convention, looked up in the view model's assembly: for
        /// <c>N.XxxViewModel</c> the types <c>N.XxxView</c> and <c>N.XxxWindow</c>, or <c>N.Xxx</c> itself when Xxx already ends
        /// with View, Window or Page (<c>WelcomeTourWindowViewModel</c> → <c>WelcomeTourWindow</c>); a namespace part
        /// "ViewModels" is also tried as "Views". Null when there is none.
        /// </summary>
        public static Type LocateViewType(Type modelType)
        {
            const string Suffix = "ViewModel";
            var name = modelType.Name;
            if (!name.EndsWith(Suffix, StringComparison.Ordinal))
            {
                return null;
            }

            var baseName = name.Substring(0, name.Length - Suffix.Length);
            var names = new List<string>();
            if (baseName.EndsWith("View", StringComparison.Ordinal) || baseName.EndsWith("Window", StringComparison.Ordinal)
                || baseName.EndsWith("Page", StringComparison.Ordinal))
            {
                names.Add(baseName);
            }

            names.Add(baseName + "View");
            names.Add(baseName + "Window");

            var namespaces = new List<string> { modelType.Namespace };
            var viewNamespace = ReplaceNamespacePart(modelType.Namespace, "ViewModels", "Views");
            if (viewNamespace != modelType.Namespace)
            {
                namespaces.Add(viewNamespace);
            }

            foreach (var ns in namespaces)
            {
                foreach (var candidate in names)
                {
                    var fullName = string.IsNullOrEmpty(ns) ? candidate : ns + "." + candidate;
                    var type = modelType.Assembly.GetType(fullName);
                    if (type != null && !type.IsAbstract && typeof(UIElement).IsAssignableFrom(type))
                    {
                        return type;
                    }
                }
            }

            return null;
        }

        internal static bool IsGenerated(Window window) => GeneratedWindows.TryGetValue(window, out _);

        private static object CreateView(object rootModel)
        {
            var viewType = LocateViewType(rootModel.GetType());
            if (viewType == null)
            {
                // As Caliburn does: the window then says which view is missing.
                return new TextBlock { Text = "Cannot find view for " + rootModel.GetType() + "." };
            }

            return Activator.CreateInstance(viewType);
        }

        private static Window WrapInWindow(object view)
        {
            var window = new Window
            {
                Content = view,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            GeneratedWindows.Add(window, null);
            return window;
        }

        private static void ApplySettings(Window window, IDictionary<string, object> settings)
        {
            if (settings == null)
            {
                return;
            }

            foreach (var pair in settings)
            {
                var property = window.GetType().GetProperty(pair.Key);
                if (property == null || !property.CanWrite)
                {
                    throw new ArgumentException("Window has no settable property " + pair.Key + ".", nameof(settings));
                }

                property.SetValue(window, pair.Value, null);
            }
        }

        /// <summary>Ties a view model's life cycle to its window.</summary>
        private sealed class WindowConductor
        {
            private readonly object model;

            private readonly Window view;

            private bool closedByView;

            private bool closedByModel;

            private bool closeApproved;

            private WindowConductor(object model, Window view)
            {
                this.model = model;
                this.view = view;
            }

            public static void Conduct(object model, Window view)
            {
                var conductor = new WindowConductor(model, view);
                if (model is IActivate activate)
                {
                    conductor.Run(activate.ActivateAsync());
                }

                if (model is IDeactivate deactivate)
                {
                    view.Closed += conductor.OnViewClosed;
                    deactivate.Deactivated += conductor.OnModelDeactivated;
                }

                if (model is IGuardClose)
                {
                    view.Closing += conductor.OnViewClosing;
                }
            }

            private async void Run(System.Threading.Tasks.Task task)
            {
                // An exception of the view model goes to the dispatcher, as an event handler's would.
                await task;
            }

            private void OnViewClosed(object sender, EventArgs e)
            {
                view.Closed -= OnViewClosed;
                view.Closing -= OnViewClosing;
                if (closedByModel)
                {
                    return;
                }

                closedByView = true;
                Run(((IDeactivate)model).DeactivateAsync(true));
            }

            private System.Threading.Tasks.Task OnModelDeactivated(object sender, DeactivationEventArgs e)
            {
                if (!e.WasClosed)
                {
                    return System.Threading.Tasks.Task.CompletedTask;
                }

                ((IDeactivate)model).Deactivated -= OnModelDeactivated;
                if (closedByView)
                {
                    return System.Threading.Tasks.Task.CompletedTask;
                }

                closedByModel = true;
                closeApproved = true;
                view.Close();
                return System.Threading.Tasks.Task.CompletedTask;
            }

            private async void OnViewClosing(object sender, CancelEventArgs e)
            {
                if (e.Cancel)
                {
                    return;
                }

                if (closeApproved)
                {
                    closeApproved = false;
                    return;
                }

                var canClose = ((IGuardClose)model).CanCloseAsync();
                if (canClose.IsCompleted)
                {
                    e.Cancel = !canClose.GetAwaiter().GetResult();
                    return;
                }

                // The answer comes later: keep the window open and close it again once the view model agrees.
                e.Cancel = true;
                if (await canClose)
                {
                    closeApproved = true;
                    view.Close();
                }
            }
        }

        private static string ReplaceNamespacePart(string ns, string part, string replacement)
        {
            if (string.IsNullOrEmpty(ns))
            {
                return ns;
            }

            var parts = ns.Split('.');
            for (var i = 0; i < parts.Length; i++)
            {
                if (parts[i] == part)
                {
                    parts[i] = replacement;
                }
            }

            return string.Join(".", parts);
        }
    }
}
