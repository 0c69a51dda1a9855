// RPC between Flashback and its browser plug-ins: Thrift JSON protocol over HTTP POST to http://127.0.0.1:29235/.
// The plug-in is the client; it polls getCommand and reports back with commandCompleted / reportExtendedItemInfo.
// The C# code in ../generated comes from this file by generate.sh.

namespace netstd Flashback.ThriftServer

// Same names and values as src/PluginCommandType.cs and src/MeasurementUnit.cs, which the C# side keeps.
enum PluginCommandType {
	Noop = 0,
	RequestExtendedItemInfo = 1,
	RestoreItem = 2,
	ScrollWindow = 3
}

enum MeasurementUnit {
	Pixel = 0,
	Percent = 1
}

struct ScrollPosition {
	1: double x,
	2: double y,
	3: MeasurementUnit unit
}

// A command for the plug-in. RestoreItem carries url; ScrollWindow carries scroll.
struct PluginCommand {
	1: string id,
	2: PluginCommandType type,
	3: optional string url,
	4: optional ScrollPosition scroll
}

struct PageLink {
	1: string url,
	2: optional string text
}

// What the plug-in knows of the document in front, the answer to RequestExtendedItemInfo.
struct ExtendedItemInfo {
	1: string url,
	2: optional string title,
	3: optional string selectionText,
	4: optional string text,
	5: optional string html,
	6: optional list<PageLink> links,
	7: optional ScrollPosition scroll
}

service AppService {
	// The user asked the plug-in to capture the page in front.
	void captureSnapshotSilently(),

	// The next command for the plug-in of the given browser ("chrome", "firefox", ...); type Noop when there is none.
	PluginCommand getCommand(1: string browser),

	// The command is done (RestoreItem, ScrollWindow; or a RequestExtendedItemInfo the plug-in could not answer).
	void commandCompleted(1: string commandId),

	// The answer to RequestExtendedItemInfo; completes that command.
	void reportExtendedItemInfo(1: string commandId, 2: ExtendedItemInfo info)
}
