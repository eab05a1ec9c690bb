using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Halide;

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

		public virtual Task<ListResult<T>> GetAll<T>(List<QueryParameter> queryParameters = null, ListSettings listSettings = null, bool ignoreDeleted = false,
			Guid? parentId = null, Guid? parentVersion = null, string parentProperty = null, Type childType = null,
			string search = null, List<SearchField> searchFields = null, bool includeSearchResults = true, bool loadRelated = false) where T : DataEntity
		{
			throw new NotImplementedException();
		}

		public virtual Task<T> GetById<T>(Guid id, Guid? version = null, int levels = 1, RelationshipType relationshipType = RelationshipType.None,
			Type[] includeTypes = null, Type[] excludeTypes = null, bool ignoreDeleted = false) where T : DataEntity
		{
			throw new NotImplementedException();
		}

		public Task<T> GetById<T>(Guid id, int hierarchyDepth, Type[] includes = null) where T : DataEntity
		{
			return GetById<T>(id, null, hierarchyDepth, RelationshipType.None, includes);
		}

		public Task<int> GetCount<T>() where T : DataEntity
		{
			throw new NotImplementedException();
		}

		public virtual Task Save<T>(T entity, int depth = 1, Guid? modifiedBy = null, Guid? parentId = null, string parentProperty = null,
			RelationshipType parentRelationship = RelationshipType.OneToMany) where T : DataEntity
		{
			throw new NotImplementedException();
		}

		public Task Delete(Guid id, Guid? modifiedBy)
		{
			throw new NotImplementedException();
		}

		public Task AddToField(Guid id, string field, int amount)
		{
			throw new NotImplementedException();
		}

		public Task UpdateField(Guid id, string field, object value)
		{
			throw new NotImplementedException();
		}

		public Task SortChildren(DataEntity entity)
		{
			throw new NotImplementedException();
		}

		public Task<EntityList<DataEntity>> GetAncestors(Guid id)
		{
			throw new NotImplementedException();
		}

		public Task<EntityList<DataEntity>> GetContentLineage(Guid id)
		{
			throw new NotImplementedException();
		}

		public Task<Guid?> GetIdByUrl(string route)
		{
			throw new NotImplementedException();
		}

		public Task<T> GetSetting<T>() where T : DataEntity, new()
		{
			throw new NotImplementedException();
		}

		public void ClearSettingCache(Type settingsType)
		{
			throw new NotImplementedException();
		}

		public Task<EntityList<UniqueValue<T>>> GetUniqueValues<T>(Type type, string field, string search = null)
		{
			throw new NotImplementedException();
		}

		public Task ClearData(Type[] types)
		{
			throw new NotImplementedException();
		}

		public Task<DataEntity> CloneEntity(Guid id, string name, Guid? parentId, string parentProperty, RelationshipType parentRelationship)
		{
			throw new NotImplementedException();
		}

		public Task AddRelationship(DataEntity parent, DataEntity child, string property = "Children", RelationshipType type = RelationshipType.ParentChild, int sortOrder = 9999)
		{
			throw new NotImplementedException();
		}

		public Task RemoveRelationship(DataEntity parent, DataEntity child)
		{
			throw new NotImplementedException();
		}

		public Task<EntityList<DataEntity>> GetAllVersions(Guid id)
		{
			throw new NotImplementedException();
		}

		public Task Undelete(Guid id, Guid? modifiedBy)
		{
			throw new NotImplementedException();
		}

		public Task DeleteAll(Guid[] ids)
		{
			throw new NotImplementedException();
		}

		public Task Delete(DataEntity entity)
		{
			throw new NotImplementedException();
		}

		public Task Publish(Guid id, bool includeDescendants, Guid? modifiedBy)
		{
			throw new NotImplementedException();
		}

		public Task Publish(DataEntity entity, bool includeDescendants, Guid? modifiedBy)
		{
			throw new NotImplementedException();
		}

		public Task Unpublish(Guid id, bool includeDescendants, Guid? modifiedBy)
		{
			throw new NotImplementedException();
		}

		public Task<EntityList<DataEntity>> GetLineage(DataEntity item, DataEntity ancestor)
		{
			throw new NotImplementedException();
		}
	}
}
