// Replacement (stand-in) for SQL Server Compact's EF6 migration SQL generator: writes SQLite DDL for the migration operations.
namespace System.Data.SqlServerCe
{
    using System.Collections.Generic;
    using System.Data.Entity.Core.Metadata.Edm;
    using System.Data.Entity.Migrations.Model;
    using System.Data.Entity.Migrations.Sql;
    using System.Data.SQLite;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Schemas ("dbo.") are dropped. Index names are prefixed with their table (SQLite index names are global).
    /// Strings get COLLATE NOCASE, as SQL CE compares case-insensitively. What SQLite cannot ALTER (AlterColumn,
    /// foreign and primary keys of existing tables) becomes a table rebuild, run by SqlCeCommand on the live schema.
    /// </summary>
    public class SqlCeMigrationSqlGenerator : MigrationSqlGenerator
    {
        private readonly List<MigrationStatement> statements = new List<MigrationStatement>();

        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            ProviderManifest = SqlCeProviderServices.Instance.GetProviderManifest(providerManifestToken);
            statements.Clear();
            var operations = migrationOperations.ToList();

            // Foreign keys of tables created in the same migration go into their CREATE TABLE.
            var inlineKeys = operations.OfType<AddForeignKeyOperation>()
                .Where(fk => operations.OfType<CreateTableOperation>().Any(t => Name(t.Name) == Name(fk.DependentTable)))
                .ToList();

            foreach (var operation in operations.Except(inlineKeys))
            {
                switch (operation)
                {
                    case CreateTableOperation o: Generate(o, inlineKeys.Where(fk => Name(fk.DependentTable) == Name(o.Name))); break;
                    case DropTableOperation o: Generate(o); break;
                    case AddColumnOperation o: Generate(o); break;
                    case DropColumnOperation o: Generate(o); break;
                    case AlterColumnOperation o: Generate(o); break;
                    case AddPrimaryKeyOperation o: Generate(o); break;
                    case DropPrimaryKeyOperation o: Generate(o); break;
                    case AddForeignKeyOperation o: Generate(o); break;
                    case DropForeignKeyOperation o: Generate(o); break;
                    case CreateIndexOperation o: Generate(o); break;
                    case DropIndexOperation o: Generate(o); break;
                    case SqlOperation o: Generate(o); break;
                    case HistoryOperation o: Generate(o); break;
                    default: throw new NotSupportedException("SqlCeMigrationSqlGenerator does not support " + operation.GetType().Name + ".");
                }
            }

            return statements.ToList();
        }

        private void Generate(CreateTableOperation operation, IEnumerable<AddForeignKeyOperation> foreignKeys)
        {
            var items = operation.Columns.Select(BuildColumn).ToList();
            if (operation.PrimaryKey != null)
            {
                items.Add(BuildPrimaryKey(operation.PrimaryKey));
            }

            items.AddRange(foreignKeys.Select(BuildForeignKey));
            Statement("CREATE TABLE " + QuoteTable(operation.Name) + " (\n    " + string.Join(",\n    ", items) + "\n)");
        }

        private void Generate(DropTableOperation operation)
        {
            Statement("DROP TABLE " + QuoteTable(operation.Name));
        }

        private void Generate(AddColumnOperation operation)
        {
            // ADD COLUMN takes only constant defaults: rows already there get an expression default by an UPDATE.
            var column = operation.Column;
            var fill = column.DefaultValueSql;
            column.DefaultValueSql = null;
            if (column.IsNullable == false && column.DefaultValue == null && string.IsNullOrWhiteSpace(column.DefaultValueSql) && !column.IsIdentity)
            {
                // SQLite (like SQL Server) needs a default to add a NOT NULL column to existing rows.
                column.DefaultValue = column.ClrDefaultValue;
            }

            Statement("ALTER TABLE " + QuoteTable(operation.Table) + " ADD COLUMN " + BuildColumn(column));
            if (!string.IsNullOrWhiteSpace(fill))
            {
                Statement("UPDATE " + QuoteTable(operation.Table) + " SET " + Quote(column.Name) + " = (" + Expression(fill) + ")");
            }
        }

        private void Generate(DropColumnOperation operation)
        {
            Statement("ALTER TABLE " + QuoteTable(operation.Table) + " DROP COLUMN " + Quote(operation.Name));
        }

        private void Generate(AlterColumnOperation operation)
        {
            Rebuild(operation.Table, operation.Column.Name, BuildColumn(operation.Column));
        }

        private void Generate(AddPrimaryKeyOperation operation)
        {
            Rebuild(operation.Table, SqlCeTableRebuild.PrimaryKey, BuildPrimaryKey(operation));
        }

        private void Generate(DropPrimaryKeyOperation operation)
        {
            Rebuild(operation.Table, SqlCeTableRebuild.PrimaryKey, null);
        }

        private void Generate(AddForeignKeyOperation operation)
        {
            Rebuild(operation.DependentTable, operation.Name, BuildForeignKey(operation));
        }

        private void Generate(DropForeignKeyOperation operation)
        {
            Rebuild(operation.DependentTable, operation.Name, null);
        }

        private void Generate(CreateIndexOperation operation)
        {
            Statement(
                "CREATE " + (operation.IsUnique ? "UNIQUE " : string.Empty) + "INDEX " + Quote(IndexName(operation.Table, operation.Name))
                + " ON " + QuoteTable(operation.Table) + " (" + QuoteList(operation.Columns) + ")");
        }

        private void Generate(DropIndexOperation operation)
        {
            Statement("DROP INDEX " + Quote(IndexName(operation.Table, operation.Name)));
        }

        private void Generate(SqlOperation operation)
        {
            Statement(operation.Sql, operation.SuppressTransaction);
        }

        /// <summary>The __MigrationHistory rows: SQLite's own DML, with the parameter values written in.</summary>
        private void Generate(HistoryOperation operation)
        {
            foreach (var commandTree in operation.CommandTrees)
            {
                using (var command = SqlCeProviderServices.Instance.CreateCommandDefinition(ProviderManifest, commandTree).CreateCommand())
                {
                    var sql = command.CommandText;
                    foreach (var parameter in command.Parameters.Cast<SQLiteParameter>().OrderByDescending(p => p.ParameterName.Length))
                    {
                        sql = sql.Replace(parameter.ParameterName, Literal(parameter.Value));
                    }

                    Statement(sql);
                }
            }
        }

        private void Rebuild(string table, string key, string item)
        {
            // Outside the migration's transaction, so that foreign keys can be switched off while the table is copied.
            Statement(SqlCeTableRebuild.Write(Name(table), key, item), suppressTransaction: true);
        }

        private void Statement(string sql, bool suppressTransaction = false)
        {
            statements.Add(new MigrationStatement { Sql = sql, SuppressTransaction = suppressTransaction });
        }

        private string BuildColumn(ColumnModel column)
        {
            var sql = Quote(column.Name) + " " + BuildColumnType(column);
            if (column.IsNullable == false)
            {
                sql += " NOT NULL";
            }

            if (column.DefaultValue != null)
            {
                sql += " DEFAULT " + Literal(column.DefaultValue);
            }
            else if (!string.IsNullOrWhiteSpace(column.DefaultValueSql))
            {
                sql += " DEFAULT (" + Expression(column.DefaultValueSql) + ")";
            }

            return sql;
        }

        /// <summary>SQL CE type names (System.Data.SQLite reads values by them); an identity key must be INTEGER to auto-number.</summary>
        private static string BuildColumnType(ColumnModel column)
        {
            if (column.IsIdentity && (column.Type == PrimitiveTypeKind.Int32 || column.Type == PrimitiveTypeKind.Int64 || column.Type == PrimitiveTypeKind.Int16))
            {
                return "INTEGER";
            }

            var nocase = column.Type == PrimitiveTypeKind.String ? " COLLATE NOCASE" : string.Empty;
            if (!string.IsNullOrWhiteSpace(column.StoreType))
            {
                return column.StoreType + nocase;
            }

            switch (column.Type)
            {
                case PrimitiveTypeKind.String:
                    return column.MaxLength == null || column.MaxLength > 4000
                        ? (column.IsUnicode == false ? "text" : "ntext") + nocase
                        : (column.IsUnicode == false ? "varchar" : "nvarchar") + "(" + column.MaxLength + ")" + nocase;
                case PrimitiveTypeKind.Binary:
                    return column.MaxLength == null || column.MaxLength > 8000 ? "image" : "varbinary(" + column.MaxLength + ")";
                case PrimitiveTypeKind.Boolean:
                    return "bit";
                case PrimitiveTypeKind.Byte:
                    return "tinyint";
                case PrimitiveTypeKind.Int16:
                    return "smallint";
                case PrimitiveTypeKind.Int32:
                    return "int";
                case PrimitiveTypeKind.Int64:
                    return "bigint";
                case PrimitiveTypeKind.Single:
                    return "real";
                case PrimitiveTypeKind.Double:
                    return "float";
                case PrimitiveTypeKind.Decimal:
                    return "numeric(" + (column.Precision ?? 18) + ", " + (column.Scale ?? 2) + ")";
                case PrimitiveTypeKind.Guid:
                    return "uniqueidentifier";
                case PrimitiveTypeKind.DateTime:
                    return "datetime";
                default:
                    throw new NotSupportedException("SqlCeMigrationSqlGenerator does not support columns of type " + column.Type + ".");
            }
        }

        private static string BuildPrimaryKey(PrimaryKeyOperation operation)
        {
            return "CONSTRAINT " + Quote(operation.Name) + " PRIMARY KEY (" + QuoteList(operation.Columns) + ")";
        }

        private static string BuildForeignKey(AddForeignKeyOperation operation)
        {
            return "CONSTRAINT " + Quote(operation.Name) + " FOREIGN KEY (" + QuoteList(operation.DependentColumns) + ") REFERENCES "
                + QuoteTable(operation.PrincipalTable) + " (" + QuoteList(operation.PrincipalColumns) + ")"
                + (operation.CascadeDelete ? " ON DELETE CASCADE" : string.Empty);
        }

        /// <summary>Values the way System.Data.SQLite writes them with the options SqlCeConnection sets (Guids as text, ISO-8601 dates).</summary>
        private static string Literal(object value)
        {
            if (value == null || value is DBNull)
            {
                return "NULL";
            }

            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }

            if (value is byte[])
            {
                return "X'" + string.Concat(((byte[])value).Select(b => b.ToString("X2"))) + "'";
            }

            if (value is DateTime)
            {
                value = ((DateTime)value).ToString(SqlCeConnection.DateTimeFormat, CultureInfo.InvariantCulture);
            }

            if (value is string || value is Guid || value is DateTimeOffset || value is TimeSpan)
            {
                return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>SQL CE's date functions in a default, as SQLite text in the format SqlCeConnection reads.</summary>
        private static string Expression(string defaultValueSql)
        {
            var local = Regex.Replace(defaultValueSql, @"\bGETDATE\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')", RegexOptions.IgnoreCase);
            return Regex.Replace(local, @"\bGETUTCDATE\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f', 'now')", RegexOptions.IgnoreCase);
        }

        private static string IndexName(string table, string index)
        {
            return Name(table) + "_" + index;
        }

        /// <summary>"dbo.Snapshots" → "Snapshots": SQLite has no schemas.</summary>
        private static string Name(string name)
        {
            var dot = name.IndexOf('.');
            return dot < 0 ? name : name.Substring(dot + 1);
        }

        private static string QuoteTable(string table)
        {
            return Quote(Name(table));
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static string QuoteList(IEnumerable<string> names)
        {
            return string.Join(", ", names.Select(Quote));
        }
    }
}
