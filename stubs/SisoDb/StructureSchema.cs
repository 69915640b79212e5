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
    enum IdKind
    {
        Integer,
        Guid,
        String
    }

    /// <summary>
    /// A stored type: table name = type name; id = its public property Id (int, long, Guid or
    /// string, nullable allowed); an optional Guid property ConcurrencyToken.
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
                    + " can't be stored: it needs a public property Id (int, long, Guid or string) with a setter.");
            }
            idType = Nullable.GetUnderlyingType(idProperty.PropertyType) ?? idProperty.PropertyType;
            if (idType == typeof(int) || idType == typeof(long) || idType == typeof(short)
                || idType == typeof(uint) || idType == typeof(ushort))
            {
                Kind = IdKind.Integer;
            }
            else if (idType == typeof(Guid))
            {
                Kind = IdKind.Guid;
            }
            else if (idType == typeof(string))
            {
                Kind = IdKind.String;
            }
            else
            {
                throw new InvalidOperationException("Type " + type.FullName + " can't be stored: its Id is of type "
                    + idType.Name + "; int, long, Guid or string are supported.");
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

        internal IdKind Kind { get; private set; }

        internal string IdColumnType
        {
            get { return Kind == IdKind.Integer ? "INTEGER" : "TEXT"; }
        }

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
            object converted = value;
            if (value != null && Kind == IdKind.Integer)
            {
                converted = Convert.ChangeType(value, idType, CultureInfo.InvariantCulture);
            }
            idProperty.SetValue(item, converted);
        }

        internal Guid GetToken(object item)
        {
            return (Guid)tokenProperty.GetValue(item);
        }

        internal void SetToken(object item, Guid value)
        {
            tokenProperty.SetValue(item, value);
        }

        /// <summary>
        /// True when the id means "not yet given": 0 or null for integers, Guid.Empty or null for
        /// Guids, null or "" for strings.
        /// </summary>
        internal bool IsUnset(object id)
        {
            if (id == null)
            {
                return true;
            }
            switch (Kind)
            {
                case IdKind.Integer:
                    return Convert.ToInt64(id, CultureInfo.InvariantCulture) == 0;
                case IdKind.Guid:
                    return (Guid)id == Guid.Empty;
                default:
                    return ((string)id).Length == 0;
            }
        }

        /// <summary>
        /// The value stored in the Id column for an id given by a caller: a long for integer ids,
        /// the "D" text form for Guids, the text itself for strings. Null for a null id. Throws
        /// ArgumentException when the id doesn't fit the type's Id.
        /// </summary>
        internal object Key(object id)
        {
            if (id == null)
            {
                return null;
            }
            try
            {
                switch (Kind)
                {
                    case IdKind.Integer:
                        return Convert.ToInt64(id, CultureInfo.InvariantCulture);
                    case IdKind.Guid:
                        if (id is Guid)
                        {
                            return ((Guid)id).ToString("D");
                        }
                        return Guid.Parse(Convert.ToString(id, CultureInfo.InvariantCulture)).ToString("D");
                    default:
                        return Convert.ToString(id, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                throw new ArgumentException("'" + id + "' is not a valid id for " + Name + " (Id is " + idType.Name + ").", "id", e);
            }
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
