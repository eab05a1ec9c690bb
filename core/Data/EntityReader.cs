/*
 * Reads versioned entities from SQLite and rebuilds their object graphs. Status maps an entity id
 * to a Key: its type id, deleted flag and the version this reader sees. Load turns Keys into typed
 * entities by querying each type's table by Version, then calls LoadRelations. LoadRelations reads
 * the Relationship links of those versions and calls Load again for the children, so the two
 * recurse level by level, bounded by the nesting counter. Query builds a filtered, searched,
 * sorted and paged statement through QueryBuilder, counts the matches, reads one page of Keys,
 * loads them through Load and copies selected fields in Select. One instance's settings apply to
 * every nested load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Garmerio.Core.Models;
using Microsoft.Data.Sqlite;

namespace Garmerio.Core.Data
{
    /// <summary>
    /// Reads entities as their concrete types, with their relationship containers filled to a number of levels, and runs
    /// criteria queries (GetAll). Published readers see Status.PublishedVersion, the others Status.LatestVersion.
    /// </summary>
    public class EntityReader
    {
        /// <summary>A row to load: the version, its entity's EntityTypeId and Deleted flag and, when read through a link, the link's SortOrder.</summary>
        public struct Key
        {
            /// <summary>
            /// Guid.Empty when the Status row has no version for this reader.
            /// </summary>
            public Guid Version;
            /// <summary>
            /// Resolved through EntityTypes.Type; an unknown id makes the key load as null.
            /// </summary>
            public int TypeId;
            public bool Deleted;
            /// <summary>
            /// Null for top-level reads, so the row's own SortOrder stays; set when the row is
            /// reached through a link.
            /// </summary>
            public int? SortOrder;
        }

        private readonly SqliteConnection connection;
        private readonly bool published;
        /// <summary>
        /// Depth of LoadRelations calls running on this reader; once it passes 64, further
        /// relations are not loaded, which bounds cyclic links.
        /// </summary>
        private int nesting;

        public EntityReader(SqliteConnection connection, bool published)
        {
            this.connection = connection;
            this.published = published;
        }

        /// <summary>Soft-deleted entities are read too (related children included).</summary>
        public bool IgnoreDeleted { get; set; }

        /// <summary>Only links of this type are followed (None: all).</summary>
        public RelationshipType RelationshipType { get; set; }

        /// <summary>Which child types load into EntityList/EntityItem/PointerList/PointerItem containers (owned ones always load).</summary>
        public Type[] IncludeTypes { get; set; }

        /// <summary>
        /// Child types assignable to any of these are not loaded into non-owned containers; null
        /// excludes none.
        /// </summary>
        public Type[] ExcludeTypes { get; set; }

        /// <summary>
        /// Only "PublishedVersion" or "LatestVersion", which is why it can be spliced into SQL
        /// text.
        /// </summary>
        private string VersionColumn => Database.VersionColumn(published);

        /// <summary>The Status row of an entity: its type, deleted flag and the version this reader sees (null when none).</summary>
        public Key? Status(Guid id)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT [EntityTypeId], [Deleted], [" + VersionColumn + "] FROM [Status] WHERE [EntityId] = @id;";
            command.Parameter("@id", id);
            using SqliteDataReader reader = command.ExecuteReader();
            if (!reader.Read())
            {
                // No Status row gives null; a row with a NULL version gives a Key with Guid.Empty
                // instead.
                return null;
            }

            return new Key
            {
                TypeId = reader.GetInt32(0),
                Deleted = !reader.IsDBNull(1) && reader.GetInt64(1) != 0,
                Version = reader.IsDBNull(2) ? Guid.Empty : Guid.Parse(reader.GetString(2))
            };
        }

        /// <summary>Loads one entity per key (null where the row is missing), in order, with relationships to the given depth.</summary>
        public DataEntity[] Load(IList<Key> keys, int levels)
        {
            // Keyed by Version across all types, so one pass serves keys of several types.
            Dictionary<Guid, Dictionary<string, object>> rows = new Dictionary<Guid, Dictionary<string, object>>();
            Dictionary<int, Type> types = new Dictionary<int, Type>();
            // Grouping by type id queries each table only for its own versions.
            foreach (IGrouping<int, Key> group in keys.GroupBy(k => k.TypeId))
            {
                Type type = EntityTypes.Type(connection, group.Key);
                types[group.Key] = type;
                if (type == null)
                {
                    // The null entry makes these keys yield null below.
                    continue;
                }

                // Distinct avoids repeated parameters; 500 per statement means 1200 versions take
                // three queries: 500, 500 and 200.
                foreach (Guid[] chunk in group.Select(k => k.Version).Distinct().Chunk(500))
                {
                    using SqliteCommand command = connection.CreateCommand();
                    command.CommandText = "SELECT * FROM [" + Database.Table(type) + "] WHERE [Version] IN ("
                        + string.Join(", ", chunk.Select((v, i) => "@v" + i)) + ");";
                    for (int i = 0; i < chunk.Length; i++)
                    {
                        command.Parameter("@v" + i, chunk[i]);
                    }

                    using SqliteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // Case-insensitive so Hydrate finds columns by property name whatever
                        // their stored casing.
                        Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }

                        // Parsing normalizes the stored Guid text so it matches the key's Version.
                        rows[Guid.Parse(row["Version"].ToString())] = row;
                    }
                }
            }
            // Aligned with keys: slot i belongs to key i, and duplicate keys get separate objects
            // built from the same row.
            DataEntity[] entities = new DataEntity[keys.Count];
            for (int i = 0; i < keys.Count; i++)
            {
                // A missing row or an unknown type leaves null in that slot.
                if (types[keys[i].TypeId] != null && rows.TryGetValue(keys[i].Version, out Dictionary<string, object> row))
                {
                    entities[i] = Hydrate(types[keys[i].TypeId], row, keys[i]);
                }
            }
            // Relations load for all entities together, one Relationship query per chunk of
            // versions rather than per entity.
            LoadRelations(entities.Where(e => e != null).ToList(), levels);
            return entities;
        }

        private static DataEntity Hydrate(Type type, Dictionary<string, object> row, Key key)
        {
            // The type needs a public parameterless constructor.
            DataEntity entity = (DataEntity)Activator.CreateInstance(type);
            foreach (PropertyInfo property in Database.Columns(type))
            {
                if (!row.TryGetValue(property.Name, out object value))
                {
                    // A property with no column in the row keeps the constructor's value.
                    continue;
                }

                try
                {
                    property.SetValue(entity, Database.FromDb(value, property.PropertyType));
                }
                catch (Exception)
                {
                    // A stored value that no longer fits the property keeps the property's default.
                }
            }
            // Password hashes never leave the store; a save that carries no password keeps the stored hash.
            if (entity is User user)
            {
                user.Password = null;
            }

            // Deleted comes from Status and overrides any Deleted column read from the row.
            PropertyInfo deleted = type.GetProperty("Deleted", BindingFlags.Public | BindingFlags.Instance);
            if (deleted != null && deleted.CanWrite && deleted.PropertyType == typeof(bool))
            {
                deleted.SetValue(entity, key.Deleted);
            }

            if (key.SortOrder.HasValue)
            {
                // The link's SortOrder replaces the row's own, so children order by their position
                // under the parent.
                entity.SortOrder = key.SortOrder.Value;
            }

            foreach (PropertyInfo property in Database.Relationships(type))
            {
                // Empty containers let later Add calls and callers skip null checks; containers
                // set by the constructor are kept.
                if (property.GetValue(entity) == null)
                {
                    property.SetValue(entity, Activator.CreateInstance(property.PropertyType));
                }
            }
            return entity;
        }

        /// <summary>Whether a container holds owned entities (PropertyList/PropertyItem).</summary>
        public static bool IsOwned(Type container)
        {
            Type definition = container.GetGenericTypeDefinition();
            return definition == typeof(PropertyList<>) || definition == typeof(PropertyItem<>);
        }

        /// <summary>Whether a container only points at entities (PointerList/PointerItem).</summary>
        public static bool IsPointer(Type container)
        {
            Type definition = container.GetGenericTypeDefinition();
            return definition == typeof(PointerList<>) || definition == typeof(PointerItem<>);
        }

        /// <summary>The entities held by a relationship container property of an entity.</summary>
        public static IEnumerable<DataEntity> Children(DataEntity entity, PropertyInfo property)
        {
            object container = property.GetValue(entity);
            if (container == null)
            {
                return Enumerable.Empty<DataEntity>();
            }

            if (container is IEnumerable list)
            {
                // Items that are not DataEntity are skipped; ToList takes a snapshot.
                return list.OfType<DataEntity>().ToList();
            }

            // Single-item containers expose their child through an Entity property.
            return property.PropertyType.GetProperty("Entity").GetValue(container) is DataEntity item ? new[] { item } : Enumerable.Empty<DataEntity>();
        }

        private static void Add(DataEntity parent, PropertyInfo property, DataEntity child)
        {
            object container = property.GetValue(parent);
            if (container == null)
            {
                container = Activator.CreateInstance(property.PropertyType);
                property.SetValue(parent, container);
            }
            // List containers append in key order, which follows the link query's ORDER BY.
            if (container is IList list)
            {
                list.Add(child);
            }
            else
            {
                PropertyInfo item = property.PropertyType.GetProperty("Entity");
                // A single-item container keeps its first child, so the link with the lowest
                // SortOrder wins and later ones are dropped.
                if (item.GetValue(container) == null)
                {
                    item.SetValue(container, child);
                }
            }
        }

        /// <summary>
        /// Fills the relationship containers of the entities from the links of their versions, level by level. Owned
        /// containers (PropertyList/PropertyItem) are part of their entity: they load at every level, even level 0. Pointers
        /// (PointerList/PointerItem) are references: at level 0 they load as plain entities.
        /// </summary>
        public void LoadRelations(List<DataEntity> parents, int levels)
        {
            // Keeps parents that have a version and at least one container this level fills: any
            // container when levels > 0, pointers at 0, owned ones always. With levels 1, related
            // children load at 0 (owned and pointers), and their pointers load at -1 (owned only).
            parents = parents.Where(p => p.Version.HasValue
                && Database.Relationships(p.GetType()).Any(r => levels > 0 || IsOwned(r.PropertyType) || levels == 0 && IsPointer(r.PropertyType)))
                .ToList();
            if (parents.Count == 0 || nesting > 64)
            {
                return;
            }

            // Several objects can share a version, such as one child reached twice, so each link
            // fills all of them.
            Dictionary<Guid, List<DataEntity>> byVersion = parents.GroupBy(p => p.Version.Value).ToDictionary(g => g.Key, g => g.ToList());
            List<(DataEntity Parent, PropertyInfo Property)> owned = new List<(DataEntity, PropertyInfo)>();
            List<(DataEntity Parent, PropertyInfo Property)> related = new List<(DataEntity, PropertyInfo)>();
            List<Key> ownedKeys = new List<Key>();
            List<Key> relatedKeys = new List<Key>();
            foreach (Guid[] chunk in byVersion.Keys.Chunk(500))
            {
                using SqliteCommand command = connection.CreateCommand();
                // Joining Status turns ChildId into the version this reader sees. Links whose
                // child has no visible version are dropped, as are deleted children unless
                // IgnoreDeleted is set. rowid breaks SortOrder ties by insertion order.
                command.CommandText = "SELECT r.[ParentVersion], r.[ParentProperty], r.[SortOrder], s.[" + VersionColumn + "], s.[EntityTypeId], s.[Deleted] "
                    + "FROM [Relationship] r JOIN [Status] s ON s.[EntityId] = r.[ChildId] WHERE r.[ParentVersion] IN ("
                    + string.Join(", ", chunk.Select((v, i) => "@v" + i)) + ") "
                    + "AND s.[" + VersionColumn + "] IS NOT NULL" + (IgnoreDeleted ? string.Empty : " AND s.[Deleted] = 0")
                    + (RelationshipType == RelationshipType.None ? string.Empty : " AND r.[RelationshipType] = @type") + " ORDER BY r.[SortOrder], r.rowid;";
                for (int i = 0; i < chunk.Length; i++)
                {
                    command.Parameter("@v" + i, chunk[i]);
                }

                command.Parameter("@type", RelationshipType);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    Key key = new Key
                    {
                        Version = Guid.Parse(reader.GetString(3)),
                        TypeId = reader.GetInt32(4),
                        Deleted = reader.GetInt64(5) != 0,
                        SortOrder = reader.IsDBNull(2) ? 0 : reader.GetInt32(2)
                    };
                    Type childType = EntityTypes.Type(connection, key.TypeId);
                    if (childType == null)
                    {
                        // Links to children of an unknown type id are skipped.
                        continue;
                    }

                    foreach (DataEntity parent in byVersion[Guid.Parse(reader.GetString(0))])
                    {
                        // ParentProperty must equal the property name exactly, and the container's
                        // element type must accept the child's concrete type, or the link is
                        // ignored.
                        PropertyInfo property = Database.Relationships(parent.GetType()).FirstOrDefault(p => p.Name == reader.GetString(1));
                        if (property == null || !property.PropertyType.GetGenericArguments()[0].IsAssignableFrom(childType))
                        {
                            continue;
                        }

                        // Owned children are taken at every level, regardless of IncludeTypes and
                        // ExcludeTypes.
                        if (IsOwned(property.PropertyType))
                        {
                            owned.Add((parent, property));
                            ownedKeys.Add(key);
                        }
                        else if ((levels > 0 || levels == 0 && IsPointer(property.PropertyType))
                            && (IncludeTypes == null || IncludeTypes.Any(t => t.IsAssignableFrom(childType)))
                            && (ExcludeTypes == null || !ExcludeTypes.Any(t => t.IsAssignableFrom(childType))))
                        {
                            // Targets and keys grow in step, so Load's result i fills target i in
                            // Fill.
                            related.Add((parent, property));
                            relatedKeys.Add(key);
                        }
                    }
                }
            }
            // The recursive Load calls re-enter LoadRelations, which is why depth is tracked
            // around them.
            nesting++;
            try
            {
                // Owned children keep the parent's levels because they are part of it; related
                // ones get one level less.
                Fill(owned, Load(ownedKeys, levels));
                Fill(related, Load(relatedKeys, levels - 1));
            }
            finally
            {
                // finally restores the depth even when a nested load throws.
                nesting--;
            }
        }

        private static void Fill(List<(DataEntity Parent, PropertyInfo Property)> targets, DataEntity[] children)
        {
            // Null children, from missing rows or unknown types, leave their container untouched.
            for (int i = 0; i < children.Length; i++)
            {
                if (children[i] != null)
                {
                    Add(targets[i].Parent, targets[i].Property, children[i]);
                }
            }
        }

        /// <summary>
        /// The GetAll query: rows of T (or childType) and subtypes matching the criteria, below a parent, matching a search;
        /// sorted, paged, loaded as concrete types with relationships to the given depth, and with the SelectFields copied.
        /// </summary>
        public ListResult<T> Query<T>(List<QueryParameter> criteria, ListSettings settings, Guid? parentId, Guid? parentVersion, string parentProperty,
            Type childType, string search, List<SearchField> searchFields, bool includeSearchResults, int levels) where T : DataEntity
        {
            // childType is used only when it is T or a subtype; otherwise T is queried.
            Type type = childType != null && typeof(T).IsAssignableFrom(childType) ? childType : typeof(T);
            using SqliteCommand command = connection.CreateCommand();
            // The SQL below refers to t for the type's rows and s for their Status row, both
            // introduced by query.RootFrom; QueryBuilder adds its parameters to this command.
            QueryBuilder query = new QueryBuilder(command, published, type);
            // The deleted filter is a null entry when IgnoreDeleted is set.
            List<string> where = new List<string> { IgnoreDeleted ? null : "s.[Deleted] = 0", query.Where(criteria, query.Root) };
            string link = null;
            if (parentId.HasValue)
            {
                string id = query.Param(parentId.Value);
                // Without parentVersion, the parent's visible version is read from Status inside
                // the statement.
                string version = parentVersion.HasValue
                    ? query.Param(parentVersion.Value)
                    : "(SELECT ps.[" + VersionColumn + "] FROM [Status] ps WHERE ps.[EntityId] = " + id + ")";
                string links = "FROM [Relationship] pr WHERE pr.[ChildId] = t.[Id] AND pr.[ParentId] = " + id + " AND pr.[ParentVersion] = " + version
                    + (parentProperty != null ? " AND pr.[ParentProperty] = " + query.Param(parentProperty) : string.Empty);
                where.Add("EXISTS (SELECT 1 " + links + ")");
                // The lowest SortOrder among matching links gives the row's position under the
                // parent.
                link = "(SELECT MIN(pr.[SortOrder]) " + links + ")";
            }
            string score = null;
            if (!string.IsNullOrWhiteSpace(search) && searchFields != null)
            {
                // One parameter, trimmed, escaped for LIKE and wrapped in % for a substring match,
                // serves every field.
                string pattern = query.Param("%" + QueryBuilder.Escape(search.Trim()) + "%");
                List<string> matches = new List<string>();
                List<string> weights = new List<string>();
                foreach (SearchField field in searchFields.Where(f => f?.Field != null))
                {
                    string column = query.Column(query.Root, field.Field).Sql;
                    // Fields QueryBuilder cannot resolve come back as "NULL" and are skipped.
                    if (column == "NULL")
                    {
                        continue;
                    }

                    string match = column + " LIKE " + pattern + " ESCAPE '\\'";
                    matches.Add(match);
                    // The score sums the weights of all matching fields: Name weight 10 and
                    // Description weight 3 both matching gives 13.
                    weights.Add("CASE WHEN " + match + " THEN " + query.Param(field.Weight) + " ELSE 0 END");
                }
                where.Add(matches.Count == 0 ? "0" : string.Join(" OR ", matches));
                // With a search but no resolvable field, the filter "0" matches nothing and no
                // score is ordered on.
                score = matches.Count == 0 ? null : string.Join(" + ", weights);
            }
            string filter = QueryBuilder.And(where.ToArray());
            command.CommandText = "SELECT COUNT(*) FROM " + query.RootFrom + " WHERE " + filter + ";";
            // The total counts every match before paging.
            int total = Convert.ToInt32(command.ExecuteScalar());

            List<string> order = new List<string>();
            if (score != null)
            {
                order.Add("[__score] DESC");
            }

            if (!string.IsNullOrEmpty(settings?.Sort))
            {
                (string column, Type columnType) = query.Column(query.Root, settings.Sort);
                if (column != "NULL")
                {
                    // Strings sort case-insensitively.
                    order.Add(column + (columnType == typeof(string) ? " COLLATE NOCASE" : string.Empty) + (settings.SortAsc ? " ASC" : " DESC"));
                }
            }
            if (link != null)
            {
                order.Add("[__link]");
            }

            // Fixed trailing keys give rows tied on the earlier ones a repeatable order across
            // pages.
            order.AddRange(new[] { "t.[SortOrder]", "t.[DateCreated]", "t.[Id]" });
            // Start and Skip add up: Start 20 and Skip 5 give offset 25.
            int offset = (settings?.Start ?? 0) + (settings?.Skip ?? 0);
            // Take wins, then a positive PageSize; otherwise -1, which SQLite treats as no limit,
            // so null settings read every row from offset 0.
            int limit = settings?.Take ?? (settings != null && settings.PageSize > 0 ? settings.PageSize : -1);
            command.CommandText = "SELECT t.[Version], s.[EntityTypeId], s.[Deleted], " + (score ?? "0") + " AS [__score], "
                + (link ?? "NULL") + " AS [__link] FROM " + query.RootFrom + " WHERE " + filter
                + " ORDER BY " + string.Join(", ", order) + " LIMIT " + query.Param(limit) + " OFFSET " + query.Param(offset) + ";";
            List<Key> keys = new List<Key>();
            List<int> scores = new List<int>();
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    keys.Add(new Key
                    {
                        Version = Guid.Parse(reader.GetString(0)),
                        TypeId = reader.GetInt32(1),
                        Deleted = reader.GetInt64(2) != 0,
                        SortOrder = reader.IsDBNull(4) ? null : reader.GetInt32(4)
                    });
                    // scores stays aligned with keys and so with the loaded entities.
                    scores.Add(reader.IsDBNull(3) ? 0 : reader.GetInt32(3));
                }
            }
            // Load keeps the page's order.
            DataEntity[] entities = Load(keys, levels);
            Select(query.Root, criteria, entities.Where(e => e != null).ToList());
            EntityList<T> content = new EntityList<T>();
            EntityList<SearchResult> results = new EntityList<SearchResult>();
            for (int i = 0; i < entities.Length; i++)
            {
                // Null slots and entities that are not T are dropped, so content can be shorter
                // than the page.
                if (entities[i] is T item)
                {
                    content.Add(item);
                    if (score != null && includeSearchResults)
                    {
                        // Search results are collected only when searching and requested.
                        results.Add(new SearchResult { Entity = item, Score = scores[i] });
                    }
                }
            }
            return new ListResult<T> { Content = content, TotalResults = total, SearchResults = results };
        }

        /// <summary>Copies the SelectFields of the criteria into AdditionalFields (null when nothing joined), and into same-named properties.</summary>
        private void Select(QueryBuilder.Scope root, List<QueryParameter> criteria, List<DataEntity> entities)
        {
            // With no entities there is nothing to select.
            if (entities.Count == 0)
            {
                return;
            }

            // Rebuilt for each chunk from the same criteria, so the last list describes every
            // chunk's columns.
            List<QueryBuilder.Selected> fields = null;
            Dictionary<Guid, object[]> values = new Dictionary<Guid, object[]>();
            foreach (DataEntity[] chunk in entities.Chunk(500))
            {
                using SqliteCommand command = connection.CreateCommand();
                QueryBuilder query = new QueryBuilder(command, published, root.Type);
                StringBuilder joins = new StringBuilder();
                List<string> keys = new List<string>();
                fields = new List<QueryBuilder.Selected>();
                // Fills the joins, the selected columns with their aliases and types, and the join
                // keys used for __missing.
                query.Selection(criteria, query.Root, joins, fields, keys);
                if (fields.Count == 0)
                {
                    // Without SelectFields, AdditionalFields is left untouched.
                    return;
                }

                string versions = string.Join(", ", chunk.Select(e => query.Param(e.Version.Value)));
                // __missing counts NULL join keys per row; ordering by Id then __missing puts each
                // entity's most fully joined row first. With two joins, a row matching both scores
                // 0 and one matching a single join scores 1.
                command.CommandText = "SELECT t.[Id]" + string.Concat(fields.Select(f => ", " + f.Sql))
                    + ", " + string.Join(" + ", keys.Select(k => "(" + k + " IS NULL)"))
                    + " AS [__missing] FROM " + query.RootFrom + joins + " WHERE t.[Version] IN (" + versions + ") ORDER BY t.[Id], [__missing];";
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    Guid id = Guid.Parse(reader.GetString(0));
                    if (values.ContainsKey(id))
                    {
                        // Only the first, most complete row of each entity is kept.
                        continue;
                    }

                    object[] row = new object[fields.Count];
                    for (int i = 0; i < fields.Count; i++)
                    {
                        // Column 0 is Id, so field i sits at i + 1.
                        row[i] = reader.IsDBNull(i + 1) ? null : Database.FromDb(reader.GetValue(i + 1), fields[i].Type);
                    }

                    values[id] = row;
                }
            }
            foreach (DataEntity entity in entities)
            {
                // An entity with no row gets null for every field.
                values.TryGetValue(entity.Id.Value, out object[] row);
                for (int i = 0; i < fields.Count; i++)
                {
                    object value = row?[i];
                    entity.AdditionalFields[fields[i].Alias] = value;
                    PropertyInfo property = Database.Column(entity.GetType(), fields[i].Alias);
                    if (property != null && value != null)
                    {
                        try
                        {
                            // Converting through the stored form fits the value to the property's
                            // type: a Guid becomes lower-case text, then is parsed back.
                            property.SetValue(entity, Database.FromDb(Database.ToDb(value), property.PropertyType));
                        }
                        catch (Exception)
                        {
                            // A selected value that does not fit the property is only kept in AdditionalFields.
                        }
                    }
                }
            }
        }
    }
}
