using System;
using System.Collections.Generic;
using System.Threading;
using Flashback.Application;
using Xunit;

namespace Flashback.Tests.Application
{
    public class ProgressManagerTests
    {
        [Fact]
        public void CountsReachSubscribersOneAtATimeSoTheLastOneIsTheCurrentCount()
        {
            var progress = new ProgressManager();
            var seen = new List<int>();
            Thread finisher = null;
            progress.ActiveOperationCountObservable.Subscribe(count =>
                {
                    // While the start's count is handed on, the operation finishes on another thread.
                    if (count == 1 && finisher == null)
                    {
                        finisher = new Thread(progress.ReportOperationFinished);
                        finisher.Start();
                        // The join is bounded so that the callback gets on if the finisher's count
                        // waits for this one to be handed on.
                        finisher.Join(500);
                    }

                    lock (seen)
                    {
                        seen.Add(count);
                    }
                });

            progress.ReportOperationStarted();
            finisher.Join();

            // The leading 0 comes with the subscription, before any operation starts. A 0 before
            // the 1 would mean the counts overtook each other.
            Assert.Equal(new[] { 0, 1, 0 }, seen);
        }
    }
}
