using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Garmerio.Core.Models
{
    /// <summary>
    /// The root of every persisted type: one row per saved version, one Status row per entity.
    /// </summary>
    public class DataEntity
    {
        public Guid? Id { get; set; }
        public Guid? Version { get; set; }
        public DateTime LastUpdated { get; set; }
        public DateTime? DateCreated { get; set; }
        public int SortOrder { get; set; }

        /// <summary>
        /// Columns a query selected besides the entity's own (QueryParameter.SelectFields); a missing key reads as null.
        /// </summary>
        public FieldValues AdditionalFields { get; set; } = new FieldValues();

        public override bool Equals(object obj)
        {
            return obj is DataEntity other && Id.HasValue ? other.Id == Id : ReferenceEquals(this, obj);
        }

        public override int GetHashCode()
        {
            return Id.HasValue ? Id.Value.GetHashCode() : base.GetHashCode();
        }
    }

    public class FieldValues : Dictionary<string, object>
    {
        public new object this[string key]
        {
            get { return TryGetValue(key, out object value) ? value : null; }
            set { base[key] = value; }
        }
    }

    public class Content : DataEntity
    {
        public string Name { get; set; }
    }

    public class User : DataEntity
    {
        public string Username { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public EntityList<Role> Roles { get; set; } = new EntityList<Role>();
    }

    public class Role : DataEntity
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A stored file: its bytes are in the media folder under the item's Id (and file name).
    /// </summary>
    public class Media : DataEntity
    {
        public string Name { get; set; }
        public string Filename { get; set; }
        public string MimeType { get; set; }
    }
}
