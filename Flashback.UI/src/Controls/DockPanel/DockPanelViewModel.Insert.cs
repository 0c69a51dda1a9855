namespace Flashback.UI.Controls.DockPanel
{
using System.Threading;
using System.Threading.Tasks;
using Flashback.UI.CommonViewModels;

public partial class DockPanelViewModel
{
	/// <summary>
	/// Return in the search box: each selected snapshot as it decides (its default style).
	/// </summary>
	public void InsertSelectedReferencesAndHide()
	{
		this.InsertSelectedReferencesAndHide(ReferenceDisplayStyle.Default);
	}

	/// <summary>
	/// The event aggregator delivers the insert event here.
	/// </summary>
	public Task HandleAsync(InsertSnapshotEvent message, CancellationToken cancellationToken)
	{
		this.Handle(message);
		return Task.CompletedTask;
	}
}
}
