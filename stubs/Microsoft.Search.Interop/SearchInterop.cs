// Plain stand-in for the Windows Search interop types (a host service reached through COM and
// OLE DB, not available here). It only lets WindowsSearchProvider build: on this machine there
// is no search catalog, so asking for one fails.
using System;

namespace Microsoft.Search.Interop
{
    public interface ISearchCatalogManager
    {
        CSearchQueryHelper GetQueryHelper();
    }

    public class CSearchManager
    {
        public ISearchCatalogManager GetCatalog(string catalogName)
        {
            throw new NotSupportedException("Windows Search is not available on this machine");
        }
    }

    public class CSearchQueryHelper
    {
        public string ConnectionString { get; set; }
    }
}
