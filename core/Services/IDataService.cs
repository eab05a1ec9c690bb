/*
 * Declares the store contracts that Core's services implement. IDataService<S> carries reads,
 * saves, counts and settings, and each specialised interface adds its own calls, such as sign-in
 * and tokens for users or file bytes for media. IPublishedService has no members, so the published
 * interfaces expose the same calls as their bases and differ only in the class registered for
 * them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garmerio.Core.Models;

namespace Garmerio.Core.Services
{
    /// <summary>
    /// The entity store for entities of type S and its subtypes. Published services read the published
    /// version of each entity; the others read the latest.
    /// </summary>
    public interface IDataService<S> where S : DataEntity, new()
    {
        /// <summary>
        /// T is bound only to DataEntity, not to S, so the compiler accepts any entity type here;
        /// every parameter after the type has a default, so GetAll&lt;T&gt;() alone compiles.
        /// </summary>
        Task<ListResult<T>> GetAll<T>(List<QueryParameter> queryParameters = null, ListSettings listSettings = null, bool ignoreDeleted = false,
            Guid? parentId = null, Guid? parentVersion = null, string parentProperty = null, Type childType = null,
            string search = null, List<SearchField> searchFields = null, bool includeSearchResults = true, bool loadRelated = false) where T : DataEntity;

        /// <summary>
        /// UserService calls GetById&lt;User&gt;(id, null, 2). The null cannot bind to the int
        /// hierarchyDepth of the other overload, so this one runs with version null and levels 2.
        /// </summary>
        Task<T> GetById<T>(Guid id, Guid? version = null, int levels = 2, RelationshipType relationshipType = RelationshipType.None,
            Type[] includeTypes = null, Type[] excludeTypes = null, bool ignoreDeleted = false) where T : DataEntity;

        /// <summary>
        /// hierarchyDepth has no default, so a call passing only an id resolves to the overload
        /// above.
        /// </summary>
        Task<T> GetById<T>(Guid id, int hierarchyDepth, Type[] includes = null) where T : DataEntity;

        Task<int> GetCount<T>() where T : DataEntity;

        /// <summary>
        /// UserService overrides this to hash the passwords of users reached within depth,
        /// restoring the caller's values afterwards. It throws UniqueFieldConflictException when
        /// another live user has the username.
        /// </summary>
        Task Save<T>(T entity, int depth = 1, Guid? modifiedBy = null, Guid? parentId = null, string parentProperty = null,
            RelationshipType parentRelationship = RelationshipType.OneToMany) where T : DataEntity;

        Task Delete(Guid id, Guid? modifiedBy);

        Task AddToField(Guid id, string field, int amount);

        Task UpdateField(Guid id, string field, object value);

        Task SortChildren(DataEntity entity);

        Task<EntityList<DataEntity>> GetAncestors(Guid id);

        Task<EntityList<DataEntity>> GetContentLineage(Guid id);

        Task<Guid?> GetIdByUrl(string route);

        Task SaveActivity(int activityType, Guid? entityId, Guid? userId);

        /// <summary>
        /// Unlike the other generic methods, T here also needs a parameterless constructor.
        /// </summary>
        Task<T> GetSetting<T>() where T : DataEntity, new();

        void ClearSettingCache(Type settingsType);
    }

    public interface IPublishedService
    {
    }

    public interface IEntityService : IDataService<DataEntity>
    {
        Task<EntityList<UniqueValue<T>>> GetUniqueValues<T>(Type type, string field, string search = null);

        Task<ActivityResult> GetActivity(List<int> types, Type entityType, DateTime? dateFrom, DateTime? dateTo, ActivityInterval interval, Guid? userId);

        Task<ListResult<T>> GetData<T>(bool loadAllData, string fields, string joins = null, string filters = null, string groupby = null,
            string countField = null, string sortby = null, int start = 0, int? total = null);

        Task UpdateReport<T>(List<T> rows);

        Task UpdateLastReportTime(Type reportType);

        Task<EntityList<ReportTime>> GetReportGenerationTimes();

        Task ClearData(Type[] types);

        Task<DataEntity> CloneEntity(Guid id, string name, Guid? parentId, string parentProperty, RelationshipType parentRelationship);

        /// <summary>
        /// Unless given, the child goes under "Children" as a ParentChild relationship with sort
        /// order 9999.
        /// </summary>
        Task AddRelationship(DataEntity parent, DataEntity child, string property = "Children",
            RelationshipType type = RelationshipType.ParentChild, int sortOrder = 9999);

        Task RemoveRelationship(DataEntity parent, DataEntity child);

        Task<EntityList<DataEntity>> GetAllVersions(Guid id);

        Task Undelete(Guid id, Guid? modifiedBy);

        Task DeleteAll(Guid[] ids);

        Task Delete(DataEntity entity);
    }

    public interface IPublishedEntityService : IEntityService, IPublishedService
    {
    }

    public interface IContentService : IDataService<Content>
    {
        Task Publish(Guid id, bool includeDescendants, Guid? modifiedBy);

        Task Publish(DataEntity entity, bool includeDescendants, Guid? modifiedBy);

        Task Unpublish(Guid id, bool includeDescendants, Guid? modifiedBy);

        Task<EntityList<DataEntity>> GetLineage(DataEntity item, DataEntity ancestor);
    }

    public interface IPublishedContentService : IContentService, IPublishedService
    {
    }

    public interface IUserService : IDataService<User>
    {
        Task<T> VerifyToken<T>(Guid token, bool extend = true) where T : User;

        Task<AuthResult<T>> Authenticate<T>(string username, string password, bool trusted = false) where T : User;

        Task<AuthResult<T>> AuthenticateWithToken<T>(Guid token) where T : User;

        Task<bool> EmailInUse(string email, Type userType);

        Task<bool> UsernameInUse(string username);

        Task<T> GetByEmail<T>(string email) where T : User;
    }

    public interface IRoleService : IDataService<Role>
    {
        Task<IEnumerable<T>> GetRolesForToken<T>(Guid token) where T : Role;
    }

    public interface IMediaService : IDataService<Media>
    {
        /// <summary>
        /// Null for an item without an id or filename, or whose file is absent from GetDirectory's
        /// folder.
        /// </summary>
        Task<byte[]> GetFileContents(Media media);

        bool IsImage(Media media);

        /// <summary>
        /// With size and quality both null, the stored bytes return unchanged. A size of 0, or one
        /// at least the original width, keeps the width: size 800 on a 600-pixel image re-encodes
        /// at 600.
        /// </summary>
        Task<byte[]> GetImageContents(Media media, int? size, int? quality);

        /// <summary>
        /// The id is lowercased and joined under the current directory and MediaDirectory.
        /// </summary>
        Task<string> GetDirectory(Guid mediaId);
    }

    public interface ISettingsService
    {
        void Configure(Microsoft.AspNetCore.Builder.IApplicationBuilder app, Microsoft.Extensions.Configuration.IConfiguration configuration);

        string ConnectionString { get; }

        string MediaDirectory { get; }

        string RichtextMediaUrlTemplate { get; }
    }
}
