using System;

namespace Garmerio.API.Models.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MetaData : Attribute
    {
        /// <summary>
        /// Leaves the type out of lists of its base types.
        /// </summary>
        public bool HideFromLists { get; set; }
    }
}
