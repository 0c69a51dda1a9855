// Replacement (stand-in) for EF's SQL Server Compact connection factory: turns the connection strings (or names) given to DbContext into SqlCeConnections.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;
    using System.Data.Entity.Infrastructure;

    public sealed class SqlCeConnectionFactory : IDbConnectionFactory
    {
        public SqlCeConnectionFactory(string providerInvariantName)
        {
            ProviderInvariantName = providerInvariantName;
        }

        public string ProviderInvariantName { get; }

        /// <summary>A string with '=' is a connection string; anything else names "&lt;name&gt;.sdf" in |DataDirectory|.</summary>
        public DbConnection CreateConnection(string nameOrConnectionString)
        {
            if (nameOrConnectionString.IndexOf('=') < 0)
            {
                var file = nameOrConnectionString.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase) ? nameOrConnectionString : nameOrConnectionString + ".sdf";
                nameOrConnectionString = new SqlCeConnectionStringBuilder { DataSource = "|DataDirectory|" + file }.ConnectionString;
            }

            return new SqlCeConnection(nameOrConnectionString);
        }
    }
}
