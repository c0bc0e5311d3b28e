/*
 * Holds CRM data in memory: entity names with their Web API entity set names, typed property
 * values, records, request and response bags, paged results and errors. CrmEntity keeps its
 * properties in a case-insensitive dictionary. A record made by CreateReadOnly rejects every
 * setter. MakeWritable copies it into a new writable record and gives each property a new type
 * through a caller-supplied function. The typed getters return a stored value only when it already
 * has the requested type and otherwise return the default, so they never convert.
 * CrmName.PluralValue derives the entity set name from the logical name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Renlerio.MSCrm.Core
{
    /// <summary>The logical name of a CRM entity, with its Web API entity set name.</summary>
    public sealed class CrmName
    {
        /// <summary>
        /// CrmName overrides neither Equals nor ==, so two instances with the same Value are equal
        /// only after the implicit conversion to string.
        /// </summary>
        public static readonly CrmName systemuser = new CrmName("systemuser");
        public static readonly CrmName usersettings = new CrmName("usersettings");
        public static readonly CrmName exp_setting = new CrmName("exp_setting");
        public static readonly CrmName exp_configuration = new CrmName("exp_configuration");
        public static readonly CrmName exp_configurationchunk = new CrmName("exp_configurationchunk");

        /// <summary>
        /// Value is not checked; CrmEntityIdentifier.Null is built with a null Value.
        /// </summary>
        public CrmName(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public string PluralValue
        {
            get
            {
                // A null or empty name is returned unchanged. The usersettings case must come
                // before the "s" rule, which would otherwise give "usersettingses".
                if (string.IsNullOrEmpty(Value)) return Value;
                if (Value == "usersettings") return "usersettingscollection"; // the platform's set name is no plural
                // A trailing "y" after a consonant becomes "ies", so "category" gives
                // "categories", but "survey" keeps its "y" and gives "surveys". Length is checked
                // before indexing, so a lone "y" falls through to "ys".
                if (Value.EndsWith("y") && Value.Length > 1 && "aeiou".IndexOf(Value[Value.Length - 2]) < 0)
                    return Value.Substring(0, Value.Length - 1) + "ies";
                // Sibilant endings take "es", so "address" gives "addresses". Anything else only
                // gains "s", so "systemuser" gives "systemusers" and "exp_configurationchunk"
                // gives "exp_configurationchunks".
                if (new[] { "s", "x", "z", "ch", "sh" }.Any(Value.EndsWith))
                    return Value + "es";
                return Value + "s";
            }
        }

        /// <summary>
        /// A null CrmName converts to a null string rather than throwing.
        /// </summary>
        public static implicit operator string(CrmName name) => name?.Value;

        public override string ToString() => Value;
    }

    /// <summary>
    /// The first group types values read from CRM and the second types values to be written.
    /// MakeWritable's caller maps one to the other, and the setters only ever use the second group.
    /// </summary>
    public enum CrmPropType
    {
        // types of values read from CRM
        String, Bool, DateTime, Decimal, Float, Double, Money, Int, Long, Guid,
        State, Status, PickList, MultiSelect, LookupEntity, BooleanManaged,
        // types of values written to CRM
        CrmBit, CrmString, CrmInt, CrmLong, CrmBool, CrmDateTime, CrmDecimal, CrmFloat, CrmDouble, CrmGuid,
        CrmMoney, CrmPickList, CrmState, CrmStatus, CrmMultiSelect, CrmEntity, CrmCustomer, CrmLookupEntity,
        CrmOwner, CrmBooleanManaged
    }

    public sealed class CrmProperty
    {
        public CrmProperty(string name, CrmPropType dataType, object value, Type actualDataType)
        {
            Name = name;
            DataType = dataType;
            Value = value;
            ActualDataType = actualDataType;
        }

        public string Name { get; }
        public CrmPropType DataType { get; }
        public object Value { get; }

        /// <summary>The .NET type the value had at its source.</summary>
        public Type ActualDataType { get; }

        /// <summary>
        /// Takes value before dataType, unlike the constructor, and passes them on in the
        /// constructor's order.
        /// </summary>
        public static CrmProperty FromSource(string name, object value, CrmPropType dataType, Type actualDataType)
            => new CrmProperty(name, dataType, value, actualDataType);
    }

    /// <summary>An option set value with its label.</summary>
    public sealed class CrmNamedValue
    {
        /// <summary>
        /// A null here means the option set holds no value. Value then reads 0, so check HasValue
        /// first. ToString gives "3 (Active)" for 3 with that label, and an empty string when there
        /// is no value.
        /// </summary>
        private readonly int? _value;

        public CrmNamedValue(int? value, string name)
        {
            _value = value;
            Name = name;
        }

        public bool HasValue => _value.HasValue;
        public int Value => _value.GetValueOrDefault();
        public string Name { get; }

        public override string ToString() => HasValue ? $"{Value} ({Name})" : "";
    }

    public sealed class CrmMultiSelect
    {
        /// <summary>
        /// The values are copied into an array at construction, so later changes to the source
        /// sequence are not seen. A null sequence throws. ToString joins them, so 1 and 3 give
        /// "1,3".
        /// </summary>
        public CrmMultiSelect(IEnumerable<int> values, string name)
        {
            Values = values.ToArray();
            Name = name;
        }

        public IReadOnlyList<int> Values { get; }
        public string Name { get; }

        public override string ToString() => string.Join(",", Values);
    }

    /// <summary>
    /// Both flags can be set after construction; the Web API JSON body carries only Value.
    /// </summary>
    public sealed class CrmBooleanManagedProperty
    {
        public CrmBooleanManagedProperty(string managedPropertyLogicalName)
        {
            ManagedPropertyLogicalName = managedPropertyLogicalName;
        }

        public string ManagedPropertyLogicalName { get; }
        public bool CanBeChanged { get; set; }
        public bool Value { get; set; }
    }

    public sealed class CrmEntityIdentifier
    {
        /// <summary>
        /// This identifier has a CrmName with a null Value and Guid.Empty as Id, so HasId is false
        /// for it.
        /// </summary>
        public static readonly CrmEntityIdentifier Null = new CrmEntityIdentifier(new CrmName(null), Guid.Empty);

        public CrmEntityIdentifier(CrmName logicalName, Guid id, string name = null)
        {
            LogicalName = logicalName;
            Id = id;
            Name = name;
        }

        public CrmName LogicalName { get; }
        public Guid Id { get; }
        public string Name { get; }
        public bool HasId => Id != Guid.Empty;

        /// <summary>
        /// Format "B" puts braces around the GUID.
        /// </summary>
        public override string ToString() => $"{LogicalName} {Id:B}";
    }

    public sealed class CrmRelatedEntitySet
    {
        public CrmRelatedEntitySet(CrmName relatedEntityName, string relationshipName, IEnumerable<CrmEntity> relatedCrmEntities)
        {
            RelatedEntityName = relatedEntityName;
            RelationshipName = relationshipName;
            // The related records are copied into a new list at construction.
            RelatedCrmEntities = relatedCrmEntities.ToList();
        }

        public CrmName RelatedEntityName { get; }
        public string RelationshipName { get; }
        public IReadOnlyList<CrmEntity> RelatedCrmEntities { get; }
    }

    /// <summary>A CRM record: read-only as read from CRM, writable when built to be saved.</summary>
    public sealed class CrmEntity
    {
        /// <summary>
        /// Keys ignore case, so "Name" and "name" are one property and the later write replaces the
        /// earlier.
        /// </summary>
        private readonly Dictionary<string, CrmProperty> _props = new Dictionary<string, CrmProperty>(StringComparer.OrdinalIgnoreCase);

        public CrmEntity(CrmName name) : this(name, Guid.Empty)
        {
        }

        public CrmEntity(CrmName name, Guid id)
        {
            Name = name;
            Id = id;
        }

        public CrmName Name { get; }
        public Guid Id { get; private set; }
        /// <summary>
        /// A record counts as new until UpdateId gives it a non-empty Id.
        /// </summary>
        public bool IsNew => Id == Guid.Empty;
        public bool IsReadOnly { get; private set; }
        /// <summary>
        /// IsReadOnly does not guard this list, so items can be added to it on any record.
        /// </summary>
        public List<CrmRelatedEntitySet> RelatedEntites { get; } = new List<CrmRelatedEntitySet>();

        /// <summary>
        /// For example, "account" gives "accountid".
        /// </summary>
        public static string CalcKeyPropertyName(string logicalName) => logicalName + "id";

        public static CrmEntity CreateReadOnly(CrmName name, Guid id, IEnumerable<CrmProperty> props)
        {
            var entity = new CrmEntity(name, id);
            foreach (var prop in props)
            {
                // This writes the dictionary directly, bypassing set() and its read-only check.
                // For duplicate names, the last property wins.
                entity._props[prop.Name] = prop;
            }
            entity.IsReadOnly = true;
            return entity;
        }

        /// <summary>A writable copy whose properties take the types that <paramref name="targetType"/> gives.</summary>
        public CrmEntity MakeWritable(Func<CrmProperty, CrmPropType> targetType)
        {
            // The copy starts writable and empty of related sets. Each property keeps its value
            // object and ActualDataType and takes only the new CrmPropType.
            var entity = new CrmEntity(Name, Id);
            foreach (var prop in _props.Values)
            {
                entity._props[prop.Name] = new CrmProperty(prop.Name, targetType(prop), prop.Value, prop.ActualDataType);
            }
            return entity;
        }

        /// <summary>
        /// This is a live view of the dictionary; adding a property while enumerating it throws.
        /// </summary>
        public IEnumerable<CrmProperty> EnumProperties() => _props.Values;

        /// <summary>
        /// This is allowed on read-only records too. Setting a non-empty Id makes IsNew false.
        /// </summary>
        public void UpdateId(Guid id) => Id = id;

        public CrmEntityIdentifier GetIdentifier() => new CrmEntityIdentifier(Name, Id);

        public string ToDiagString()
        {
            // The output has one header line, then one line per property, such as "  name
            // [CrmString]: Alpha".
            var sb = new StringBuilder().AppendLine($"{Name} ({Id})");
            foreach (var prop in _props.Values)
            {
                sb.AppendLine($"  {prop.Name} [{prop.DataType}]: {prop.Value}");
            }
            return sb.ToString();
        }

        // getters

        public string GetString(string name, string defaultValue = null) => get(name, defaultValue);
        /// <summary>
        /// These getters cast nothing: a stored long asked for through GetInt yields defaultValue.
        /// A property stored as null also yields defaultValue, because null never matches the type
        /// test.
        /// </summary>
        public int? GetInt(string name, int? defaultValue = null) => get(name, defaultValue);
        public bool? GetBoolean(string name, bool? defaultValue = null) => get(name, defaultValue);
        public Guid? GetGuid(string name, Guid? defaultValue = null) => get(name, defaultValue);
        public CrmEntityIdentifier GetLookup(string name, CrmEntityIdentifier defaultValue = null) => get(name, defaultValue);
        public CrmEntityIdentifier GetOwner(string name, CrmEntityIdentifier defaultValue = null) => get(name, defaultValue);

        /// <summary>
        /// If no Guid is stored under name, the record's own Id is returned, but only for the key
        /// name and only when the record is not new. For an "account" record with an Id,
        /// GetKey("AccountId") returns that Id even without an accountid property.
        /// </summary>
        public Guid? GetKey(string name)
            => get<Guid?>(name, null) ?? (string.Equals(name, CalcKeyPropertyName(Name), StringComparison.OrdinalIgnoreCase) && !IsNew ? Id : (Guid?)null);

        /// <summary>
        /// Only a CrmNamedValue counts here. One without a value, or a plain int stored under that
        /// name, gives defaultValue.
        /// </summary>
        public int? GetPicklist(string name, int? defaultValue)
        {
            var value = get<CrmNamedValue>(name, null);
            return value != null && value.HasValue ? value.Value : defaultValue;
        }

        private T get<T>(string name, T defaultValue)
            => _props.TryGetValue(name, out var prop) && prop.Value is T value ? value : defaultValue;

        // setters

        public void SetString(string name, string value) => set(name, CrmPropType.CrmString, value, typeof(string));
        /// <summary>
        /// A null value is stored as such, with type CrmInt, so GetInt on it returns the default.
        /// </summary>
        public void SetInt(string name, int? value) => set(name, CrmPropType.CrmInt, value, typeof(int));
        public void SetKey(string name, Guid value) => set(name, CrmPropType.CrmGuid, value, typeof(Guid));
        public void SetLookup(string name, CrmEntityIdentifier value) => set(name, CrmPropType.CrmLookupEntity, value, typeof(CrmEntityIdentifier));
        public void SetOwner(string name, CrmEntityIdentifier value) => set(name, CrmPropType.CrmOwner, value, typeof(CrmEntityIdentifier));

        /// <summary>
        /// Every setter goes through here, so a record from CreateReadOnly throws on any set. A
        /// property of the same name, in any case, is replaced.
        /// </summary>
        private void set(string name, CrmPropType type, object value, Type actualType)
        {
            if (IsReadOnly)
                throw new InvalidOperationException($"Unable to set '{name}'; the CrmEntity is read-only.");
            _props[name] = new CrmProperty(name, type, value, actualType);
        }
    }

    /// <summary>Named values of a request or response.</summary>
    public abstract class CrmPropertyBag
    {
        /// <summary>
        /// Names are compared with case. Get throws KeyNotFoundException for a missing name and
        /// InvalidCastException when the stored value is not a T.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public T Get<T>(string name) => (T)_values[name];

        public void InternalSet(string name, object value) => _values[name] = value;

        public IEnumerable<KeyValuePair<string, object>> EnumProperties() => _values;
    }

    public sealed class CrmRequest : CrmPropertyBag
    {
        public CrmRequest(string requestName)
        {
            RequestName = requestName;
        }

        public string RequestName { get; }
    }

    public sealed class CrmResponse : CrmPropertyBag
    {
        public CrmResponse(string responseName)
        {
            ResponseName = responseName;
        }

        public string ResponseName { get; }
    }

    public sealed class CrmExecuteMultipleSettings
    {
        public bool ContinueOnError { get; set; }
        /// <summary>
        /// Responses are returned by default, while ContinueOnError starts false.
        /// </summary>
        public bool ReturnResponses { get; set; } = true;
    }

    public class CrmExecuteMultipleResponseItem
    {
        public CrmExecuteMultipleResponseItem(int requestIndex, CrmResponse response)
        {
            RequestIndex = requestIndex;
            Response = response;
        }

        public int RequestIndex { get; }
        public CrmResponse Response { get; }
    }

    public sealed class CrmExecuteTransactionResponseItem : CrmExecuteMultipleResponseItem
    {
        public CrmExecuteTransactionResponseItem(int requestIndex, CrmResponse response) : base(requestIndex, response)
        {
        }
    }

    public sealed class CrmEntityPage
    {
        public CrmEntityPage(CrmEntity[] entities, bool moreRecords, string pagingCookie, int totalRecordCount)
        {
            Entities = entities;
            MoreRecords = moreRecords;
            PagingCookie = pagingCookie;
            TotalRecordCount = totalRecordCount;
        }

        public CrmEntity[] Entities { get; }
        public bool MoreRecords { get; }
        public string PagingCookie { get; }
        public int TotalRecordCount { get; }
    }

    public class CrmException : Exception
    {
        public CrmException(string message) : base(message)
        {
        }

        public CrmException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
