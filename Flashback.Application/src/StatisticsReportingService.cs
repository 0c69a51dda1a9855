/*
 * Builds a usage report of record counts for the personal and history spaces and writes it to the
 * log as compact JSON. A timer first fires one minute after Start and then every two hours, and
 * Stop writes one last report. Both the timer and Stop go through a wrapper that logs failures
 * instead of letting them escape.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using Flashback.Common;
using Newtonsoft.Json;
using NLog;
using Timer = System.Threading.Timer;

namespace Flashback.Application
{
	public class StatisticsReportingService : IStatisticsReportingService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
		private readonly IConfigurationManager configurationManager;
		private readonly JsonSerializer serializer;
		private readonly ISpaceManager spaceManager;
		private Timer reportTimer;

		public StatisticsReportingService(ISpaceManager spaceManager, IConfigurationManager configurationManager)
		{
			Contract.Requires(spaceManager != null);
			Contract.Requires(configurationManager != null);

			this.serializer = new JsonSerializer
			{
				PreserveReferencesHandling = PreserveReferencesHandling.None,
				TypeNameHandling = TypeNameHandling.None,
				Formatting = Formatting.None,
			};

			this.spaceManager = spaceManager;
			this.configurationManager = configurationManager;
		}

		public void Start()
		{
			// Timer callbacks run on thread-pool threads, so reports can be built while other code
			// uses the spaces.
			this.reportTimer = new Timer(this.OnReportTimerTick, null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(2));
		}

		public void Stop()
		{
			// Stop needs Start to have run first, because reportTimer is only created there.
			this.reportTimer.Dispose();
            this.TrySaveStatisticsReport();
		}

		public void SaveStatisticsReport()
		{
			Log.Debug("Preparing statistics report");

			var personalSpaceStats = this.GetSpaceStats(this.spaceManager.PersonalSpace);
			var historySpaceStats = this.GetSpaceStats(this.spaceManager.HistorySpace);

			// Holds the assembly version, the client id, the number of open spaces and the stats
			// of the personal and history spaces.
			var statReport = new
			{
				v = typeof(StatisticsReportingService).Assembly.GetName().Version.ToString(),
				cid = this.configurationManager.GetOrCreateSettings<AppSettings>().ClientId,
				sc = this.spaceManager.Spaces.Count(),
				s1 = personalSpaceStats,
                s2 = historySpaceStats,
			};

		    var json = this.serializer.SerializeToString(statReport);
            // The report is written only to the log, at Info level, with "StatReport4 " before the
            // JSON.
            Log.Info("StatReport4 " + json);
		}

		private object GetSpaceStats(ISpace space)
		{
			using (var ctx = space.GetReadOnlyDataContext())
			{
                // Each count is its own query against the read-only context.
                var topicCount = ctx.Topics.Count();
                var snapshotCount = ctx.Snapshots.Count();
                var manualSnapshotCount = ctx.Snapshots.Count(s => !s.IsAutoRecorded);

                // Executable names are lower-cased before grouping, so "App.exe" and "app.exe"
                // count together; each group takes some snapshot's version with no ordering, and
                // only the 15 groups with the most snapshots are kept.
                var sa = ctx.Snapshots.GroupBy(s => s.ApplicationInfo.ExeName.ToLower())
					.Select(g => new
					{
						e = g.Key,
						v = g.Select(s => s.ApplicationInfo.Version).FirstOrDefault(),
						c = g.Count(),
						mc = g.Count(s => !s.IsAutoRecorded),
					})
					.OrderByDescending(g => g.c)
					.Take(15)
					.ToArray();

				// One row per snapshot type with total and manual counts, largest first and not
				// limited.
				var st = ctx.Snapshots.GroupBy(s => s.Type)
					.Select(g => new
					{
						t = g.Key.ToString(),
						c = g.Count(),
						mc = g.Count(s => !s.IsAutoRecorded),
					})
					.OrderByDescending(g => g.c)
					.ToArray();

				return new
				{
                    tc = topicCount, 
                    sc = snapshotCount, 
                    msc = manualSnapshotCount, 
                    st, 
                    sa,
				};
			}
		}

		/// <summary>
		/// Going through the try wrapper keeps an exception from leaving the timer callback, where
		/// an unhandled exception would end the process.
		/// </summary>
		private void OnReportTimerTick(object state)
		{
            this.TrySaveStatisticsReport();
		}

        private void TrySaveStatisticsReport()
        {
            try
            {
                this.SaveStatisticsReport();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to save statistics report");
            }
        }
	}
}
