using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Flashback.Contexts.Applications
{
    public class CaptureProblem
    {
        public CaptureProblem(string shortMessage, bool isImportant)
        {
            this.ShortMessage = shortMessage;
            this.IsImportant = isImportant;
        }

        public string ShortMessage { get; }

        /// <summary>Important problems are shown to the user.</summary>
        public bool IsImportant { get; }

        public override string ToString()
        {
            return this.ShortMessage;
        }
    }

    /// <summary>
    /// One stage of a capture: its task completes with the snapshot as far as the stage takes it,
    /// and it keeps the problems met on the way.
    /// </summary>
    public class CaptureStage<T>
    {
        private readonly TaskCompletionSource<T> completion = new TaskCompletionSource<T>();

        private readonly List<CaptureProblem> problems = new List<CaptureProblem>();

        public Task<T> Task => this.completion.Task;

        public IEnumerable<CaptureProblem> GetProblems()
        {
            lock (this.problems)
            {
                return this.problems.ToArray();
            }
        }

        public void AddProblem(string shortMessage, bool isImportant)
        {
            lock (this.problems)
            {
                this.problems.Add(new CaptureProblem(shortMessage, isImportant));
            }
        }

        public void Complete(T result)
        {
            this.completion.TrySetResult(result);
        }

        /// <summary>Fails the stage; the message is kept as an important problem.</summary>
        public void Fail(Exception exception)
        {
            if (!(exception is OperationCanceledException))
            {
                this.AddProblem(exception.Message, true);
                this.completion.TrySetException(exception);
            }
            else
            {
                this.completion.TrySetCanceled();
            }
        }
    }
}
