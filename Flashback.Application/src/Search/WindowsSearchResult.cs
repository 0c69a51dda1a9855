 /*
  * Immutable holder for one Windows Search hit, filled once by the constructor.
  */
 using System.Data.OleDb;
 using System.Diagnostics.Contracts;
 using Microsoft.Search.Interop;
 using NLog;

 namespace Flashback.Application.Search
{
    public class WindowsSearchResult
    {
        public WindowsSearchResult(string itemUrl, string displayName, string itemType)
        {
            ItemUrl = itemUrl;
            DisplayName = displayName;
            ItemType = itemType;
        }

        public string ItemUrl { get; private set; }
        public string DisplayName { get; private set; }
        public string ItemType { get; private set; }

        /// <summary>
        /// Shows only DisplayName; string.Format never returns null, so the contract holds even
        /// when DisplayName is null and the result is just the prefix.
        /// </summary>
        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);
            return string.Format("DisplayName: {0}",DisplayName);
        }
    }
}
