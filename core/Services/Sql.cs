/*
 * Gives Core's hand-written SQL one path to SQLite. Query maps every row through a caller's
 * delegate, Execute runs a statement, and Value converts one column through Database.FromDb for
 * those delegates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Garmerio.Core.Data;
using Microsoft.Data.Sqlite;

namespace Garmerio.Core.Services
{
    /// <summary>Runs Core's own SQL (SQLite, values as (name, value) parameters), each call on a connection of its own.</summary>
    internal static class Sql
    {
        public static string Table(Type type)
        {
            // Brackets quote the name as an SQLite identifier, so a table named Order is written
            // [Order].
            return "[" + Database.Table(type) + "]";
        }

        /// <summary>
        /// All rows are read into the list before the connection is disposed, so callers never hold
        /// an open reader.
        /// </summary>
        public static async Task<List<T>> Query<T>(string sql, Func<IDataRecord, T> read, params (string Name, object Value)[] parameters)
        {
            List<T> rows = new List<T>();
            using (SqliteConnection connection = Database.Open())
            using (SqliteCommand command = connection.Command(sql, parameters))
            using (SqliteDataReader reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    rows.Add(read(reader));
                }
            }
            return rows;
        }

        public static async Task<int> Execute(string sql, params (string Name, object Value)[] parameters)
        {
            using (SqliteConnection connection = Database.Open())
            using (SqliteCommand command = connection.Command(sql, parameters))
            {
                // The count of rows the statement changed.
                return await command.ExecuteNonQueryAsync();
            }
        }

        public static T Value<T>(IDataRecord record, int i)
        {
            // UserService.Find reads its comparison columns this way, e.g. Value<bool>(r, 4) for
            // the username match.
            return (T)Database.FromDb(record.GetValue(i), typeof(T));
        }
    }
}
