/*
 * Logs only the length of a non-empty search text, then passes the text, even null or empty, to
 * every space; the throttled search subscription drives it.
 */
namespace Flashback.UI.Controls.DockPanel
{
using Flashback.Application;

public partial class DockPanelViewModel
{
	private void StartSearchInSpaces()
	{
		if (!string.IsNullOrEmpty(this.SearchText))
		{
			EventLogger.Log(
				"UI.SearchStarted", 
				new { SearchTextLength = this.SearchText.Length});
		}

		foreach (var spaceViewModel in this.Spaces)
		{
			spaceViewModel.SetSearchText(this.SearchText);
		}
	}
}
}
