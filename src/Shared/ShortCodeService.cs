using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Garmerio.API.Models.Settings;
using Garmerio.Core.Models;

namespace Garmerio.Shared.Services
{
    /// <summary>
    /// Fills short codes in text. In e-mails, {Field} is a property of the first entity that has it,
    /// and {Type.Field} a property of the first entity of that type or a subtype (e.g.
    /// {Notification.Title} also matches a Reminder). In report headers, {Course}, {Courses} and the
    /// other ContentNameSettings names become the site's names. Codes that match nothing stay as they
    /// are, for later replacement.
    /// </summary>
    public interface IShortCodeService
    {
        string ReplaceShortCodes(string text, params DataEntity[] entities);

        Dictionary<string, string> GetContentNames(ContentNameSettings nameSettings);

        string ParseContentField(string text, Dictionary<string, string> names);
    }

    public class ShortCodeService : IShortCodeService
    {
        private static readonly Regex ShortCode = new Regex(@"\{(?:([A-Za-z_]\w*)\.)?([A-Za-z_]\w*)\}");

        public string ReplaceShortCodes(string text, params DataEntity[] entities)
        {
            if (string.IsNullOrEmpty(text) || entities == null)
            {
                return text;
            }

            return ShortCode.Replace(text, match =>
            {
                string typeName = match.Groups[1].Success ? match.Groups[1].Value : null;
                foreach (DataEntity entity in entities.Where(e => e != null && (typeName == null || IsOfType(e.GetType(), typeName))))
                {
                    PropertyInfo property = entity.GetType().GetProperty(match.Groups[2].Value,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (property != null && property.GetIndexParameters().Length == 0)
                    {
                        return property.GetValue(entity)?.ToString() ?? string.Empty;
                    }
                }
                return match.Value;
            });
        }

        public Dictionary<string, string> GetContentNames(ContentNameSettings nameSettings)
        {
            nameSettings ??= new ContentNameSettings();
            return typeof(ContentNameSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(p => p.PropertyType == typeof(string))
                .ToDictionary(p => p.Name, p => (string)p.GetValue(nameSettings) ?? p.Name, StringComparer.OrdinalIgnoreCase);
        }

        public string ParseContentField(string text, Dictionary<string, string> names)
        {
            if (string.IsNullOrEmpty(text) || names == null)
            {
                return text;
            }

            return ShortCode.Replace(text, match => !match.Groups[1].Success && names.TryGetValue(match.Groups[2].Value, out string name) ? name : match.Value);
        }

        private static bool IsOfType(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                if (string.Equals(type.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
