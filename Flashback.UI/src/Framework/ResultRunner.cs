using System;
using Caliburn.Micro;
using NLog;
using LogManager = NLog.LogManager;

namespace Flashback.UI.Framework
{
    /// <summary>
    /// Runs the <see cref="IResult"/> that a view model action returns, as Caliburn's action
    /// binding would (that binding is in the Caliburn.Micro platform package, which is not used
    /// here, so the views call their view models from code-behind and pass results to this).
    /// </summary>
    public static class ResultRunner
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Executes <paramref name="result"/> with <paramref name="view"/> as the context's view and
        /// <paramref name="viewModel"/> as its target. A null result (an action with nothing more to
        /// do) is ignored. An error the result reports on completion is logged.
        /// </summary>
        public static void Run(IResult result, object view, object viewModel)
        {
            if (result == null)
            {
                return;
            }

            EventHandler<ResultCompletionEventArgs> completed = null;
            completed = (s, e) =>
                {
                    result.Completed -= completed;
                    if (e.Error != null)
                    {
                        Log.Error(e.Error, "{0} failed", result.GetType().Name);
                    }
                };
            result.Completed += completed;
            result.Execute(new CoroutineExecutionContext { View = view, Target = viewModel, Source = view });
        }
    }
}
