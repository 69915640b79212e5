// Stand-in for SisoDb (not served as a package): a document store kept in SQLite. This file holds
// what the store knows of a stored type (its table, Id and ConcurrencyToken) and its JSON
// serialization (Newtonsoft).

using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace SisoDb
{
    /// <summary>
    /// A stored type: table name = type name; id = its public property Id (int or long); an
    /// optional Guid property ConcurrencyToken.
    /// </summary>
    sealed class StructureSchema
    {
        static readonly ConcurrentDictionary<Type, StructureSchema> Cache = new ConcurrentDictionary<Type, StructureSchema>();

        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            // A null member is not written, so reading the document back leaves what the type's
            // constructor creates (an empty list rather than null).
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new DocumentContractResolver()
        };

        readonly PropertyInfo idProperty;
        readonly Type idType;
        readonly PropertyInfo tokenProperty;

        StructureSchema(Type type)
        {
            Type = type;
            Name = type.Name;
            QuotedName = "\"" + Name.Replace("\"", "\"\"") + "\"";

            idProperty = type.GetProperty("Id", BindingFlags.Public | BindingFlags.Instance);
            if (idProperty == null || !idProperty.CanRead || idProperty.GetSetMethod(true) == null)
            {
                throw new InvalidOperationException("Type " + type.FullName
                    + " can't be stored: it needs a public property Id (int or long) with a setter.");
            }
            idType = idProperty.PropertyType;
            if (idType != typeof(int) && idType != typeof(long))
            {
                throw new InvalidOperationException("Type " + type.FullName + " can't be stored: its Id is of type "
                    + idType.Name + "; int or long are supported.");
            }

            PropertyInfo token = type.GetProperty("ConcurrencyToken", BindingFlags.Public | BindingFlags.Instance);
            if (token != null && token.PropertyType == typeof(Guid) && token.GetSetMethod(true) != null)
            {
                tokenProperty = token;
            }
        }

        internal static StructureSchema For(Type type)
        {
            return Cache.GetOrAdd(type, t => new StructureSchema(t));
        }

        internal Type Type { get; private set; }

        internal string Name { get; private set; }

        internal string QuotedName { get; private set; }

        internal bool HasConcurrencyToken
        {
            get { return tokenProperty != null; }
        }

        internal object GetId(object item)
        {
            return idProperty.GetValue(item);
        }

        internal void SetId(object item, object value)
        {
            idProperty.SetValue(item, Convert.ChangeType(value, idType, CultureInfo.InvariantCulture));
        }

        internal void SetToken(object item, Guid value)
        {
            tokenProperty.SetValue(item, value);
        }

        /// <summary>
        /// True when the id means "not yet given": 0.
        /// </summary>
        internal bool IsUnset(object id)
        {
            return Convert.ToInt64(id, CultureInfo.InvariantCulture) == 0;
        }

        /// <summary>
        /// The value stored in the Id column for an id given by a caller (a long). Null for a null
        /// id.
        /// </summary>
        internal object Key(object id)
        {
            return id == null ? null : (object)Convert.ToInt64(id, CultureInfo.InvariantCulture);
        }

        internal string Serialize(object item)
        {
            return JsonConvert.SerializeObject(item, Type, JsonSettings);
        }

        internal object Deserialize(string json)
        {
            return JsonConvert.DeserializeObject(json, Type, JsonSettings);
        }
    }

    /// <summary>
    /// Public properties round-trip even with a non-public setter; a settable property is replaced
    /// on reading (so lists a constructor fills are not appended to), a get-only collection is
    /// filled in place.
    /// </summary>
    sealed class DocumentContractResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            PropertyInfo info = member as PropertyInfo;
            if (info != null && !property.Writable && info.GetSetMethod(true) != null)
            {
                property.Writable = true;
            }
            if (property.Writable)
            {
                property.ObjectCreationHandling = ObjectCreationHandling.Replace;
            }
            return property;
        }
    }
}
