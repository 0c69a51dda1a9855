/*
 * Groups the snapshot, link and topic change sets of one space with a flag for changes whose
 * details are unknown, and dumps them all as text.
 */
using System.Text;

using Flashback.Entities;

using Flashback.Entities.DataContext;
using Flashback.Entities.Old;
using Microsoft.ApplicationInsights;

namespace Flashback.Application {
	public class SpaceChanges {
		/// <summary>
		/// Shared instance that reports unknown changes while all three sets are empty, so HasAny
		/// is still true.
		/// </summary>
		public static readonly SpaceChanges UnknownSpaceChanges = new SpaceChanges {
			UnknownChangesHappened = true,
			Links = Changes<Link>.Blank, Snapshots = Changes<Snapshot>.Blank, Topics = Changes<Topic>.Blank,
		};
		public bool UnknownChangesHappened { get; set; }
		public Changes<Snapshot> Snapshots { get; set; }
		public Changes<Link> Links { get; set; }
		public Changes<Topic> Topics { get; set; }
		public bool HasAny {
			get {
				// All three change sets are dereferenced here and in DebugDump, so they must be
				// non-null; the Blank sets serve when there is nothing to report.
				return Snapshots.HasAnyChanges || Links.HasAnyChanges || Topics.HasAnyChanges || UnknownChangesHappened;
			}
		}

		public string DebugDump {
			get {
				var sb = new StringBuilder();
				if (UnknownChangesHappened) { sb.AppendLine("Has unknown changes"); }
				if (Snapshots.HasAnyChanges) {
					sb.AppendLine("Snapshots =============");
					sb.AppendLine(Snapshots.DebugDump);
				}
				if (Topics.HasAnyChanges) {
					sb.AppendLine("Topics   ======");
					sb.AppendLine(Topics.DebugDump);
				}
				if (Links.HasAnyChanges) {
					sb.AppendLine("Links    ======");
					sb.AppendLine(Links.DebugDump);
				}
				return sb.ToString();
			}
		}
	}
}
