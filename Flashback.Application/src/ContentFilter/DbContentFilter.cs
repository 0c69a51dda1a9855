/*
 * Checks whether any locator's host, or a parent domain of it, is listed in a SQL Server Compact
 * database of domain records. Start sets the database path under the configured data folder. It
 * then starts a background task that builds the file from per-category domain lists when the file
 * is absent. Lookups return false until that task has run to completion, and keep returning false
 * if it faults. Start must come first, because lookups read the task.
 */
using Flashback.Application.ContentFilter.DB;
using Flashback.Common;
using Flashback.Entities.DataContext;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Flashback.Application.ContentFilter
{
	public class DbContentFilter : IContentFilter
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		private readonly IConfigurationManager configurationManager;
		private string contentFilterFolder;
		private string dbConnectionString;
		private string dbPath;
		private Task startTask;

		public DbContentFilter(IConfigurationManager configurationManager)
		{
			this.configurationManager = configurationManager;
		}

		public bool IsAnyOfTheLocatorsForbidden(params Locator[] locators)
		{
			// Until the background load has succeeded, every call returns false, so early locators
			// are never blocked.
			if (startTask.Status != TaskStatus.RanToCompletion)
			{
				Log.Trace("Content filter is not yet initialized");
				return false;
			}

			var domains = locators
				.Where(l => l.Uri.IsAbsoluteUri && !string.IsNullOrEmpty(l.Uri.Host))
				.Select(l => l.Uri.Host.ToLower())
				.SelectMany(GenerateDomainNames)
				.ToArray();


			using (var db = GetDbContext())
			{
				// One query per candidate, stopping at the first exact match on Domain.
				return domains.Any(d => db.WebSiteRecords.Any(r => r.Domain == d));
			}
		}

		public void Start()
		{
			contentFilterFolder = Path.Combine(configurationManager.DataFolder, "ContentFilter");
			Directory.CreateDirectory(contentFilterFolder);
			dbPath = Path.Combine(contentFilterFolder, "cf.db");
			var connectionStringBuilder = new SqlCeConnectionStringBuilder { DataSource = dbPath };
			dbConnectionString = connectionStringBuilder.ConnectionString;
			startTask = StartAsync();
		}

		public void Stop()
		{

		}

		private Task StartAsync()
		{
			return Task.Run(
				() =>
				{
					// An existing file is used as it is, with no rebuild.
					if (!File.Exists(dbPath))
					{
						try
						{
							InitializeDb();
						}
						catch (Exception ex)
						{
							// A database built in part is removed, so the next start builds it again.
							Log.Error(ex, "Failed to build the content filter database");
							File.Delete(dbPath);
							// Rethrowing leaves the task faulted, so lookups return false for this
							// run.
							throw;
						}
					}

					using (var db = GetDbContext())
					{
						var cnt = db.WebSiteRecords.Count();
						Log.Debug("Content filter records: {0}", cnt);
					}

					Log.Debug("ContentFilter StartAsync completed");
				});
		}

		private IEnumerable<string> GenerateDomainNames(string domain)
		{
			string[] parts = domain.Split('.');
			var name = parts.Last();
			// Example: a.b.example.com gives example.com, then b.example.com, then
			// a.b.example.com.
			for (int k = parts.Length - 2; k >= 0; k--)
			{
				name = parts[k] + "." + name;
				yield return name;
			}
		}

		private void InitializeDb()
		{
			Log.Debug("Initializing db");
			// Each subfolder of Categories names a category and holds a file named domains, one
			// domain per line, stored without trimming or lowercasing.
			foreach (var categoryDir in Directory.GetDirectories(Path.Combine(contentFilterFolder, "Categories")))
			{
				using (var db = GetDbContext())
				{
					// Turned off so that each Add does not rescan the tracked entities.
					db.Configuration.AutoDetectChangesEnabled = false;
					var category = Path.GetFileName(categoryDir);
					Log.Debug("Loading category {0}", category);
					var domains = File.ReadAllLines(Path.Combine(categoryDir, "domains"));
					Log.Debug("Domains read, inserting {0:N0} records", domains.Length);

					for (int i = 0; i < domains.Length; i++)
					{
						db.WebSiteRecords.Add(new WebSiteRecord { Category = category, Domain = domains[i] });
						// Also true at i = 0, so the first save holds one record and later batch
						// saves hold 10,000 each. For example, 25,000 lines are saved as 1,
						// 10,000, 10,000 and then 4,999 by the final save.
						if (i % 10000 == 0)
						{
							Log.Debug("Committing batch at {0:N0}", i);
							db.SaveChanges();
						}
					}
					db.SaveChanges();
				}
			}

			Log.Debug("DB initialized");
		}

		private ContentFilterDbContext GetDbContext()
		{
			// The context owns its new connection and disposes it along with itself.
			return new ContentFilterDbContext(new SqlCeConnection(dbConnectionString), true);
		}
	}
}
