/*
 * Holds the items of type T that one change set added, deleted and modified, with a shared empty
 * instance, a test for whether any of the three arrays has items, and a text dump for logging.
 */
using System.Text;

namespace Flashback.Application {
	public class Changes<T> {

		/// <summary>
		/// Shared empty change set whose three arrays are zero-length, so HasAnyChanges is false
		/// for it.
		/// </summary>
		public static readonly Changes<T> Blank = new Changes<T> { Added = new T[0], Deleted = new T[0], Modified = new T[0] };
		public T[] Added { get; set; }
		public T[] Deleted { get; set; }
		public T[] Modified { get; set; }
		public bool HasAnyChanges {
			get {
				// A null array counts the same as an empty one.
				return (Added != null && Added.Length > 0) ||
						  (Modified != null && Modified.Length > 0) ||
						  (Deleted != null && Deleted.Length > 0);
			}
		}

		public string DebugDump {
			get {
				var sb = new StringBuilder();
				// A section is written only when its array has items, one item per line indented
				// by two spaces; for example, Added {a} with the other arrays empty gives "Added:"
				// and then "  a".
				if (Added != null && Added.Length > 0) {
					sb.AppendLine("Added:");
					foreach (var item in Added) {
						sb.AppendLine("  " + item);
					}
				}
				if (Modified != null && Modified.Length > 0) {
					sb.AppendLine("Modified:");
					foreach (var item in Modified) {
						sb.AppendLine("  " + item);
					}
				}
				if (Deleted != null && Deleted.Length > 0) {
					sb.AppendLine("Deleted:");
					foreach (var item in Deleted) {
						sb.AppendLine("  " + item);
					}

				}
				return sb.ToString();
			}
		}

		public override string ToString() {
			return string.Format("Added: {0}, Deleted: {1}, Modified: {2}", Added.Length, Deleted.Length, Modified.Length);
		}
	}
}
