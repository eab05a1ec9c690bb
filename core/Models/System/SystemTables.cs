using Guid = global::System.Guid;
using DateTime = global::System.DateTime;

namespace Garmerio.Core.Models.System
{
    /// <summary>One row per entity: its type, soft delete and version pointers.</summary>
    public class Status
    {
        public Guid Id { get; set; }
        public Guid EntityId { get; set; }
        public int EntityTypeId { get; set; }
        public bool Deleted { get; set; }
        public Guid? LatestVersion { get; set; }
        public Guid? PublishedVersion { get; set; }
    }

    /// <summary>A link from a parent version's property to a child entity.</summary>
    public class Relationship
    {
        public Guid ParentId { get; set; }
        public Guid ParentVersion { get; set; }
        public Guid ChildId { get; set; }
        public Guid? ChildVersion { get; set; }
        public string ParentProperty { get; set; }
        public int SortOrder { get; set; }
        public Garmerio.Core.Models.RelationshipType RelationshipType { get; set; }
    }

    public class EntityType
    {
        public int EntityTypeId { get; set; }
        public string EntityClass { get; set; }
    }

    public class ActivityLog
    {
        public Guid Id { get; set; }
        public Guid? EntityId { get; set; }
        public Guid? UserId { get; set; }
        public int ActivityType { get; set; }
        public DateTime ActivityDate { get; set; }
    }

    /// <summary>Codes of ActivityLog.ActivityType: 3 a view, 5 a sign-up, 6 a sign-in.</summary>
    public enum ActivityLogType
    {
        UserLogin = 6
    }

    public enum ActivityType
    {
        CompleteArticle = 7
    }
}
