namespace Flashback.Entities.DataContext
{
    using System.Linq;

    public static class SnapshotQueryableExtensions
    {
        /// <summary>
        /// The Entity Framework AsNoTracking for snapshot queries, usable without importing
        /// System.Data.Entity; where that namespace is imported too, this overload is chosen
        /// and does the same.
        /// </summary>
        public static IQueryable<Snapshot> AsNoTracking(this IQueryable<Snapshot> source)
        {
            return System.Data.Entity.QueryableExtensions.AsNoTracking(source);
        }
    }
}
