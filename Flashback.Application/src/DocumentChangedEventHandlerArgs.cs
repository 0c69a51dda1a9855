/*
 * Event data for a document change in a desktop window, set once in the constructor: the window
 * adapter, the document and a quick snapshot, either of which may be null, and a flag telling
 * whether a content filter blocked the document.
 */
using System;
using Flashback.Entities;

using Flashback.Entities.Old;

using JetBrains.Annotations;
using Microsoft.ApplicationInsights;

using Flashback.Contexts.Applications;


namespace Flashback.Application {
	public class DocumentChangedEventHandlerArgs : EventArgs {
		public DocumentChangedEventHandlerArgs(IDesktopWindowAdapter desktopWindowAdapter, [CanBeNull] Document document, DocumentSnapshot quickSnapshot, bool blockedByContentFilter) {
			BlockedByContentFilter = blockedByContentFilter;
			DesktopWindowAdapter = desktopWindowAdapter;
			Document = document;
			QuickSnapshot = quickSnapshot;
		}

		public IDesktopWindowAdapter DesktopWindowAdapter { get; private set; }
		[CanBeNull]
		public Document Document { get; private set; }
		[CanBeNull]
		public DocumentSnapshot QuickSnapshot { get; private set; }
		public bool BlockedByContentFilter { get; private set; }


	}
}
