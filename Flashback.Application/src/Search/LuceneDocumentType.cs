/*
 * Kinds of document stored in the Lucene index: snapshot, content or metadata.
 */
namespace Flashback.Application.Search
{
	internal enum LuceneDocumentType
	{
		Snapshot,
		Content,
		MetaData,
	}
}
