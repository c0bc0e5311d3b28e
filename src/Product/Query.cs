/*
 * Describes queries independently of the SDK call that will run them. The first namespace mirrors
 * the SDK query expression: column sets, paging, ordering, conditions and filters that nest to any
 * depth, joined link entities, and two query shapes, one full and one matching attribute values.
 * Filters reuse the SDK's LogicalOperator directly. The second namespace models SimpleQuery, a
 * FetchXML source with a page, criteria and sort laid over it, along with the helpers that format
 * condition values for FetchXML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xrm.Sdk.Query;

namespace Renlerio.MSCrm.Core.Query
{
    public sealed class CrmColumnSet
    {
        /// <summary>
        /// Built with no columns, so Columns is an empty array. Every query's ColumnSet defaults to
        /// this one shared instance. Passing a single null gives a null Columns, not an empty
        /// array.
        /// </summary>
        public static readonly CrmColumnSet All = new CrmColumnSet();

        public CrmColumnSet(params string[] columns)
        {
            Columns = columns;
        }

        public string[] Columns { get; }
    }

    public sealed class CrmPagingInfo
    {
        public int Count { get; set; }
        public int PageNumber { get; set; }
        public string PagingCookie { get; set; }
        public bool ReturnTotalRecordCount { get; set; }
    }

    public enum CrmOrderType
    {
        Ascending,
        Descending
    }

    public sealed class CrmOrderExpression
    {
        public CrmOrderExpression(string attributeName, CrmOrderType orderType)
        {
            AttributeName = attributeName;
            OrderType = orderType;
        }

        public string AttributeName { get; }
        public CrmOrderType OrderType { get; }
    }

    /// <summary>Condition operators; named as the SDK's, to which they convert by name.</summary>
    public enum CrmConditionOperator
    {
        Equal, NotEqual, GreaterThan, GreaterEqual, LessThan, LessEqual, Like, NotLike, In, NotIn, Between, NotBetween, Null, NotNull
    }

    public sealed class CrmConditionExpression
    {
        /// <summary>
        /// params collects the values: In with three values gives a three-element array, and Null
        /// with none gives an empty one.
        /// </summary>
        public CrmConditionExpression(string attributeName, CrmConditionOperator @operator, params object[] values)
        {
            AttributeName = attributeName;
            Operator = @operator;
            Values = values;
        }

        public string AttributeName { get; }
        public CrmConditionOperator Operator { get; }
        public object[] Values { get; }
    }

    public sealed class CrmFilterExpression
    {
        /// <summary>
        /// And is the default. The condition and sub-filter lists start empty and can be filled to
        /// any depth, since a filter can hold further filters.
        /// </summary>
        public CrmFilterExpression(LogicalOperator filterOperator = LogicalOperator.And)
        {
            FilterOperator = filterOperator;
        }

        public LogicalOperator FilterOperator { get; }
        public List<CrmConditionExpression> Conditions { get; } = new List<CrmConditionExpression>();
        public List<CrmFilterExpression> Filters { get; } = new List<CrmFilterExpression>();
    }

    /// <summary>Join operators; named as the SDK's, to which they convert by name.</summary>
    public enum CrmJoinOperator
    {
        Inner,
        LeftOuter
    }

    public sealed class CrmLinkEntity
    {
        public string LinkFromEntityName { get; set; }
        public string LinkToEntityName { get; set; }
        public string LinkFromAttributeName { get; set; }
        public string LinkToAttributeName { get; set; }
        public CrmJoinOperator JoinOperator { get; set; }
        public CrmColumnSet Columns { get; set; }
        public string EntityAlias { get; set; }
        public CrmFilterExpression LinkCriteria { get; set; }
        /// <summary>
        /// Nested joins start as an empty array, which is fixed in size, so adding a join means
        /// assigning a new array.
        /// </summary>
        public CrmLinkEntity[] LinkEntities { get; set; } = new CrmLinkEntity[0];
    }

    public abstract class CrmQueryBase
    {
        protected CrmQueryBase(string entityName)
        {
            EntityName = entityName;
        }

        public string EntityName { get; }
        public CrmColumnSet ColumnSet { get; set; } = CrmColumnSet.All;
        /// <summary>
        /// Null by default, so no paging is given unless set.
        /// </summary>
        public CrmPagingInfo PageInfo { get; set; }
        public List<CrmOrderExpression> Orders { get; } = new List<CrmOrderExpression>();
    }

    public sealed class CrmQueryExpression : CrmQueryBase
    {
        public CrmQueryExpression(string entityName) : base(entityName)
        {
        }

        public bool Distinct { get; set; }
        public bool NoLock { get; set; }
        public CrmFilterExpression Criteria { get; set; }
        public CrmLinkEntity[] LinkEntities { get; set; } = new CrmLinkEntity[0];
    }

    public sealed class CrmQueryByAttribute : CrmQueryBase
    {
        /// <summary>
        /// A list of pairs keeps insertion order and allows the same attribute twice. The example
        /// adds ("name", "Contoso Ltd").
        /// </summary>
        private readonly List<(string First, object Second)> _attributes = new List<(string First, object Second)>();

        public CrmQueryByAttribute(string entityName) : base(entityName)
        {
        }

        public void AddAttributeValue(string attributeName, object value) => _attributes.Add((attributeName, value));

        /// <summary>
        /// Hands out the list itself, not a copy, so adding a value while enumerating throws
        /// InvalidOperationException.
        /// </summary>
        public IEnumerable<(string First, object Second)> EnumAttributes() => _attributes;
    }
}

namespace Renlerio.MPC.Common.Integration.Query
{
    public enum ConditionOperator
    {
        /// <summary>
        /// The date-only operators must stay last, because IsDateOnlyOperator treats On and every
        /// later member as date-only; a new general operator belongs before On.
        /// </summary>
        Equal, NotEqual, GreaterThan, GreaterEqual, LessThan, LessEqual, Like, NotLike, BeginsWith, Contains, DoesNotContain,
        Between, NotBetween, Null, NotNull,
        // date-only operators
        On, NotOn, Before, After, OnOrBefore, OnOrAfter, DateBetween, DateNotBetween
    }

    public enum BaseValueType
    {
        String,
        Number,
        DateTime
    }

    public sealed class Condition
    {
        public Condition(string attributeName, ConditionOperator @operator, BaseValueType baseValueType, params object[] values)
        {
            AttributeName = attributeName;
            Operator = @operator;
            BaseValueType = baseValueType;
            Values = values;
        }

        public string AttributeName { get; }
        public ConditionOperator Operator { get; }
        public BaseValueType BaseValueType { get; }
        public IReadOnlyList<object> Values { get; }
    }

    public sealed class Filter
    {
        public List<Condition> Conditions { get; } = new List<Condition>();
        public List<Filter> Filters { get; } = new List<Filter>();
        public bool HasConditions => Conditions.Count > 0;
        public bool HasFilters => Filters.Count > 0;
    }

    public sealed class Order
    {
        public enum OrderDirection
        {
            Ascending,
            Descending
        }

        public Order(string columnName, OrderDirection direction)
        {
            ColumnName = columnName;
            Direction = direction;
        }

        public string ColumnName { get; }
        public OrderDirection Direction { get; }
    }

    /// <summary>A FetchXML query with a page, criteria and sort laid over it.</summary>
    public sealed class SimpleQuery
    {
        public SimpleQuery(string source)
        {
            Source = source;
        }

        public string Source { get; }
        public int Page { get; set; } = 1;
        public int RecordsPerPage { get; set; } = 50;
        public object PagingToken { get; set; }
        public Filter Criteria { get; set; }
        public List<Order> Sort { get; } = new List<Order>();
        /// <summary>
        /// False when Criteria is null or empty. A filter holding no conditions but one empty
        /// sub-filter still counts as having criteria.
        /// </summary>
        public bool HasCriteria => Criteria != null && (Criteria.HasConditions || Criteria.HasFilters);
        public bool HasSort => Sort.Count > 0;
    }

    public static class SimpleQueryToFetchXmlUtility
    {
        /// <summary>
        /// Relies on the enum order: On through DateNotBetween give true, and NotNull or any
        /// earlier member give false.
        /// </summary>
        public static bool IsDateOnlyOperator(ConditionOperator op) => op >= ConditionOperator.On;

        /// <summary>
        /// Null stays null. A DateTime with a DateTime base type keeps only its year-month-day, and
        /// its time is dropped. Everything else goes through the invariant culture: 1.5 gives
        /// "1.5", and a DateTime under the String base type keeps its time.
        /// </summary>
        public static string PrepConditionValue(object value, BaseValueType baseValueType)
        {
            if (value == null) return null;
            if (baseValueType == BaseValueType.DateTime && value is DateTime date)
                return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
