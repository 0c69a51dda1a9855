namespace Flashback.Entities.DataContext
{
    /// <summary>
    /// What kind of document a snapshot was taken of. Stored as int, so the values must never
    /// change.
    /// </summary>
    public enum SnapshotType
    {
        /// <summary>
        /// Not known. The default, also for rows that existed before the column.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// A passing page, e.g. the one before a search; links from it to the next watched
        /// document are inferred.
        /// </summary>
        Temp = 1,

        BrowserPage = 2,

        BrowserSearch = 3,

        Email = 4,

        FileExplorer = 5
    }
}
