using System.Collections.Generic;

namespace Garmerio.Core.Models
{
    /// <summary>Related entities that are saved on their own (relationship rows named by the property).</summary>
    public class EntityList<T> : List<T>
    {
        public EntityList() { }
        public EntityList(IEnumerable<T> items) : base(items) { }
    }

    /// <summary>A single related entity saved on its own.</summary>
    public class EntityItem<T>
    {
        public T Entity { get; set; }
    }

    /// <summary>Entities owned by the parent: saved with it.</summary>
    public class PropertyList<T> : List<T>
    {
        public PropertyList() { }
        public PropertyList(IEnumerable<T> items) : base(items) { }
    }

    /// <summary>A single entity owned by the parent.</summary>
    public class PropertyItem<T>
    {
        public T Entity { get; set; }
    }

    /// <summary>References to entities that are neither saved nor deleted with the parent.</summary>
    public class PointerList<T> : List<T>
    {
        public PointerList() { }
        public PointerList(IEnumerable<T> items) : base(items) { }
    }

    /// <summary>A single reference to an entity that is neither saved nor deleted with the parent.</summary>
    public class PointerItem<T>
    {
        public T Entity { get; set; }
    }
}
