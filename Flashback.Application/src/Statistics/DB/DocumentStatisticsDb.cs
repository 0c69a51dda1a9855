/*
 * Entity Framework context for the statistics store: salt configuration and locator observation
 * records. It opens a connection from a name or connection string, or wraps an existing
 * connection.
 */
using System.Data.Common;
using System.Data.Entity;

namespace Flashback.Application.Statistics.DB
{
    public class DocumentStatisticsDb : DbContext
    {
        public DocumentStatisticsDb(string nameOrConnectionString)
            : base(nameOrConnectionString)
        {
        }

        public DocumentStatisticsDb(DbConnection existingConnection, bool contextOwnsConnection)
            : base(existingConnection, contextOwnsConnection)
        {
        }

        public DbSet<Configuration> Configurations { get; set; }
        
        public DbSet<LocatorRecord> LocatorRecords { get; set; }
    }
}
