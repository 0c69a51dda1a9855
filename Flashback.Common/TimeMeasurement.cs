using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Flashback.Common
{
    /// <summary>
    /// A named stopwatch that records checkpoints; ToString renders them for the log.
    /// </summary>
    public class TimeMeasurement : IDisposable
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        private readonly List<KeyValuePair<string, TimeSpan>> actions = new List<KeyValuePair<string, TimeSpan>>();

        private readonly string name;

        public TimeMeasurement()
            : this(null)
        {
        }

        public TimeMeasurement(string name)
        {
            this.name = name;
        }

        public TimeSpan Elapsed => this.stopwatch.Elapsed;

        public void TrackActionCompleted(string actionName)
        {
            this.actions.Add(new KeyValuePair<string, TimeSpan>(actionName, this.stopwatch.Elapsed));
        }

        public void Dispose()
        {
            this.stopwatch.Stop();
        }

        public override string ToString()
        {
            var steps = this.actions.Select(a => string.Format("{0}: {1:N0} ms", a.Key, a.Value.TotalMilliseconds));
            return string.Format("{0}{1:N0} ms{2}", this.name == null ? string.Empty : this.name + ": ", this.Elapsed.TotalMilliseconds, this.actions.Count == 0 ? string.Empty : " (" + string.Join(", ", steps) + ")");
        }
    }
}
