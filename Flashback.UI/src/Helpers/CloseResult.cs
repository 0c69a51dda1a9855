using System;
using System.Windows;
using Caliburn.Micro;

namespace Flashback.UI.Helpers
{
    /// <summary>
    /// A view model action's answer "close my window": closes the window that holds the view of the
    /// execution context (the view itself when it is a window), then completes. With no window the
    /// result completes without doing anything.
    /// </summary>
    public class CloseResult : IResult
    {
        public event EventHandler<ResultCompletionEventArgs> Completed;

        public void Execute(CoroutineExecutionContext context)
        {
            Exception error = null;
            try
            {
                var view = context?.View as DependencyObject;
                var window = view as Window ?? (view == null ? null : Window.GetWindow(view));
                window?.Close();
            }
            catch (Exception ex)
            {
                // Closing a window that is already closing throws InvalidOperationException.
                error = ex;
            }

            Completed?.Invoke(this, new ResultCompletionEventArgs { Error = error });
        }
    }
}
