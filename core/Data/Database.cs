using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Garmerio.Core.Models;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using SqlServer;

namespace Garmerio.Core.Data
{
    /// <summary>
    /// The SQLite store (through the SQL Server stand-in) and the mapping of types to tables and values to columns:
    /// Guids as lower-case text, dates as UTC text, bools as 0/1, enums as int, arrays and other objects as JSON text.
    /// </summary>
    public static class Database
    {
        public const string DateFormat = SqlServerConnection.DateFormat;

        public static string ConnectionString { get; set; } = "Data Source=garmerio.db";

        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> columns = new ConcurrentDictionary<Type, PropertyInfo[]>();
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> relationships = new ConcurrentDictionary<Type, PropertyInfo[]>();

        public static SqliteConnection Open()
        {
            SqliteConnection connection = SqlServerConnection.Open(ConnectionString);
            connection.Execute("PRAGMA busy_timeout = 30000;");
            return connection;
        }

        /// <summary>A command on the connection, the values given as parameters (as they are stored).</summary>
        public static SqliteCommand Command(this SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            foreach ((string name, object value) in parameters)
            {
                command.Parameter(name, value);
            }

            return command;
        }

        /// <summary>Runs a statement on the connection (see Command) and returns the number of rows it changed.</summary>
        public static int Execute(this SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            using SqliteCommand command = connection.Command(sql, parameters);
            return command.ExecuteNonQuery();
        }

        /// <summary>The Status column that gives the version a read sees: PublishedVersion for published reads, else LatestVersion.</summary>
        public static string VersionColumn(bool published)
        {
            return published ? "PublishedVersion" : "LatestVersion";
        }

        /// <summary>The table of a type: its short class name.</summary>
        public static string Table(Type type)
        {
            return type.Name;
        }

        /// <summary>Relationship containers: EntityList, EntityItem, PropertyList, PropertyItem, PointerList, PointerItem.</summary>
        public static bool IsContainer(Type type)
        {
            if (!type.IsGenericType)
            {
                return false;
            }

            Type definition = type.GetGenericTypeDefinition();
            return definition == typeof(EntityList<>) || definition == typeof(EntityItem<>) || definition == typeof(PropertyList<>)
                || definition == typeof(PropertyItem<>) || definition == typeof(PointerList<>) || definition == typeof(PointerItem<>);
        }

        /// <summary>The relationship properties of a type.</summary>
        public static PropertyInfo[] Relationships(Type type)
        {
            return relationships.GetOrAdd(type, t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && IsContainer(p.PropertyType)).ToArray());
        }

        /// <summary>
        /// The stored properties of a type: for entities Id, Version, LastUpdated, DateCreated, SortOrder first, then the
        /// other settable properties, inherited ones included, except relationship containers, entities and AdditionalFields.
        /// </summary>
        public static PropertyInfo[] Columns(Type type)
        {
            return columns.GetOrAdd(type, t =>
            {
                string[] first = { "Id", "Version", "LastUpdated", "DateCreated", "SortOrder" };
                return t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && IsStored(p.PropertyType))
                    .GroupBy(p => p.Name).Select(g => g.First())
                    .OrderBy(p => Array.IndexOf(first, p.Name) is int i && i >= 0 ? i : first.Length)
                    .ToArray();
            });
        }

        /// <summary>The stored column of a type for a field name, case-insensitive; null when it has none.</summary>
        public static PropertyInfo Column(Type type, string field)
        {
            return Columns(type).FirstOrDefault(p => string.Equals(p.Name, field, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsStored(Type type)
        {
            if (IsContainer(type) || typeof(DataEntity).IsAssignableFrom(type) || type == typeof(FieldValues) || type == typeof(Type)
                || type.IsInterface && !typeof(IEnumerable).IsAssignableFrom(type))
            {
                return false;
            }

            Type element = type.IsArray
                ? type.GetElementType()
                : type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type) ? type.GetGenericArguments()[0] : null;
            return element == null || !typeof(DataEntity).IsAssignableFrom(element);
        }

        /// <summary>The SQLite column type of a property type.</summary>
        public static string SqlType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(bool) || type.IsEnum || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
            {
                return "INTEGER";
            }

            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                return "REAL";
            }

            if (type == typeof(byte[]))
            {
                return "BLOB";
            }

            return "TEXT";
        }

        /// <summary>A value as it is stored.</summary>
        public static object ToDb(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case Guid g: return g.ToString().ToLower();
                case DateTime d: return (d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d).ToString(DateFormat, CultureInfo.InvariantCulture);
                case bool b: return b ? 1 : 0;
                case System.Enum e: return Convert.ToInt32(e);
                case string s: return s;
                case byte[] bytes: return bytes;
                case int or long or short or byte or double or float or decimal: return value;
                default: return JsonConvert.SerializeObject(value);
            }
        }

        /// <summary>A stored value (or a computed column) converted to a property's type.</summary>
        public static object FromDb(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }

            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value) && target != typeof(object))
            {
                return value;
            }

            if (target == typeof(Guid))
            {
                return Guid.Parse(value.ToString());
            }

            if (target == typeof(DateTime))
            {
                return DateTime.SpecifyKind(DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture), DateTimeKind.Utc);
            }

            if (target == typeof(bool))
            {
                return value is string text ? text == "1" || text.ToLower() == "true" : Convert.ToInt64(value) != 0;
            }

            if (target.IsEnum)
            {
                return System.Enum.ToObject(target, Convert.ToInt32(value));
            }

            if (target == typeof(string))
            {
                return value.ToString();
            }

            if (target.IsPrimitive || target == typeof(decimal))
            {
                // A real read into an integer is truncated, as SQL Server's integer AVG is.
                if (value is double real && target != typeof(float) && target != typeof(decimal))
                {
                    value = Math.Truncate(real);
                }

                return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            }
            if (target == typeof(object))
            {
                return value;
            }

            return JsonConvert.DeserializeObject(value.ToString(), target);
        }

        /// <summary>Adds a parameter with a value as it is stored.</summary>
        public static SqliteParameter Parameter(this SqliteCommand command, string name, object value)
        {
            return command.Parameters.AddWithValue(name, ToDb(value));
        }

        private static readonly object typesLock = new object();
        private static Type[] dataTypes;
        private static Dictionary<string, Type> typesByName;

        /// <summary>The system tables: Status, Relationship, EntityType, ActivityLog, ReportTime, AccessToken.</summary>
        public static readonly Type[] SystemTypes =
        {
            typeof(Models.System.Status), typeof(Models.System.Relationship), typeof(Models.System.EntityType),
            typeof(Models.System.ActivityLog), typeof(ReportTime), typeof(AccessToken)
        };

        /// <summary>The persisted (concrete) data types, each with its own table.</summary>
        public static Type[] DataTypes
        {
            get
            {
                Load();
                return dataTypes;
            }
        }

        /// <summary>
        /// A type by its short name (case-insensitive): data types and their bases, system tables, report types.
        /// "User" is the API's persisted User, never Core's base class.
        /// </summary>
        public static Type TypeByName(string shortName)
        {
            Load();
            return shortName != null && typesByName.TryGetValue(shortName.ToLower(), out Type type) ? type : null;
        }

        private static void Load()
        {
            if (typesByName != null)
            {
                return;
            }

            lock (typesLock)
            {
                if (typesByName != null)
                {
                    return;
                }

                Assembly[] assemblies = Assemblies.GetAssemblies();
                Type[] types = Assemblies.GetDataTypes(assemblies).GroupBy(t => t.Name).Select(g => g.First()).ToArray();
                Dictionary<string, Type> byName = new Dictionary<string, Type>();
                foreach (Type type in types.Concat(SystemTypes).Concat(Assemblies.GetReportTypes(assemblies)))
                {
                    byName.TryAdd(type.Name.ToLower(), type);
                }

                foreach (Type type in types)
                {
                    for (Type b = type.BaseType; b != null && b != typeof(object); b = b.BaseType)
                    {
                        byName.TryAdd(b.Name.ToLower(), b);
                    }
                }
                dataTypes = types;
                typesByName = byName;
            }
        }

        /// <summary>The persisted types whose rows a read of the given type covers: the type itself and its persisted subtypes.</summary>
        public static Type[] Persisted(Type type)
        {
            if (!typeof(DataEntity).IsAssignableFrom(type))
            {
                return new[] { type };
            }

            return DataTypes.Where(t => type.IsAssignableFrom(t)).ToArray();
        }

        /// <summary>
        /// The SQL that reads the rows of a type and all its persisted subtypes: [T] when T alone is persisted, otherwise a
        /// UNION ALL of the subtype tables over T's columns. System and report types read their own table.
        /// </summary>
        public static string Source(Type type)
        {
            Type[] tables = Persisted(type);
            if (tables.Length == 1 && tables[0] == type)
            {
                return "[" + Table(type) + "]";
            }

            string columnList = string.Join(", ", Columns(type).Select(p => "[" + p.Name + "]"));
            if (tables.Length == 0)
            {
                return "(SELECT " + string.Join(", ", Columns(type).Select(p => "NULL AS [" + p.Name + "]")) + " WHERE 0)";
            }

            return "(" + string.Join(" UNION ALL ", tables.Select(t => "SELECT " + columnList + " FROM [" + Table(t) + "]")) + ")";
        }

        /// <summary>Maps the columns of the current row by name (case-insensitive) onto the stored properties of a new object of the given type.</summary>
        public static object Read(IDataRecord record, Type type)
        {
            object item = Activator.CreateInstance(type);
            for (int i = 0; i < record.FieldCount; i++)
            {
                PropertyInfo property = Column(type, record.GetName(i));
                if (property != null)
                {
                    property.SetValue(item, FromDb(record.GetValue(i), property.PropertyType));
                }
            }
            return item;
        }
    }
}
