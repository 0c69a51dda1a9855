// Replacement of Caliburn.Micro's WPF window manager (Caliburn.Micro.Platform, not served; Caliburn.Micro.Core 5 is served
// and has no IWindowManager): called members only, real work. ShowWindow finds the view of a view model by Caliburn's naming
// convention, creates it (a Window, as SettingsView, the only view shown so, is), binds it to the view model (DataContext,
// IViewAware.AttachView, Title from IHaveDisplayName) and shows it; the window drives the view model's life cycle
// (IActivate on show, IGuardClose before closing, IDeactivate when closed, and a view model that closes itself closes the window).
namespace Caliburn.Micro
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>Shows view models in windows.</summary>
    public interface IWindowManager
    {
        /// <summary>Shows a non-modal window for the view model.</summary>
        /// <param name="rootModel">The view model.</param>
        void ShowWindow(object rootModel);
    }

    /// <summary>The WPF window manager.</summary>
    public class WindowManager : IWindowManager
    {
        public void ShowWindow(object rootModel)
        {
            if (rootModel == null)
            {
                throw new ArgumentNullException(nameof(rootModel));
            }

            var window = CreateView(rootModel);
            window.DataContext = rootModel;
            (rootModel as IViewAware)?.AttachView(window, null);

            if (rootModel is IHaveDisplayName
                && window.ReadLocalValue(Window.TitleProperty) == DependencyProperty.UnsetValue
                && BindingOperations.GetBindingBase(window, Window.TitleProperty) == null)
            {
                window.SetBinding(Window.TitleProperty, new Binding(nameof(IHaveDisplayName.DisplayName)) { Mode = BindingMode.TwoWay });
            }

            WindowConductor.Conduct(rootModel, window);
            window.Show();
        }

        /// <summary>
        /// The window type of a view model type by Caliburn's naming convention, looked up in the view model's assembly: for
        /// <c>N.XxxViewModel</c> the types <c>N.XxxView</c> and <c>N.XxxWindow</c>, or <c>N.Xxx</c> itself when Xxx already ends
        /// with View or Window. Null when there is none.
        /// </summary>
        private static Type LocateViewType(Type modelType)
        {
            const string Suffix = "ViewModel";
            var name = modelType.Name;
            if (!name.EndsWith(Suffix, StringComparison.Ordinal))
            {
                return null;
            }

            var baseName = name.Substring(0, name.Length - Suffix.Length);
            var names = new List<string>();
            if (baseName.EndsWith("View", StringComparison.Ordinal) || baseName.EndsWith("Window", StringComparison.Ordinal))
            {
                names.Add(baseName);
            }

            names.Add(baseName + "View");
            names.Add(baseName + "Window");

            var ns = modelType.Namespace;
            foreach (var candidate in names)
            {
                var fullName = string.IsNullOrEmpty(ns) ? candidate : ns + "." + candidate;
                var type = modelType.Assembly.GetType(fullName);
                if (type != null && !type.IsAbstract && typeof(Window).IsAssignableFrom(type))
                {
                    return type;
                }
            }

            return null;
        }

        private static Window CreateView(object rootModel)
        {
            var viewType = LocateViewType(rootModel.GetType());
            if (viewType == null)
            {
                throw new InvalidOperationException("Cannot find view for " + rootModel.GetType() + ".");
            }

            return (Window)Activator.CreateInstance(viewType);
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
    }
}
