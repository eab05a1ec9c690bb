/*
 * Brings the SQLite schema in line with the model types inside one transaction. It first creates
 * or widens the system and report tables, then does the same for every data type, giving each data
 * type its Id/Version and Version indexes and one EntityType row, and finally adds the fixed
 * indexes on Status, Relationship and ActivityLog. Sync creates a missing table with all mapped
 * columns, or adds only the columns an existing table lacks; it never drops or retypes a column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Garmerio.Core.Models;
using Microsoft.Data.Sqlite;

namespace Garmerio.Core.Data
{
    /// <summary>
    /// Creates the missing tables and columns for every data type, system table and report type.
    /// </summary>
    public class DataSynchronizer
    {
        public void Run()
        {
            using SqliteConnection connection = Database.Open();
            // SQLite cannot change the journal mode inside a transaction, so this runs before
            // BeginTransaction.
            connection.Execute("PRAGMA journal_mode = WAL;");
            using SqliteTransaction transaction = connection.BeginTransaction();
            // System tables go first so that EntityType exists before the data-type loop inserts
            // into it.
            foreach (Type type in Database.SystemTypes.Concat(Assemblies.GetReportTypes(Assemblies.GetAssemblies())))
            {
                Sync(connection, type);
            }

            foreach (Type type in Database.DataTypes)
            {
                Sync(connection, type);
                // IF NOT EXISTS makes rerunning the synchronizer harmless.
                connection.Execute("CREATE INDEX IF NOT EXISTS [IX_" + type.Name + "_Id] ON [" + type.Name + "] ([Id], [Version]);");
                connection.Execute("CREATE INDEX IF NOT EXISTS [IX_" + type.Name + "_Version] ON [" + type.Name + "] ([Version]);");
                // The WHERE NOT EXISTS keeps a single row per class name across reruns; SQLite
                // numbers it through the INTEGER PRIMARY KEY.
                connection.Execute("INSERT INTO [EntityType] ([EntityClass]) SELECT @c "
                    + "WHERE NOT EXISTS (SELECT 1 FROM [EntityType] WHERE [EntityClass] = @c);",
                    ("@c", type.Name));
            }
            // These tables belong to the system types synced above.
            connection.Execute("CREATE INDEX IF NOT EXISTS [IX_Status_EntityId] ON [Status] ([EntityId]);");
            connection.Execute("CREATE INDEX IF NOT EXISTS [IX_Relationship_Parent] ON [Relationship] ([ParentId], [ParentVersion]);");
            connection.Execute("CREATE INDEX IF NOT EXISTS [IX_Relationship_Version] ON [Relationship] ([ParentVersion]);");
            connection.Execute("CREATE INDEX IF NOT EXISTS [IX_Relationship_Child] ON [Relationship] ([ChildId]);");
            connection.Execute("CREATE INDEX IF NOT EXISTS [IX_ActivityLog_Date] ON [ActivityLog] ([ActivityDate]);");
            transaction.Commit();
        }

        /// <summary>Creates the table of a type, or adds the columns it lacks.</summary>
        private static void Sync(SqliteConnection connection, Type type)
        {
            string table = Database.Table(type);
            PropertyInfo[] columns = Database.Columns(type);
            if (!TableExists(connection, table))
            {
                // On EntityType, EntityTypeId becomes INTEGER PRIMARY KEY, an alias of the rowid
                // that SQLite fills; every other column takes only its SqlType, with no
                // constraints.
                IEnumerable<string> definitions = columns.Select(p => type == typeof(Models.System.EntityType) && p.Name == "EntityTypeId"
                    ? "[EntityTypeId] INTEGER PRIMARY KEY" : "[" + p.Name + "] " + Database.SqlType(p.PropertyType));
                connection.Execute("CREATE TABLE [" + table + "] (" + string.Join(", ", definitions) + ");");
                return;
            }
            // SQLite column names are case-insensitive, so a column stored as "id" counts as
            // present for property Id.
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteCommand command = connection.Command("SELECT [name] FROM pragma_table_info(@t);", ("@t", table)))
            {
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    existing.Add(reader.GetString(0));
                }
            }
            foreach (PropertyInfo column in columns.Where(p => !existing.Contains(p.Name)))
            {
                // Rows that already exist get NULL in the added column.
                connection.Execute("ALTER TABLE [" + table + "] ADD COLUMN [" + column.Name + "] " + Database.SqlType(column.PropertyType) + ";");
            }
        }

        private static bool TableExists(SqliteConnection connection, string table)
        {
            using SqliteCommand command = connection.Command("SELECT COUNT(*) FROM sqlite_master "
                + "WHERE [type] = 'table' AND [name] = @t COLLATE NOCASE;",
                ("@t", table));
            // COLLATE NOCASE also finds a table stored under different casing, which then goes to
            // the column path rather than CREATE TABLE.
            return Convert.ToInt64(command.ExecuteScalar()) > 0;
        }
    }
}
