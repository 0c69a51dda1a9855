/*
 * A disposable space with an id, editable name, file data store, type, full-text searcher and
 * change stream; it hands out read-only or read-write data contexts.
 */
using System;
using Flashback.Application.Search;
using Flashback.Application.Spaces;
using Flashback.Common;

namespace Flashback.Application
{
	public interface ISpace : IDisposable
	{
		Guid Id { get; }
		string Name { get; set; }
		IFileDataStore DataStore { get; }
		SpaceType SpaceType { get; }
		IFullTextSearcher Searcher { get; }
		IObservable<SpaceChanges> SpaceChangedObservable { get; }

		SpaceDataContext GetReadOnlyDataContext();
		SpaceDataContext GetReadWriteDataContext();
	}
}
