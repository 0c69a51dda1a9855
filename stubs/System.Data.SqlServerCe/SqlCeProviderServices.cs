// Replacement (stand-in) for SQL Server Compact's EF6 provider services: SQL generation and types come from System.Data.SQLite.EF6, database files are handled here.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;
    using System.Data.Entity.Core.Common;
    using System.Data.Entity.Core.Common.CommandTrees;
    using System.Data.Entity.Core.Metadata.Edm;
    using System.Data.SQLite;
    using System.Data.SQLite.EF6;
    using System.IO;

    public sealed class SqlCeProviderServices : DbProviderServices
    {
        public const string ProviderInvariantName = "System.Data.SqlServerCe.4.0";

        /// <summary>The token SQL CE 4.0 reports; it is written into the models stored by migrations.</summary>
        public const string ProviderManifestToken = "4.0";

        public static readonly SqlCeProviderServices Instance = new SqlCeProviderServices();

        private static readonly DbProviderServices SQLite =
            (DbProviderServices)((IServiceProvider)SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices));

        // Agrees with the options of SqlCeConnection's SQLite connections. Made on first use: it needs the
        // DbConfiguration, which is still being built when Instance is read.
        private static readonly Lazy<DbProviderManifest> Manifest = new Lazy<DbProviderManifest>(() => SQLite.GetProviderManifest(SqlCeConnection.ManifestOptions));

        private SqlCeProviderServices()
        {
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return ProviderManifestToken;
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return Manifest.Value;
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var prototype = (SQLiteCommand)SQLite.CreateCommandDefinition(providerManifest, commandTree).CreateCommand();
            return CreateCommandDefinition(new SqlCeCommand(prototype));
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            return File.Exists(GetFile(connection));
        }

        /// <summary>Creates an empty file, as SQL CE does; tables come from migrations (EF creates code-first databases through them).</summary>
        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var file = GetFile(connection);
            if (File.Exists(file))
            {
                throw new IOException("The database file already exists: " + file);
            }

            SQLiteConnection.CreateFile(file);
        }

        private static string GetFile(DbConnection connection)
        {
            var dataSource = new SqlCeConnectionStringBuilder(connection.ConnectionString).DataSource;
            if (string.IsNullOrEmpty(dataSource))
            {
                throw new ArgumentException("The connection string has no Data Source.");
            }

            const string DataDirectory = "|DataDirectory|";
            if (dataSource.StartsWith(DataDirectory, StringComparison.OrdinalIgnoreCase))
            {
                var directory = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory;
                dataSource = Path.Combine(directory, dataSource.Substring(DataDirectory.Length).TrimStart('\\', '/'));
            }

            return dataSource;
        }
    }
}
