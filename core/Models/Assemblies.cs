/*
 * Finds the program's own assemblies and scans their public, concrete classes for data, report and
 * settings types. GetAssemblies supplies the array that the three Get methods filter through the
 * shared Types scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Garmerio.Core.Models.Attributes;

namespace Garmerio.Core.Models
{
    /// <summary>
    /// Finds the program's data, report and settings types in its own assemblies.
    /// </summary>
    public static class Assemblies
    {
        public static Assembly[] GetAssemblies()
        {
            // The app domain lists only assemblies already loaded, so the API assembly is loaded
            // first; a failure to load it is ignored.
            try { Assembly.Load("Garmerio.API"); } catch (Exception) { }
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.GetName().Name.StartsWith("Garmerio"))
                .ToArray();
        }

        public static IEnumerable<Type> GetDataTypes(Assembly[] assemblies)
        {
            // Only the exact Content, User and Role types are dropped; their subclasses still
            // count as data types.
            return Types(assemblies).Where(t => t.IsSubclassOf(typeof(DataEntity))
                && t != typeof(Content) && t != typeof(User) && t != typeof(Role)).ToList();
        }

        public static Type[] GetReportTypes(Assembly[] assemblies)
        {
            return Types(assemblies).Where(t => t.GetCustomAttribute<Report>() != null).ToArray();
        }

        public static IEnumerable<Type> GetSettingsTypes(Assembly[] assemblies)
        {
            return Types(assemblies).Where(t => t.GetCustomAttribute<SettingsObject>() != null).ToList();
        }

        private static IEnumerable<Type> Types(Assembly[] assemblies)
        {
            // IsPublic is false for nested types, so only top-level classes pass.
            return assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && t.IsPublic && !t.IsAbstract && !t.IsGenericTypeDefinition);
        }
    }
}
