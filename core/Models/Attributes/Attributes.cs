using System;

namespace Garmerio.Core.Models.Attributes
{
    /// <summary>A report type: its table is refreshed on this schedule.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class Report : Attribute
    {
        public int RefreshDays { get; set; }
        public int RefreshHours { get; set; }
        public int RefreshMinutes { get; set; }
        public bool RefreshNightly { get; set; }
    }

    /// <summary>A report column in the CSV download.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class Export : Attribute
    {
        public int SortOrder { get; set; }
        public string Header { get; set; }
        public bool UTCDate { get; set; }
        public string Format { get; set; }
    }

    /// <summary>A settings type, read by section.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SettingsObject : Attribute
    {
        public SettingsObject(string section)
        {
            Section = section;
        }

        public string Section { get; set; }
    }

    /// <summary>A type or settings field that only administrators see.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class AdminOnly : Attribute
    {
    }

    /// <summary>An HTML field whose embedded images are saved to the media folder.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RichTextField : Attribute
    {
    }
}
