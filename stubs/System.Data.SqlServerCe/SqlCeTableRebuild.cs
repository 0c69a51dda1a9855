// Replacement (stand-in) for the ALTER TABLE forms SQL Server Compact has and SQLite lacks: rebuilds a table from its stored CREATE TABLE text.
namespace System.Data.SqlServerCe
{
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// SqlCeMigrationSqlGenerator writes "-- SqlCe table rebuild", the table, a key (a column, a constraint name or
    /// PRIMARY KEY) and the item that replaces it (none to drop it), one per line. SqlCeCommand runs it here: the
    /// items of the CREATE TABLE are edited and the table is copied into the new form (SQLite's "other ALTER TABLE"
    /// procedure), its indexes recreated. Outside a transaction, foreign keys are off while it runs.
    /// </summary>
    internal static class SqlCeTableRebuild
    {
        internal const string PrimaryKey = "PRIMARY KEY";

        private const string Header = "-- SqlCe table rebuild";

        private static readonly string[] ConstraintWords = { "CONSTRAINT", "PRIMARY", "FOREIGN", "UNIQUE", "CHECK" };

        internal static string Write(string table, string key, string item)
        {
            return Header + "\n" + table + "\n" + key + "\n" + item;
        }

        internal static bool IsRebuild(string sql)
        {
            return sql != null && sql.StartsWith(Header, StringComparison.Ordinal);
        }

        internal static int Execute(SQLiteConnection connection, string sql)
        {
            var lines = sql.Split(new[] { '\n' }, 4);
            string table = lines[1], key = lines[2], item = lines[3].Length == 0 ? null : lines[3];

            var ownTransaction = connection.AutoCommit;
            var foreignKeys = ownTransaction && Convert.ToInt64(Scalar(connection, "PRAGMA foreign_keys")) == 1;
            if (foreignKeys)
            {
                Run(connection, "PRAGMA foreign_keys = OFF");
            }

            var transaction = ownTransaction ? connection.BeginTransaction() : null;
            try
            {
                Run(connection, "PRAGMA defer_foreign_keys = ON");
                var create = Scalar(connection, "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = @t", table) as string;
                if (create == null)
                {
                    throw new InvalidOperationException("No table " + table + " to rebuild.");
                }

                var indexes = Strings(connection, "SELECT sql FROM sqlite_master WHERE type = 'index' AND tbl_name = @t AND sql IS NOT NULL", table);
                var oldColumns = new HashSet<string>(Strings(connection, "SELECT name FROM pragma_table_info(@t)", table), StringComparer.OrdinalIgnoreCase);

                int open = create.IndexOf('('), close = create.LastIndexOf(')');
                var items = Split(create.Substring(open + 1, close - open - 1));
                var index = items.FindIndex(i => Matches(i, key));
                if (item != null && index >= 0)
                {
                    items[index] = item;
                }
                else if (item != null)
                {
                    items.Add(item);
                }
                else if (index >= 0)
                {
                    items.RemoveAt(index);
                }
                else
                {
                    throw new InvalidOperationException("Table " + table + " has no " + key + ".");
                }

                var columns = string.Join(", ", items.Where(i => !IsConstraint(i)).Select(Key).Where(oldColumns.Contains).Select(Quote));
                var temporary = Quote(table + "__rebuild");
                Run(connection, "CREATE TABLE " + temporary + " (\n    " + string.Join(",\n    ", items) + "\n)" + create.Substring(close + 1));
                Run(connection, "INSERT INTO " + temporary + " (" + columns + ") SELECT " + columns + " FROM " + Quote(table));
                Run(connection, "DROP TABLE " + Quote(table));
                Run(connection, "ALTER TABLE " + temporary + " RENAME TO " + Quote(table));
                foreach (var indexSql in indexes)
                {
                    Run(connection, indexSql);
                }

                if (Strings(connection, "SELECT \"table\" FROM pragma_foreign_key_check").Any())
                {
                    throw new InvalidOperationException("Rebuilding " + table + " leaves rows that break a foreign key.");
                }

                transaction?.Commit();
            }
            catch
            {
                transaction?.Rollback();
                throw;
            }
            finally
            {
                transaction?.Dispose();
                if (foreignKeys)
                {
                    Run(connection, "PRAGMA foreign_keys = ON");
                }
            }

            return 0;
        }

        private static bool Matches(string item, string key)
        {
            return key == PrimaryKey
                ? IsConstraint(item) && item.IndexOf(PrimaryKey, StringComparison.OrdinalIgnoreCase) >= 0
                : string.Equals(Key(item), key, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsConstraint(string item)
        {
            return ConstraintWords.Contains(FirstWord(item, out _), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>A column's name, or a named constraint's name.</summary>
        private static string Key(string item)
        {
            var first = FirstWord(item, out var rest);
            return string.Equals(first, "CONSTRAINT", StringComparison.OrdinalIgnoreCase) ? FirstWord(rest, out _) : first;
        }

        /// <summary>The first identifier or keyword, unquoted.</summary>
        private static string FirstWord(string text, out string rest)
        {
            text = text.TrimStart();
            var closing = text.Length == 0 ? '\0' : text[0] == '"' ? '"' : text[0] == '`' ? '`' : text[0] == '[' ? ']' : '\0';
            int end;
            string word;
            if (closing != '\0')
            {
                end = text.IndexOf(closing, 1);
                while (end >= 0 && closing != ']' && end + 1 < text.Length && text[end + 1] == closing)
                {
                    end = text.IndexOf(closing, end + 2);
                }

                word = text.Substring(1, end - 1).Replace(new string(closing, 2), closing.ToString());
                end++;
            }
            else
            {
                end = 0;
                while (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] != '(')
                {
                    end++;
                }

                word = text.Substring(0, end);
            }

            rest = text.Substring(end);
            return word;
        }

        /// <summary>Splits a CREATE TABLE body at the commas outside parentheses, quotes and brackets.</summary>
        private static List<string> Split(string body)
        {
            var items = new List<string>();
            var current = new StringBuilder();
            int depth = 0;
            char quote = '\0';
            foreach (var c in body)
            {
                if (quote != '\0')
                {
                    quote = c == quote ? '\0' : quote;
                }
                else if (c == '\'' || c == '"' || c == '`')
                {
                    quote = c;
                }
                else if (c == '[')
                {
                    quote = ']';
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                }
                else if (c == ',' && depth == 0)
                {
                    items.Add(current.ToString().Trim());
                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            items.Add(current.ToString().Trim());
            return items;
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static void Run(SQLiteConnection connection, string sql)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private static object Scalar(SQLiteConnection connection, string sql, string table = null)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                if (table != null)
                {
                    command.Parameters.AddWithValue("@t", table);
                }

                return command.ExecuteScalar();
            }
        }

        private static List<string> Strings(SQLiteConnection connection, string sql, string table = null)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                if (table != null)
                {
                    command.Parameters.AddWithValue("@t", table);
                }

                using (var reader = command.ExecuteReader())
                {
                    var result = new List<string>();
                    while (reader.Read())
                    {
                        result.Add(reader.GetString(0));
                    }

                    return result;
                }
            }
        }
    }
}
