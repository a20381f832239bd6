using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Maps the CommServe database's rows to messages and back. A column is named after the member
    /// it holds, nested members joined by '_' (source_clientId is source.clientId).
    /// </summary>
    public static class DbRows
    {
        /// <summary>Creates the tables (Schema.sql) that the database lacks.</summary>
        public static void ApplySchema(string connectionString)
        {
            using Stream stream = typeof(DbRows).Assembly.GetManifestResourceStream("Schema.sql");
            using var connection = Open(connectionString);
            // The whole script goes in as one command text, and Microsoft.Data.Sqlite runs each of
            // its statements in turn.
            Execute(connection, new StreamReader(stream).ReadToEnd());
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it.
        /// </summary>
        public static SqliteConnection Open(string connectionString)
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Returns ExecuteNonQuery's count of rows changed, which Update passes on to its caller.
        /// </summary>
        public static int Execute(SqliteConnection connection, string sql, params (string, object)[] parameters)
        {
            using SqliteCommand command = Command(connection, sql, parameters);
            return command.ExecuteNonQuery();
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, (string, object)[] parameters)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            foreach ((string name, object value) in parameters)
            {
                command.Parameters.AddWithValue(name, ToColumn(value));
            }
            return command;
        }

        /// <summary>
        /// Enums are stored by name and DateTime as round-trip "o" text, which are the forms
        /// SetPath parses back. Null becomes DBNull so the parameter binds SQL NULL.
        /// </summary>
        private static object ToColumn(object value) => value switch
        {
            null => DBNull.Value,
            Enum e => e.ToString(),
            DateTime time => time.ToString("o"),
            _ => value
        };

        /// <summary>
        /// Decides which fields Columns writes as one column. Any other non-list field is recursed
        /// into.
        /// </summary>
        private static bool IsScalar(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal);

        /// <summary>Reads each row of the query into a new T.</summary>
        public static List<T> Read<T>(SqliteConnection connection, string sql, params (string, object)[] parameters) where T : new()
        {
            using SqliteCommand command = Command(connection, sql, parameters);
            using SqliteDataReader reader = command.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read())
            {
                // The row is held as object so that, if T is a struct, SetPath changes the same
                // boxed copy that is cast into the list.
                object row = new T();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // NULL columns are skipped, so the field keeps its default. "source_clientId"
                    // splits into ["source", "clientId"]. A field whose own name contains '_'
                    // cannot be reached this way.
                    if (!reader.IsDBNull(i)) SetPath(row, reader.GetName(i).Split('_'), 0, reader.GetValue(i));
                }
                rows.Add((T)row);
            }
            return rows;
        }

        private static void SetPath(object target, string[] path, int index, object value)
        {
            FieldInfo field = target.GetType().GetField(path[index]);
            // A column with no public field of that exact name, such as an alias, is ignored.
            if (field == null) return;
            if (index == path.Length - 1)
            {
                Type type = field.FieldType;
                // SQLite returns INTEGER as long, so ChangeType narrows it to an int field. Enum
                // names parse case-insensitively.
                field.SetValue(target, type.IsEnum ? Enum.Parse(type, value.ToString(), true)
                    : type == typeof(DateTime) ? DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                return;
            }
            // An existing child is reused, so columns sharing a prefix fill the same nested
            // object. It is stored on the target before descending.
            object child = field.GetValue(target) ?? Activator.CreateInstance(field.FieldType);
            field.SetValue(target, child);
            SetPath(child, path, index + 1, value);
        }

        /// <summary>The message's members as columns (lists left out); with setOnly, only members that are set (not null, 0 or false).</summary>
        public static Dictionary<string, object> Columns(object message, bool setOnly = false, string prefix = "")
        {
            var columns = new Dictionary<string, object>();
            foreach (FieldInfo field in message.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object value = field.GetValue(message);
                // Null members give no column at all, even without setOnly.
                if (value == null) continue;
                if (IsScalar(field.FieldType))
                {
                    // With setOnly, the value is compared to the type's default: 0, false, enum
                    // value 0 or default DateTime. A non-null string never equals null, so an
                    // empty string still counts as set.
                    if (!setOnly || !value.Equals(field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null)) columns[prefix + field.Name] = value;
                }
                else if (!(value is System.Collections.IList))
                {
                    // A nested member's names get its prefix, so source.clientId becomes
                    // "source_clientId". IList members give no columns.
                    foreach (var nested in Columns(value, setOnly, prefix + field.Name + "_")) columns[nested.Key] = nested.Value;
                }
            }
            return columns;
        }

        private static HashSet<string> TableColumns(SqliteConnection connection, string table)
        {
            return Read<ColumnInfo>(connection, "SELECT name FROM pragma_table_info(@table)", ("@table", table)).Select(c => c.name).ToHashSet();
        }

        private class ColumnInfo { public string name; }

        /// <summary>Inserts the message as a row of the table (the members that the table has columns for).</summary>
        public static void Insert(SqliteConnection connection, string table, object message)
        {
            HashSet<string> known = TableColumns(connection, table);
            // Members without a matching table column are dropped, and each remaining column is
            // bound as a parameter named "@" plus its name.
            var columns = Columns(message).Where(c => known.Contains(c.Key)).ToList();
            Execute(connection, $"INSERT INTO {table} ({string.Join(", ", columns.Select(c => c.Key))}) VALUES ({string.Join(", ", columns.Select(c => "@" + c.Key))})",
                columns.Select(c => ("@" + c.Key, c.Value)).ToArray());
        }

        /// <summary>Sets the columns of the message's set members on the row whose key column has the key; gives the rows changed.</summary>
        public static int Update(SqliteConnection connection, string table, object message, string keyColumn, object key)
        {
            HashSet<string> known = TableColumns(connection, table);
            // Only set members are written, so unset ones do not overwrite stored values with
            // defaults. The key column is left out so it is never rewritten.
            var columns = Columns(message, true).Where(c => known.Contains(c.Key) && c.Key != keyColumn).ToList();
            if (columns.Count == 0)
            {
                // With nothing to set, the result is the number of rows having the key. An
                // existing row thus still reports 1 and a missing one 0.
                return Read<ColumnInfo>(connection, $"SELECT {keyColumn} AS name FROM {table} WHERE {keyColumn} = @key", ("@key", key)).Count;
            }
            // The key parameter is appended after the SET parameters.
            return Execute(connection, $"UPDATE {table} SET {string.Join(", ", columns.Select(c => c.Key + " = @" + c.Key))} WHERE {keyColumn} = @key",
                columns.Select(c => ("@" + c.Key, c.Value)).Append(("@key", key)).ToArray());
        }
    }
}
