/*
 * Runs a full-text query against the Windows Search system index and returns up to maxItems hits,
 * each with a URL, display name and item type. A COM search manager yields the SystemIndex
 * catalog, whose query helper supplies the OLE DB connection string for the SQL query. All rows
 * are read into an array before the connection closes.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Search.Interop;
using NLog;

namespace Flashback.Application.Search
{
    public class WindowsSearchProvider
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();


        public WindowsSearchResult[] Search(string query, int maxItems)
        {
            var catalogManager = (CSearchManager)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("7D096C5F-AC08-4F1F-BEB7-5C22C517CE39")));
            ISearchCatalogManager catalog = catalogManager.GetCatalog("SystemIndex");

            CSearchQueryHelper queryHelper = catalog.GetQueryHelper();

            // A null query becomes empty, and single quotes are doubled so the text stays inside
            // the CONTAINS literal: it's becomes it''s.
            var escapedQuery = (query ?? string.Empty).Replace("'", "''");
            var sql = string.Format("SELECT TOP {0} System.ItemUrl,System.ItemNameDisplay,System.ItemType FROM SystemIndex WHERE CONTAINS('{1}')", maxItems, escapedQuery);

            var list = new List<WindowsSearchResult>();
            using (var connection = new OleDbConnection(queryHelper.ConnectionString))
            {
                connection.Open();
                using (OleDbCommand command = new OleDbCommand(sql, connection))
                {
                    using (OleDbDataReader oleDbDataReader = command.ExecuteReader())
                    {
                        // A row without a display name or type gets null for it rather than
                        // failing the whole search.
                        while (oleDbDataReader.Read())
                            list.Add(new WindowsSearchResult(oleDbDataReader.GetString(0), oleDbDataReader[1] as string, oleDbDataReader[2] as string));
                    }
                }
            }
            return list.ToArray();
        }
    }
}
