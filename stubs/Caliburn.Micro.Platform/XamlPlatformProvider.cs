// Replacement of Caliburn.Micro's WPF platform provider (Caliburn.Micro.Platform, not served): real work. Core's own
// DefaultPlatformProvider runs "UI thread" work inline on the calling thread and cannot close a view; this one marshals to
// the WPF dispatcher (used by IEventAggregator.PublishOnUIThreadAsync, Execute.OnUIThread) and closes the window of a view
// model that asks to close (Screen.TryCloseAsync). Install it once at start-up: PlatformProvider.Current = new XamlPlatformProvider();
namespace Caliburn.Micro
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;

    public class XamlPlatformProvider : IPlatformProvider
    {
        private readonly Dispatcher dispatcher;

        /// <summary>Uses the application's dispatcher, or that of the creating thread when there is no Application.</summary>
        public XamlPlatformProvider()
            : this(Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher)
        {
        }

        public XamlPlatformProvider(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        public bool InDesignMode => DesignerProperties.GetIsInDesignMode(new DependencyObject());

        public bool PropertyChangeNotificationsOnUIThread => true;

        public void BeginOnUIThread(Action action)
        {
            dispatcher.BeginInvoke(action);
        }

        public Task OnUIThreadAsync(Func<Task> action)
        {
            return dispatcher.CheckAccess() ? action() : dispatcher.InvokeAsync(action).Task.Unwrap();
        }

        public void OnUIThread(Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }

        /// <summary>The view the application wrote: WindowManager makes no window around a view, so the view itself.</summary>
        public object GetFirstNonGeneratedView(object view)
        {
            return view;
        }

        public void ExecuteOnFirstLoad(object view, Action<object> handler)
        {
            if (!(view is FrameworkElement element))
            {
                return;
            }

            if (element.IsLoaded)
            {
                handler(element);
                return;
            }

            RoutedEventHandler onLoaded = null;
            onLoaded = (s, e) =>
                {
                    element.Loaded -= onLoaded;
                    handler(element);
                };
            element.Loaded += onLoaded;
        }

        public void ExecuteOnLayoutUpdated(object view, Action<object> handler)
        {
            if (!(view is FrameworkElement element))
            {
                return;
            }

            EventHandler onLayoutUpdated = null;
            onLayoutUpdated = (s, e) =>
                {
                    element.LayoutUpdated -= onLayoutUpdated;
                    handler(element);
                };
            element.LayoutUpdated += onLayoutUpdated;
        }

        /// <summary>Closes the window that shows the view model (sets DialogResult instead when it is a dialog and one is given).</summary>
        public Func<CancellationToken, Task> GetViewCloseAction(object viewModel, ICollection<object> views, bool? dialogResult)
        {
            var window = views.OfType<DependencyObject>()
                .Select(v => v as Window ?? Window.GetWindow(v))
                .FirstOrDefault(w => w != null);

            return cancellationToken =>
                {
                    if (window != null)
                    {
                        OnUIThread(() => Close(window, dialogResult));
                    }

                    return Task.CompletedTask;
                };
        }

        private static void Close(Window window, bool? dialogResult)
        {
            if (dialogResult.HasValue)
            {
                try
                {
                    // Only a window shown with ShowDialog takes a DialogResult (which closes it).
                    window.DialogResult = dialogResult;
                    return;
                }
                catch (InvalidOperationException)
                {
                }
            }

            window.Close();
        }
    }
}
