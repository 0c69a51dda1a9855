// Replacement (stand-in) for SQL Server Compact's ADO.NET command and transaction: wrap SQLite's, so EF can pair them with SqlCeConnection.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;
    using System.Data.SQLite;

    public sealed class SqlCeCommand : DbCommand, ICloneable
    {
        private SqlCeConnection connection;
        private SqlCeTransaction transaction;

        public SqlCeCommand()
            : this(new SQLiteCommand())
        {
        }

        internal SqlCeCommand(SQLiteCommand inner)
        {
            Inner = inner;
        }

        internal SQLiteCommand Inner { get; }

        public override string CommandText
        {
            get { return Inner.CommandText; }
            set { Inner.CommandText = value; }
        }

        public override int CommandTimeout
        {
            get { return Inner.CommandTimeout; }
            set { Inner.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return Inner.CommandType; }
            set { Inner.CommandType = value; }
        }

        public override bool DesignTimeVisible
        {
            get { return Inner.DesignTimeVisible; }
            set { Inner.DesignTimeVisible = value; }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return Inner.UpdatedRowSource; }
            set { Inner.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set
            {
                connection = (SqlCeConnection)value;
                Inner.Connection = connection?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set
            {
                transaction = (SqlCeTransaction)value;
                Inner.Transaction = transaction?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => Inner.Parameters;

        public override void Cancel()
        {
            Inner.Cancel();
        }

        public override void Prepare()
        {
            Inner.Prepare();
        }

        protected override DbParameter CreateDbParameter()
        {
            return Inner.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Inner.ExecuteReader(behavior);
        }

        public override int ExecuteNonQuery()
        {
            // Table rebuilds written by SqlCeMigrationSqlGenerator need the live schema, so they run here.
            return SqlCeTableRebuild.IsRebuild(CommandText)
                ? SqlCeTableRebuild.Execute(Inner.Connection, CommandText)
                : Inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return Inner.ExecuteScalar();
        }

        public object Clone()
        {
            return new SqlCeCommand((SQLiteCommand)Inner.Clone()) { connection = connection, transaction = transaction };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection connection;

        internal SqlCeTransaction(SqlCeConnection connection, SQLiteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        internal SQLiteTransaction Inner { get; }

        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        protected override DbConnection DbConnection => connection;

        public override void Commit()
        {
            Inner.Commit();
        }

        public override void Rollback()
        {
            Inner.Rollback();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
