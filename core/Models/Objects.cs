using System;
using System.Linq;
using System.Text;
using Garmerio.Core.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Garmerio.Core.Models
{
    /// <summary>
    /// Copies entities and turns them into and out of the posted package: plain UTF-8 JSON whose "$type"
    /// names an entity's concrete class by its short name, where it differs from the declared type.
    /// </summary>
    public static class Objects
    {
        public static T Clone<T>(T item)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };
            return (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(item, typeof(object), settings), typeof(T), settings);
        }

        public static byte[] Package(object item)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(item, typeof(object), PackageSettings));
        }

        public static T UnPackage<T>(byte[] data)
        {
            return (T)JsonConvert.DeserializeObject(Encoding.UTF8.GetString(data), typeof(T), PackageSettings);
        }

        private static JsonSerializerSettings PackageSettings => new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            SerializationBinder = new DataTypeBinder()
        };

        /// <summary>Names the program's own data types by short class name and accepts no other type.</summary>
        private class DataTypeBinder : ISerializationBinder
        {
            public Type BindToType(string assemblyName, string typeName)
            {
                return Database.DataTypes.FirstOrDefault(t => string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new JsonSerializationException("Unknown type: " + typeName);
            }

            public void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                assemblyName = null;
                typeName = serializedType.Name;
            }
        }
    }
}
