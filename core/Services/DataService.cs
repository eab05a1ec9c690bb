using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Garmerio.Core.Data;
using Garmerio.Core.Models;
using Halide;
using Microsoft.Data.Sqlite;

namespace Garmerio.Core.Services
{
    /// <summary>
    /// The entity store behind every service: entities of type S and its subtypes, one row per saved version,
    /// a Status row per entity and Relationship rows per parent version. A published service reads
    /// Status.PublishedVersion; the others read Status.LatestVersion.
    /// </summary>
    public partial class DataService<S> : IDataService<S> where S : DataEntity, new()
    {
        protected readonly bool published;
        protected readonly ICacheService cache;

        public DataService(ICacheService cache, bool published)
        {
            this.cache = cache;
            this.published = published;
        }

        /// <summary>
        /// Entities of T (or of childType, when it is a T) and subtypes, as their concrete types with their relationships one
        /// level deep (two with loadRelated). ignoreDeleted = true includes soft-deleted ones. With parentId: the children of
        /// that parent's current version (or parentVersion) under parentProperty (any property when null), in link order.
        /// With search: rows whose searchFields contain the text, by summed weight, also listed in SearchResults.
        /// </summary>
        public virtual async Task<ListResult<T>> GetAll<T>(List<QueryParameter> queryParameters = null, ListSettings listSettings = null,
            bool ignoreDeleted = false, Guid? parentId = null, Guid? parentVersion = null, string parentProperty = null, Type childType = null,
            string search = null, List<SearchField> searchFields = null, bool includeSearchResults = true, bool loadRelated = false) where T : DataEntity
        {
            using SqliteConnection connection = Database.Open();
            EntityReader reader = new EntityReader(connection, published) { IgnoreDeleted = ignoreDeleted };
            return reader.Query<T>(queryParameters, listSettings, parentId, parentVersion, parentProperty, childType,
                search, searchFields, includeSearchResults, loadRelated ? 2 : 1);
        }

        /// <summary>
        /// An entity as its concrete type (null when missing, not a T, deleted without ignoreDeleted, or unpublished for a
        /// published service), at the given version or the current one, with relationships to the given depth. includeTypes
        /// and excludeTypes choose which children load into EntityList/EntityItem/Pointer containers; owned ones always load.
        /// </summary>
        public virtual async Task<T> GetById<T>(Guid id, Guid? version = null, int levels = 2, RelationshipType relationshipType = RelationshipType.None,
            Type[] includeTypes = null, Type[] excludeTypes = null, bool ignoreDeleted = false) where T : DataEntity
        {
            using SqliteConnection connection = Database.Open();
            EntityReader reader = new EntityReader(connection, published)
            {
                IgnoreDeleted = ignoreDeleted,
                RelationshipType = relationshipType,
                IncludeTypes = includeTypes,
                ExcludeTypes = excludeTypes
            };
            EntityReader.Key? status = reader.Status(id);
            if (status == null || status.Value.Deleted && !ignoreDeleted)
            {
                return null;
            }

            EntityReader.Key key = status.Value;
            if (version.HasValue)
            {
                key.Version = version.Value;
            }

            if (key.Version == Guid.Empty)
            {
                return null;
            }

            return reader.Load(new[] { key }, levels)[0] as T;
        }

        public Task<T> GetById<T>(Guid id, int hierarchyDepth, Type[] includes = null) where T : DataEntity
        {
            return GetById<T>(id, null, hierarchyDepth, RelationshipType.None, includes);
        }

        /// <summary>The number of live (not deleted) entities of T and subtypes this service sees.</summary>
        public async Task<int> GetCount<T>() where T : DataEntity
        {
            using SqliteConnection connection = Database.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM " + new QueryBuilder(command, published, typeof(T)).RootFrom + " WHERE s.[Deleted] = 0;";
            return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// Saves the entity as a new version (see EntityWriter.Save for depth); types that are not Content are published at
        /// once. With parentId the entity is also linked under that parent's parentProperty ("Children" when null), at the end.
        /// </summary>
        public virtual async Task Save<T>(T entity, int depth = 1, Guid? modifiedBy = null, Guid? parentId = null, string parentProperty = null,
            RelationshipType parentRelationship = RelationshipType.OneToMany) where T : DataEntity
        {
            Write(w =>
            {
                w.Save(entity, depth);
                if (parentId.HasValue)
                {
                    w.Link(parentId.Value, entity.Id.Value, parentProperty ?? "Children", parentRelationship);
                }
            });
        }

        /// <summary>Runs writes on one connection in one transaction.</summary>
        protected static void Write(Action<EntityWriter> action)
        {
            using SqliteConnection connection = Database.Open();
            using SqliteTransaction transaction = connection.BeginTransaction();
            action(new EntityWriter(connection));
            transaction.Commit();
        }

        public async Task Delete(Guid id, Guid? modifiedBy)
        {
            Write(w => w.Delete(id, true));
        }

        public async Task Delete(DataEntity entity)
        {
            Write(w => w.Delete(entity.Id.Value, true));
        }

        public async Task DeleteAll(Guid[] ids)
        {
            Write(w =>
            {
                foreach (Guid id in ids)
                {
                    w.Delete(id, true);
                }
            });
        }

        public async Task Undelete(Guid id, Guid? modifiedBy)
        {
            Write(w => w.Delete(id, false));
        }

        /// <summary>
        /// Changes one stored field in place (no new version) on the entity's latest and published rows, and bumps
        /// LastUpdated. The field is a column of the entity's concrete type, case-insensitive.
        /// </summary>
        private void UpdateColumn(Guid id, string field, string assignment, object value)
        {
            using SqliteConnection connection = Database.Open();
            using SqliteTransaction transaction = connection.BeginTransaction();
            EntityReader.Key status = new EntityReader(connection, published).Status(id) ?? throw new KeyNotFoundException("No entity " + id);
            Type type = EntityTypes.Type(connection, status.TypeId);
            PropertyInfo column = Database.Column(type, field) ?? throw new ArgumentException("No field " + field + " on " + type.Name);
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "UPDATE [" + Database.Table(type) + "] SET [" + column.Name + "] = "
                + string.Format(assignment, "[" + column.Name + "]") + ", [LastUpdated] = @now "
                + "WHERE [Id] = @id AND [Version] IN (SELECT [LatestVersion] FROM [Status] WHERE [EntityId] = @id "
                + "UNION SELECT [PublishedVersion] FROM [Status] WHERE [EntityId] = @id);";
            command.Parameter("@value", value);
            command.Parameter("@now", DateTime.UtcNow);
            command.Parameter("@id", id);
            command.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>Adds an amount to a number field atomically (see UpdateColumn).</summary>
        public async Task AddToField(Guid id, string field, int amount)
        {
            UpdateColumn(id, field, "COALESCE({0}, 0) + @value", amount);
        }

        /// <summary>Sets one field (see UpdateColumn).</summary>
        public async Task UpdateField(Guid id, string field, object value)
        {
            UpdateColumn(id, field, "@value", value);
        }

        /// <summary>Re-orders the links of the entity's containers (current versions) to the order in the given object.</summary>
        public async Task SortChildren(DataEntity entity)
        {
            Write(w => w.Sort(entity));
        }

        /// <summary>
        /// The ancestors of an entity, nearest first. Each one's parent is the entity that links to it from its current version
        /// through a list container (EntityList/PropertyList) only, so references (items, pointers) are not parents. ParentChild links win.
        /// </summary>
        private List<Guid> Ancestors(SqliteConnection connection, Guid id)
        {
            List<Guid> ancestors = new List<Guid>();
            HashSet<Guid> seen = new HashSet<Guid> { id };
            Guid current = id;
            while (true)
            {
                Guid? parent = null;
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT r.[ParentId], r.[ParentProperty], s.[EntityTypeId] FROM [Relationship] r "
                        + "JOIN [Status] s ON s.[EntityId] = r.[ParentId] AND s.[" + Database.VersionColumn(published)
                        + "] = r.[ParentVersion] WHERE r.[ChildId] = @id AND s.[Deleted] = 0 ORDER BY r.[RelationshipType] = @parentChild DESC, r.rowid;";
                    command.Parameter("@id", current);
                    command.Parameter("@parentChild", RelationshipType.ParentChild);
                    using SqliteDataReader reader = command.ExecuteReader();
                    while (reader.Read() && parent == null)
                    {
                        Type type = EntityTypes.Type(connection, reader.GetInt32(2));
                        PropertyInfo property = type == null ? null : Database.Relationships(type).FirstOrDefault(p => p.Name == reader.GetString(1));
                        Type definition = property?.PropertyType.GetGenericTypeDefinition();
                        Guid candidate = Guid.Parse(reader.GetString(0));
                        if ((definition == typeof(EntityList<>) || definition == typeof(PropertyList<>)) && !seen.Contains(candidate))
                        {
                            parent = candidate;
                        }
                    }
                }
                if (parent == null)
                {
                    return ancestors;
                }

                seen.Add(parent.Value);
                ancestors.Add(parent.Value);
                current = parent.Value;
            }
        }

        /// <summary>Loads entities by Id (current versions this service sees, no relationships), skipping missing ones.</summary>
        private static List<DataEntity> LoadPlain(EntityReader reader, IEnumerable<Guid> ids)
        {
            List<EntityReader.Key> keys = ids.Select(reader.Status).Where(k => k.HasValue && k.Value.Version != Guid.Empty).Select(k => k.Value).ToList();
            return reader.Load(keys, 0).Where(e => e != null).ToList();
        }

        /// <summary>The ancestors of an entity, nearest parent first, root last.</summary>
        public async Task<EntityList<DataEntity>> GetAncestors(Guid id)
        {
            using SqliteConnection connection = Database.Open();
            return new EntityList<DataEntity>(LoadPlain(new EntityReader(connection, published), Ancestors(connection, id)));
        }

        /// <summary>The Content ancestors of an entity root first, then the entity itself; null when it does not exist.</summary>
        public async Task<EntityList<DataEntity>> GetContentLineage(Guid id)
        {
            using SqliteConnection connection = Database.Open();
            List<Guid> chain = Ancestors(connection, id);
            chain.Reverse();
            chain.Add(id);
            List<DataEntity> lineage = LoadPlain(new EntityReader(connection, published), chain);
            if (lineage.Count == 0 || lineage.Last().Id != id)
            {
                return null;
            }

            return new EntityList<DataEntity>(lineage.Where(e => e is Content));
        }

        /// <summary>The chain from the ancestor down to the item (both included); empty when the ancestor is not above the item.</summary>
        public async Task<EntityList<DataEntity>> GetLineage(DataEntity item, DataEntity ancestor)
        {
            using SqliteConnection connection = Database.Open();
            List<Guid> chain = Ancestors(connection, item.Id.Value);
            int index = chain.IndexOf(ancestor.Id.Value);
            if (index < 0)
            {
                return new EntityList<DataEntity>();
            }

            chain = chain.Take(index + 1).Reverse().Append(item.Id.Value).ToList();
            return new EntityList<DataEntity>(LoadPlain(new EntityReader(connection, published), chain));
        }

        /// <summary>
        /// The content whose Slug is the last segment of the route (case-insensitive), among the content this service sees.
        /// </summary>
        public async Task<Guid?> GetIdByUrl(string route)
        {
            string slug = route?.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault()?.ToLower();
            if (string.IsNullOrEmpty(slug))
            {
                return null;
            }

            using SqliteConnection connection = Database.Open();
            foreach (Type type in Database.DataTypes.Where(t => typeof(Content).IsAssignableFrom(t) && Database.Column(t, "Slug") != null))
            {
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = "SELECT t.[Id] FROM " + new QueryBuilder(command, published, type).RootFrom
                    + " WHERE s.[Deleted] = 0 AND lower(t.[Slug]) = @slug LIMIT 1;";
                command.Parameter("@slug", slug);
                if (command.ExecuteScalar() is string id)
                {
                    return Guid.Parse(id);
                }
            }
            return null;
        }

        private static string SettingKey(Type type)
        {
            return "garmerio.core.setting." + type.FullName;
        }

        /// <summary>The stored settings object of type T (the latest saved one), or a new T; kept in the cache until ClearSettingCache.</summary>
        public async Task<T> GetSetting<T>() where T : DataEntity, new()
        {
            T setting = cache?.Value<T>(SettingKey(typeof(T)));
            if (setting != null)
            {
                return setting;
            }

            ListResult<T> result = await GetAll<T>(null, new ListSettings { Sort = nameof(DataEntity.LastUpdated), SortAsc = false, Take = 1 });
            setting = result.Content.FirstOrDefault() ?? new T();
            cache?.AddPermanent(SettingKey(typeof(T)), setting);
            return setting;
        }

        public void ClearSettingCache(Type settingsType)
        {
            cache?.Delete(SettingKey(settingsType));
        }

        /// <summary>
        /// The distinct values of a field over the current rows of a type and its subtypes (deleted ones included), with
        /// counts; for array fields, the elements. search keeps the values containing it (case-insensitive).
        /// </summary>
        public async Task<EntityList<UniqueValue<T>>> GetUniqueValues<T>(Type type, string field, string search = null)
        {
            using SqliteConnection connection = Database.Open();
            using SqliteCommand command = connection.CreateCommand();
            QueryBuilder query = new QueryBuilder(command, published, type);
            (string column, Type columnType) = query.Column(query.Root, field);
            command.CommandText = "SELECT " + column + " AS [Value], COUNT(*) FROM " + query.RootFrom
                + " WHERE " + column + " IS NOT NULL GROUP BY " + column + ";";
            Dictionary<object, int> counts = new Dictionary<object, int>();
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    object value = Database.FromDb(reader.GetValue(0), columnType);
                    IEnumerable<object> values = value is IEnumerable list && !(value is string) ? list.Cast<object>() : new[] { value };
                    foreach (object element in values.Where(v => v != null))
                    {
                        object converted = Database.FromDb(Database.ToDb(element), typeof(T));
                        if (search != null && (converted?.ToString() ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }

                        counts[converted] = counts.TryGetValue(converted, out int count) ? count + reader.GetInt32(1) : reader.GetInt32(1);
                    }
                }
            }
            return new EntityList<UniqueValue<T>>(counts.OrderBy(c => c.Key?.ToString(), StringComparer.OrdinalIgnoreCase)
                .Select(c => new UniqueValue<T> { Value = (T)c.Key, Count = c.Value }));
        }

        /// <summary>Really removes every entity of the types (and subtypes): their rows, Status rows and links.</summary>
        public async Task ClearData(Type[] types)
        {
            using SqliteConnection connection = Database.Open();
            using SqliteTransaction transaction = connection.BeginTransaction();
            foreach (Type table in types.SelectMany(Database.Persisted).Distinct())
            {
                using SqliteCommand command = connection.CreateCommand();
                string ids = "(SELECT [Id] FROM [" + Database.Table(table) + "])";
                command.CommandText = "DELETE FROM [Relationship] WHERE [ParentId] IN " + ids + " OR [ChildId] IN " + ids
                    + "; DELETE FROM [Status] WHERE [EntityId] IN " + ids
                    + "; DELETE FROM [" + Database.Table(table) + "];";
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        /// <summary>
        /// A deep copy with new Ids of the entity and the entities of its EntityList/PropertyList/PropertyItem containers
        /// (EntityItem and pointer references are linked as they are), Name set on Content, linked under the parent; null
        /// when the entity is not found.
        /// </summary>
        public async Task<DataEntity> CloneEntity(Guid id, string name, Guid? parentId, string parentProperty, RelationshipType parentRelationship)
        {
            DataEntity clone = await GetById<DataEntity>(id, null, 99);
            if (clone == null)
            {
                return null;
            }

            Renew(clone, new HashSet<object>(ReferenceEqualityComparer.Instance));
            if (clone is Content content && name != null)
            {
                content.Name = name;
            }

            Write(w =>
            {
                w.LinkOnlyItems = true;
                w.Save(clone, 99);
                if (parentId.HasValue)
                {
                    w.Link(parentId.Value, clone.Id.Value, parentProperty ?? "Children", parentRelationship);
                }
            });
            return clone;
        }

        private static void Renew(DataEntity entity, HashSet<object> seen)
        {
            if (!seen.Add(entity))
            {
                return;
            }

            entity.Id = null;
            entity.Version = null;
            entity.DateCreated = null;
            foreach (PropertyInfo property in Database.Relationships(entity.GetType()))
            {
                Type definition = property.PropertyType.GetGenericTypeDefinition();
                if (definition == typeof(EntityList<>) || definition == typeof(PropertyList<>) || definition == typeof(PropertyItem<>))
                {
                    foreach (DataEntity child in EntityReader.Children(entity, property))
                    {
                        Renew(child, seen);
                    }
                }
            }
        }

        /// <summary>Links the child under the parent's latest (and published) version.</summary>
        public async Task AddRelationship(DataEntity parent, DataEntity child, string property = "Children",
            RelationshipType type = RelationshipType.ParentChild, int sortOrder = 9999)
        {
            Write(w => w.Link(parent.Id.Value, child.Id.Value, property ?? "Children", type, sortOrder));
        }

        /// <summary>Removes the links from the parent's latest (and published) version to the child.</summary>
        public async Task RemoveRelationship(DataEntity parent, DataEntity child)
        {
            Write(w => w.Unlink(parent.Id.Value, child.Id.Value));
        }

        /// <summary>Every saved version of an entity, newest first, without relationships.</summary>
        public async Task<EntityList<DataEntity>> GetAllVersions(Guid id)
        {
            using SqliteConnection connection = Database.Open();
            EntityReader reader = new EntityReader(connection, published) { IgnoreDeleted = true };
            EntityReader.Key? status = reader.Status(id);
            Type type = status == null ? null : EntityTypes.Type(connection, status.Value.TypeId);
            if (type == null)
            {
                return new EntityList<DataEntity>();
            }

            List<EntityReader.Key> keys = new List<EntityReader.Key>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT [Version] FROM [" + Database.Table(type) + "] WHERE [Id] = @id ORDER BY [LastUpdated] DESC, rowid DESC;";
                command.Parameter("@id", id);
                using SqliteDataReader rows = command.ExecuteReader();
                while (rows.Read())
                {
                    keys.Add(new EntityReader.Key { Version = Guid.Parse(rows.GetString(0)), TypeId = status.Value.TypeId, Deleted = status.Value.Deleted });
                }
            }
            return new EntityList<DataEntity>(reader.Load(keys, 0).Where(e => e != null));
        }

        /// <summary>Publishes the latest version of an entity (and of its descendants through non-pointer links).</summary>
        public async Task Publish(Guid id, bool includeDescendants, Guid? modifiedBy)
        {
            Write(w => w.Publish(id, includeDescendants, new HashSet<Guid>()));
        }

        public Task Publish(DataEntity entity, bool includeDescendants, Guid? modifiedBy)
        {
            return Publish(entity.Id.Value, includeDescendants, modifiedBy);
        }

        /// <summary>Unpublishes an entity (and its descendants).</summary>
        public async Task Unpublish(Guid id, bool includeDescendants, Guid? modifiedBy)
        {
            Write(w => w.Unpublish(id, includeDescendants, new HashSet<Guid>()));
        }
    }
}
