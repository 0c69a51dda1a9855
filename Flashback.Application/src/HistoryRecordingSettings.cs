/*
 * Settings for what history gets recorded and how much of it, with defaults set in the constructor
 * and copies made through AutoMapper.
 */
using System;
using AutoMapper;
using Flashback.Common;

namespace Flashback.Application {
	public class HistoryRecordingSettings : ISettingsBase {

		/// <summary>
		/// Built once in the static constructor and shared by every Clone call.
		/// </summary>
		private static readonly IMapper Mapper;

		static HistoryRecordingSettings() {
			Mapper = new MapperConfiguration(c => c.CreateMap<HistoryRecordingSettings, HistoryRecordingSettings>()).CreateMapper();
		}

		public HistoryRecordingSettings() {

			// The defaults turn on every recording switch except RecordHiddenFolders, which keeps
			// its default of false.
			CaptureHistoryCount = 100;
			AutoRecordedSnapshotRepeatedSaveInterval = TimeSpan.FromHours(3);

			RecordHistory = true;
			RecordWebPages = true;

			RecordLocalFiles = true;
			RecordEmails = true;
		}

		public int CaptureHistoryCount { get; set; }
		public TimeSpan AutoRecordedSnapshotRepeatedSaveInterval { get; set; }
		public bool RecordHiddenFolders { get; set; }
		public bool RecordHistory { get; set; }
		public bool RecordWebPages { get; set; }
		public bool RecordLocalFiles { get; set; }
		public bool RecordEmails { get; set; }

		public virtual ISettingsBase Clone() {
			// Maps this instance onto a new HistoryRecordingSettings, copying each property value.
			return Mapper.Map<HistoryRecordingSettings, HistoryRecordingSettings>(this);
		}

		public override string ToString() {
			return string.Format(@"CaptureHistoryCount: {0}, AutoRecordedSnapshotRepeatedSaveInterval: {1}, RecordHiddenFolders: {2}, RecordHistory: {3}, RecordWebPages: {4}, RecordLocalFiles: {5}, RecordEmails: {6}", CaptureHistoryCount, AutoRecordedSnapshotRepeatedSaveInterval, RecordHiddenFolders, RecordHistory, RecordWebPages, RecordLocalFiles, RecordEmails);
		}
	}
}
