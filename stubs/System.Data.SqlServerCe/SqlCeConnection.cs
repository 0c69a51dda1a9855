// Replacement (stand-in) for SQL Server Compact's ADO.NET connection: hands storage to SQLite (one file per database).
namespace System.Data.SqlServerCe
{
    using System.Data.Common;
    using System.Data.SQLite;

    /// <summary>
    /// Wraps a <see cref="SQLiteConnection"/> (which is sealed and reports no provider factory), so that EF sees the
    /// SQL CE provider. SQL CE semantics kept: opening a missing file fails (the file is made by CreateDatabase),
    /// "File Mode=Read Only" opens read-only, foreign keys are enforced.
    /// </summary>
    public sealed class SqlCeConnection : DbConnection
    {
        /// <summary>
        /// SQLite options every connection gets, and EF's provider manifest too: Guids as text ('xxxxxxxx-xxxx-…'),
        /// dates as text without their Kind (SQL CE's datetime keeps none either; with the default format a Utc
        /// value would be written with "Z" and read back in local time).
        /// </summary>
        internal const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.FFFFFFF";

        internal const string ManifestOptions = "BinaryGUID=False;DateTimeFormatString=" + DateTimeFormat;

        private string connectionString = string.Empty;

        public SqlCeConnection()
        {
            Inner = new SQLiteConnection();
            Inner.StateChange += (s, e) => OnStateChange(e);
        }

        public SqlCeConnection(string connectionString)
            : this()
        {
            ConnectionString = connectionString;
        }

        internal SQLiteConnection Inner { get; }

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value ?? string.Empty;
                Inner.ConnectionString = ToSQLite(connectionString);
            }
        }

        public override string Database => string.Empty;

        public override string DataSource => new SqlCeConnectionStringBuilder(connectionString).DataSource;

        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        protected override DbProviderFactory DbProviderFactory => SqlCeProviderFactory.Instance;

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        public override void Open()
        {
            Inner.Open();
        }

        public override void Close()
        {
            Inner.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // SQLite knows only deferred (ReadCommitted) and immediate (Serializable) transactions.
            switch (isolationLevel)
            {
                case IsolationLevel.Unspecified:
                    break;
                case IsolationLevel.Serializable:
                case IsolationLevel.RepeatableRead:
                case IsolationLevel.Snapshot:
                    isolationLevel = IsolationLevel.Serializable;
                    break;
                default:
                    isolationLevel = IsolationLevel.ReadCommitted;
                    break;
            }

            return new SqlCeTransaction(this, Inner.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand(Inner.CreateCommand()) { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>SQL CE keywords become SQLite ones; anything else is passed on (SQLite ignores what it doesn't know).</summary>
        internal static string ToSQLite(string sqlCeConnectionString)
        {
            var source = new SqlCeConnectionStringBuilder(sqlCeConnectionString);
            var target = new SQLiteConnectionStringBuilder();
            foreach (string key in source.Keys)
            {
                if (!key.Equals("File Mode", StringComparison.OrdinalIgnoreCase) && !key.Equals("Temp File Directory", StringComparison.OrdinalIgnoreCase))
                {
                    target[key] = source[key];
                }
            }

            target.ReadOnly = string.Equals(source.FileMode, "Read Only", StringComparison.OrdinalIgnoreCase);
            target.FailIfMissing = true;
            target.ForeignKeys = true;
            target.BinaryGUID = false;
            target.DateTimeFormatString = DateTimeFormat;
            return target.ConnectionString;
        }
    }
}
