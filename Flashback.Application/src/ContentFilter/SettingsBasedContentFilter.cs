/*
 * Reports a file locator as forbidden when hidden folders are not to be recorded and the path, or
 * one of its ancestors, has the hidden attribute. Start loads auto-refreshed history recording
 * settings and allows everything under the parent of the local application data folder. Non-file
 * locators pass, and a locator whose check throws is logged and skipped.
 */
using Flashback.Common;
using Flashback.Entities.DataContext;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;

namespace Flashback.Application.ContentFilter
{
	public class SettingsBasedContentFilter : IContentFilter
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		private readonly IConfigurationManager configurationManager;
		private readonly HashSet<string> allowedHiddenFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private AutoRefreshedSettings<HistoryRecordingSettings> settings;
		/// <summary>
		/// Keys are lowercased, so lookups ignore case; each entry expires 10 seconds after its
		/// last use.
		/// </summary>
		private readonly ExpiringCache<string, bool> ignoredEntriesCache = new ExpiringCache<string, bool>(ExpirationType.Sliding, TimeSpan.FromSeconds(10), s => s.ToLower());

		public SettingsBasedContentFilter(IConfigurationManager configurationManager)
		{
			this.configurationManager = configurationManager;
		}

		public void Start()
		{
			settings = configurationManager.GetAutoRefreshedSettings<HistoryRecordingSettings>();
			allowedHiddenFolders.Add(
				Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
		}

		public void Stop()
		{

		}

		/// <summary>
		/// Before Start, settings is null; the resulting exception is caught for each locator, so
		/// all of them pass.
		/// </summary>
		public bool IsAnyOfTheLocatorsForbidden(params Locator[] locators)
		{
			foreach (var locator in locators)
			{
				try
				{
					if (locator.Uri.IsFile)
					{
						if (settings.Value.RecordHiddenFolders == false)
						{
							// The slash before a leading %VAR% token is removed and the tokens are
							// expanded before the prefix match.
							var localPath = locator.Uri.LocalPath;
							var path = Environment.ExpandEnvironmentVariables(localPath.StartsWith("/%") ? localPath.Substring(1) : localPath);
							var allowed = false;
							foreach (var hiddenFolder in allowedHiddenFolders)
							{
								// A match lets this locator pass. Locators later in the array are
								// still checked.
								if (path.StartsWith(hiddenFolder, StringComparison.OrdinalIgnoreCase))
								{
									allowed = true;
								}
							}

							// Allowed paths skip the attribute check.
							if (!allowed && IsFileOrFolderIgnored(path))
							{
								return true;
							}
						}
					}
				}
				catch (Exception ex)
				{
					// A failing locator is treated as allowed, and the loop goes on with the rest.
					Log.Trace(ex, "Failed to process uri {0}", Obfuscator.Encode(locator.UriText, 8));
				}
			}

			return false;
		}

		/// <summary>
		/// Ancestors are checked first, from the root down; the root itself and paths that do not
		/// exist count as not hidden. Example: for C:\a\.b\c.txt, C:\ ends the recursion, C:\a is
		/// checked, then C:\a\.b; if that is hidden, the result is true without reading c.txt.
		/// </summary>
		private bool IsFileOrFolderIgnored(string path)
		{
			var parent = Path.GetDirectoryName(path);
			if (string.IsNullOrEmpty(parent) || path == parent)
			{
				return false;
			}

			if (IsFileOrFolderIgnored(parent))
			{
				return true;
			}

			var ignored = false;

			if (Directory.Exists(path))
			{
				var di = new DirectoryInfo(path);
				ignored = (di.Attributes & FileAttributes.Hidden) != 0;
			}
			else if (File.Exists(path))
			{
				var fi = new FileInfo(path);
				ignored = (fi.Attributes & FileAttributes.Hidden) != 0;
			}

			ignoredEntriesCache.Add(path, ignored);
			return ignored;
		}
	}
}
