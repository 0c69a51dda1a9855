using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Flashback.UI.CommonViewModels
{
    /// <summary>
    /// A dispatcher timer whose tick is an asynchronous task; a tick does not start while the
    /// task of the previous one still runs.
    /// </summary>
    public class SmartDispatcherTimer
    {
        private readonly DispatcherTimer timer = new DispatcherTimer();

        private bool running;

        public SmartDispatcherTimer()
        {
            this.timer.Tick += this.OnTick;
        }

        public TimeSpan Interval
        {
            get => this.timer.Interval;
            set => this.timer.Interval = value;
        }

        public Func<Task> TickTask { get; set; }

        public bool IsEnabled
        {
            get => this.timer.IsEnabled;
            set => this.timer.IsEnabled = value;
        }

        private async void OnTick(object sender, EventArgs e)
        {
            if (this.running || this.TickTask == null)
            {
                return;
            }

            this.running = true;
            try
            {
                await this.TickTask();
            }
            finally
            {
                this.running = false;
            }
        }
    }
}
