// Replacement (stand-in) for SQL Server Compact's connection string builder: the SQL CE keywords the program sets.
namespace System.Data.SqlServerCe
{
    using System.Data.Common;

    public sealed class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlCeConnectionStringBuilder()
        {
        }

        public SqlCeConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource
        {
            get { return Get("Data Source"); }
            set { this["Data Source"] = value; }
        }

        /// <summary>"Read Write" (default), "Read Only", "Exclusive" or "Shared Read". Only "Read Only" changes anything here.</summary>
        public string FileMode
        {
            get { return Get("File Mode"); }
            set { this["File Mode"] = value; }
        }

        /// <summary>Kept in the string; SQLite places its temporary files itself.</summary>
        public string TempFilePath
        {
            get { return Get("Temp File Directory"); }
            set { this["Temp File Directory"] = value; }
        }

        private string Get(string keyword)
        {
            object value;
            return TryGetValue(keyword, out value) ? value as string : null;
        }
    }
}
