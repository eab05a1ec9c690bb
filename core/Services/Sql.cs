using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Garmerio.Core.Data;
using Microsoft.Data.Sqlite;

namespace Garmerio.Core.Services
{
	/// <summary>Runs Core's own SQL (SQLite, values as parameters: name, value, name, value, …).</summary>
	internal static class Sql
	{
		public static string Table(Type type)
		{
			return "[" + Database.Table(type) + "]";
		}

		public static async Task<List<T>> Query<T>(string sql, Func<IDataRecord, T> read, params object[] parameters)
		{
			List<T> rows = new List<T>();
			using (SqliteConnection connection = Database.Open())
			using (SqliteCommand command = Command(connection, sql, parameters))
			using (SqliteDataReader reader = await command.ExecuteReaderAsync())
			{
				while (await reader.ReadAsync())
				{
					rows.Add(read(reader));
				}
			}
			return rows;
		}

		public static async Task<int> Execute(string sql, params object[] parameters)
		{
			using (SqliteConnection connection = Database.Open())
			using (SqliteCommand command = Command(connection, sql, parameters))
			{
				return await command.ExecuteNonQueryAsync();
			}
		}

		public static SqliteCommand Command(SqliteConnection connection, string sql, params object[] parameters)
		{
			SqliteCommand command = connection.CreateCommand();
			command.CommandText = sql;
			for (int i = 0; i + 1 < parameters.Length; i += 2)
			{
				command.Parameter((string)parameters[i], parameters[i + 1]);
			}
			return command;
		}

		public static T Value<T>(IDataRecord record, int i)
		{
			return (T)Database.FromDb(record.GetValue(i), typeof(T));
		}
	}
}
