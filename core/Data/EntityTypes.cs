using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Garmerio.Core.Data
{
    /// <summary>
    /// The EntityType table: the concrete class of each entity (Status.EntityTypeId) by id and back, cached per database.
    /// </summary>
    public static class EntityTypes
    {
        /// <summary>
        /// Keys include the connection string, so two databases in one process never share ids.
        /// </summary>
        private static readonly ConcurrentDictionary<(string, string), int> ids = new ConcurrentDictionary<(string, string), int>();
        private static readonly ConcurrentDictionary<(string, int), string> names = new ConcurrentDictionary<(string, int), string>();

        /// <summary>The EntityTypeId of a persisted type; the row is added when missing.</summary>
        public static int Id(SqliteConnection connection, Type type)
        {
            string name = Database.Table(type);
            if (ids.TryGetValue((Database.ConnectionString, name), out int id))
            {
                return id;
            }

            using SqliteCommand command = connection.CreateCommand();
            // Insert-if-missing and lookup run as one command. ORDER BY with LIMIT 1 picks the
            // lowest id should duplicate class rows exist.
            command.CommandText = "INSERT INTO [EntityType] ([EntityClass]) SELECT @c WHERE NOT EXISTS (SELECT 1 FROM [EntityType] WHERE [EntityClass] = @c); "
                + "SELECT [EntityTypeId] FROM [EntityType] WHERE [EntityClass] = @c ORDER BY [EntityTypeId] LIMIT 1;";
            command.Parameter("@c", name);
            id = Convert.ToInt32(command.ExecuteScalar());
            // Both directions are cached, so Type needs no query for an id that Id just returned.
            ids[(Database.ConnectionString, name)] = id;
            names[(Database.ConnectionString, id)] = name;
            return id;
        }

        /// <summary>The persisted class of an EntityTypeId, or null.</summary>
        public static Type Type(SqliteConnection connection, int id)
        {
            if (!names.TryGetValue((Database.ConnectionString, id), out string name))
            {
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = "SELECT [EntityClass] FROM [EntityType] WHERE [EntityTypeId] = @id;";
                command.Parameter("@id", id);
                // An unknown id is not cached, so a row added later is still found.
                name = command.ExecuteScalar() as string;
                if (name == null)
                {
                    return null;
                }

                names[(Database.ConnectionString, id)] = name;
                ids[(Database.ConnectionString, name)] = id;
            }
            // A stored class name that matches no current data type yields null even when cached.
            return Database.DataTypes.FirstOrDefault(t => Database.Table(t) == name);
        }

        /// <summary>The EntityTypeIds of a type and its persisted subtypes.</summary>
        public static int[] Ids(SqliteConnection connection, Type type)
        {
            // This can insert EntityType rows for persisted subtypes not seen before.
            return Database.Persisted(type).Select(t => Id(connection, t)).ToArray();
        }
    }
}
