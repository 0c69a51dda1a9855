// Replacement (stand-in) for SQL Server Compact's ADO.NET provider factory (invariant name "System.Data.SqlServerCe.4.0"), backed by SQLite.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;
    using System.Data.SQLite;

    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        public override DbConnection CreateConnection()
        {
            return new SqlCeConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SqlCeCommand();
        }

        /// <summary>
        /// Gives SQLiteParameter where SQL Server Compact gives SqlCeParameter.
        /// </summary>
        public override DbParameter CreateParameter()
        {
            return new SQLiteParameter();
        }

        public override DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            return new SqlCeConnectionStringBuilder();
        }
    }
}
