/*
 * Queries over a space: documents by locators or by a referenced target, a snapshot by id or the
 * next one not autocaptured, and researches by snapshot or by locators.
 */
using Flashback.Entities.Old;

namespace Flashback.Application
{
	public interface ISpaceIndex
	{
		Document[] FindDocuments(ILocator[] locators);
		Document FindDocument(ILocator[] locators);
		Document[] FindDocumentsThatReference(ILocator target);
		DocumentSnapshot FindNextNonAutocapturedSnapshot(DocumentSnapshot snapshot);
		DocumentSnapshot FindSnapshot(System.Guid snapshotId);
		Research[] GetResearches(DocumentSnapshot snapshot);
		Research[] GetResearchesThatHaveReferencesToLocators(ILocator[] locators);
	}
}
