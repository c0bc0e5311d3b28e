// Stand-in for Microsoft Dynamics CRM (organization service and Web API) for tests and tries; not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using static Microsoft.Xrm.Sdk.Query.ConditionOperator;

namespace CrmStandIn;

sealed class Row
{
	public Rec Root; public List<(string Alias, LinkEntity Le, Rec R)> Links = new();
	public Rec Of(string a)
	{
		if (string.IsNullOrEmpty(a)) return Root;
		var l = Links.LastOrDefault(x => x.Alias.Equals(a, StringComparison.OrdinalIgnoreCase));
		return l.Alias != null ? l.R : a.Equals(Root.Name, StringComparison.OrdinalIgnoreCase) ? Root : null;
	}
	public Row With(string a, LinkEntity le, Rec r) { var n = new Row { Root = Root }; n.Links.AddRange(Links); n.Links.Add((a, le, r)); return n; }
}

sealed class Agg { public string Alias, Attr, Kind, Of; }

sealed class Query
{
	readonly Store s;
	public Query(Store store) => s = store;

	public EntityCollection Run(QueryBase qb)
	{
		List<Agg> aggs = null;
		if (qb is FetchExpression fe) qb = Fetch(fe.Query, out aggs);
		if (qb is QueryByAttribute qa)
		{
			var q = new QueryExpression(qa.EntityName) { ColumnSet = qa.ColumnSet, PageInfo = qa.PageInfo };
			for (int i = 0; i < qa.Attributes.Count; i++) q.Criteria.AddCondition(qa.Attributes[i], Equal, qa.Values[i]);
			q.Orders.AddRange(qa.Orders);
			qb = q;
		}
		var qe = qb as QueryExpression ?? throw Store.Fault(-2147220989, "The stand-in does not serve this query type");
		lock (s.Lock) return Exec(qe, aggs);
	}

	EntityCollection Exec(QueryExpression q, List<Agg> aggs)
	{
		var rows = s.Of(q.EntityName).Select(r => new Row { Root = r }).ToList();
		foreach (var le in q.LinkEntities) rows = rows.SelectMany(r => Join(r, le, null)).ToList();
		rows = rows.Where(r => Match(q.Criteria, r)).ToList();
		var res = new EntityCollection { EntityName = q.EntityName };
		if (aggs?.Count > 0)
		{
			var e = new Entity(q.EntityName);
			// Any aggregate other than countcolumn gives the row count, and no grouping is
			// applied. Sum, avg, min and max therefore return counts here, while Dynamics CRM
			// computes them and returns one row per group.
			foreach (var a in aggs) e[a.Alias] = new AliasedValue(q.EntityName, a.Attr, a.Kind == "countcolumn" ? rows.Count(r => r.Of(a.Of)?.Get(a.Attr) != null) : rows.Count);
			res.Entities.Add(e);
			return res;
		}
		IOrderedEnumerable<Row> ord = null;
		var cmp = Comparer<object>.Create((x, y) => x == null ? (y == null ? 0 : -1) : y == null ? 1 : Val.Cmp(x, y) ?? 0);
		foreach (var o in q.Orders)
		{
			Func<Row, object> k = r => r.Of(o.EntityName ?? o.Alias)?.Get(o.AttributeName);
			bool asc = o.OrderType == OrderType.Ascending;
			ord = ord == null ? (asc ? rows.OrderBy(k, cmp) : rows.OrderByDescending(k, cmp)) : asc ? ord.ThenBy(k, cmp) : ord.ThenByDescending(k, cmp);
		}
		var ents = (ord ?? (IEnumerable<Row>)rows).Select(r => Shape(r, q.ColumnSet));
		if (q.Distinct) ents = ents.GroupBy(e => string.Join("|", e.Attributes.OrderBy(a => a.Key).Select(a => a.Key + "=" + Val.Key(a.Value)))).Select(g => g.First());
		var list = ents.ToList();
		// No PagingCookie is set on the result, unlike Dynamics CRM, which returns one when more
		// records follow. Only the page number and the count drive paging here.
		if (q.PageInfo?.Count > 0)
		{
			int n = q.PageInfo.Count, page = Math.Max(1, q.PageInfo.PageNumber);
			res.MoreRecords = list.Count > page * n;
			list = list.Skip((page - 1) * n).Take(n).ToList();
		}
		res.Entities.AddRange(list);
		return res;
	}

	IEnumerable<Row> Join(Row row, LinkEntity le, string parent)
	{
		var p = row.Of(parent); var alias = le.EntityAlias ?? le.LinkToEntityName; var outs = new List<Row>();
		foreach (var m in p == null ? new List<Rec>() : s.Of(le.LinkToEntityName))
		{
			if (!Val.Eq(m.Get(le.LinkToAttributeName), p.Get(le.LinkFromAttributeName)) || !Match(le.LinkCriteria, new Row { Root = m })) continue;
			IEnumerable<Row> rs = new[] { row.With(alias, le, m) };
			foreach (var c in le.LinkEntities) rs = rs.SelectMany(x => Join(x, c, alias)).ToList();
			outs.AddRange(rs);
		}
		if (outs.Count == 0 && le.JoinOperator == JoinOperator.LeftOuter) outs.Add(row.With(alias, le, null));
		return outs;
	}

	static Entity Shape(Row r, ColumnSet cs)
	{
		var e = new Entity(r.Root.Name, r.Root.Id);
		Copy(r.Root, cs, (k, v) => e[k] = v);
		e[r.Root.Name + "id"] = r.Root.Id;
		foreach (var l in r.Links.Where(l => l.R != null)) Copy(l.R, l.Le.Columns, (k, v) => e[l.Alias + "." + k] = new AliasedValue(l.R.Name, k, v));
		// Formatted values come only for option sets and hold the numeric value. Dynamics CRM
		// gives the option's label and also formats money, dates, lookups and booleans.
		foreach (var kv in e.Attributes.ToList())
			if ((kv.Value is AliasedValue av ? av.Value : kv.Value) is var x && (x is OptionSetValue || x is OptionSetValueCollection))
				e.FormattedValues[kv.Key] = x is OptionSetValue o ? o.Value.ToString() : string.Join("; ", ((OptionSetValueCollection)x).Select(o => o.Value));
		return e;
	}

	static void Copy(Rec r, ColumnSet cs, Action<string, object> put)
	{
		foreach (var kv in r.A)
			if (kv.Value != null && cs != null && (cs.AllColumns || cs.Columns.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))) put(kv.Key, kv.Value);
	}

	static bool Match(FilterExpression f, Row r)
	{
		if (f == null) return true;
		var parts = f.Conditions.Select(c => (Func<bool>)(() => Cond(c, r))).Concat(f.Filters.Select(x => (Func<bool>)(() => Match(x, r)))).ToList();
		return parts.Count == 0 || (f.FilterOperator == LogicalOperator.Or ? parts.Any(x => x()) : parts.All(x => x()));
	}

	static bool Cond(ConditionExpression c, Row r)
	{
		var v = r.Of(c.EntityName)?.Get(c.AttributeName);
		var vs = c.Values.SelectMany(x => x is IEnumerable en && x is not string ? en.Cast<object>() : new[] { x }).ToList();
		object a = vs.FirstOrDefault(), b = vs.Skip(1).FirstOrDefault();
		// Operators outside this list throw. Dynamics CRM also serves date operators such as Today
		// and user operators such as EqualUserId.
		return c.Operator switch
		{
			Equal => Val.Eq(v, a),
			NotEqual => v != null && !Val.Eq(v, a),
			ConditionOperator.Like => Like(v, a),
			NotLike => v != null && !Like(v, a),
			GreaterThan => Val.Cmp(v, a) > 0,
			GreaterEqual => Val.Cmp(v, a) >= 0,
			LessThan => Val.Cmp(v, a) < 0,
			LessEqual => Val.Cmp(v, a) <= 0,
			Null => v == null,
			NotNull => v != null,
			In => vs.Any(x => Val.Eq(v, x)),
			NotIn => v != null && !vs.Any(x => Val.Eq(v, x)),
			Between => Val.Cmp(v, a) >= 0 && Val.Cmp(v, b) <= 0,
			NotBetween => v != null && !(Val.Cmp(v, a) >= 0 && Val.Cmp(v, b) <= 0),
			_ => throw Store.Fault(-2147220989, "The stand-in does not serve condition operator " + c.Operator)
		};
	}

	/// <summary>
	/// Only % and _ act as wildcards. Dynamics CRM's like also accepts bracketed character ranges.
	/// </summary>
	static bool Like(object v, object pat) => v != null && pat != null &&
		Regex.IsMatch(Val.Norm(v).ToString(), "^" + Regex.Escape(pat.ToString()).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

	static readonly Dictionary<string, ConditionOperator> Ops = "eq Equal ne NotEqual neq NotEqual like Like not-like NotLike gt GreaterThan ge GreaterEqual lt LessThan le LessEqual null Null not-null NotNull in In not-in NotIn between Between not-between NotBetween"
		.Split(' ').Select((w, i) => (w, i)).GroupBy(x => x.i / 2, x => x.w).ToDictionary(g => g.First(), g => (ConditionOperator)Enum.Parse(typeof(ConditionOperator), g.Last()));

	static string At(XElement x, string n) => x.Attribute(n)?.Value;
	static bool True(XElement x, string n) => At(x, n) is "true" or "1";

	public static QueryExpression Fetch(string xml, out List<Agg> aggs)
	{
		var f = XElement.Parse(xml); var ent = f.Element("entity");
		var q = new QueryExpression(At(ent, "name")) { Distinct = True(f, "distinct") };
		if (At(f, "count") != null) q.PageInfo = new PagingInfo { Count = int.Parse(At(f, "count")), PageNumber = int.Parse(At(f, "page") ?? "1") };
		var ag = new List<Agg>();
		Fill(ent, q.ColumnSet, q.Criteria, q.LinkEntities, null, ag);
		foreach (var o in ent.Elements("order")) q.AddOrder(At(o, "attribute"), True(o, "descending") ? OrderType.Descending : OrderType.Ascending);
		aggs = True(f, "aggregate") ? ag : null;
		return q;
	}

	static void Fill(XElement e, ColumnSet cs, FilterExpression crit, DataCollection<LinkEntity> links, string alias, List<Agg> ag)
	{
		foreach (var a in e.Elements("attribute"))
			if (At(a, "aggregate") != null) ag.Add(new Agg { Alias = At(a, "alias") ?? At(a, "name"), Attr = At(a, "name"), Kind = At(a, "aggregate"), Of = alias });
			else cs.AddColumn(At(a, "name"));
		if (e.Element("all-attributes") != null) cs.AllColumns = true;
		foreach (var x in e.Elements("filter")) crit.AddFilter(Filter(x));
		foreach (var l in e.Elements("link-entity"))
		{
			var le = new LinkEntity(At(e, "name"), At(l, "name"), At(l, "to"), At(l, "from"), At(l, "link-type") == "outer" ? JoinOperator.LeftOuter : JoinOperator.Inner)
			{ EntityAlias = At(l, "alias"), Columns = new ColumnSet() };
			Fill(l, le.Columns, le.LinkCriteria, le.LinkEntities, le.EntityAlias ?? le.LinkToEntityName, ag);
			links.Add(le);
		}
	}

	static FilterExpression Filter(XElement x)
	{
		var f = new FilterExpression(At(x, "type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
		foreach (var c in x.Elements("condition"))
		{
			if (!Ops.TryGetValue(At(c, "operator") ?? "", out var op)) throw Store.Fault(-2147220989, "The stand-in does not serve fetch operator " + At(c, "operator"));
			var vals = c.Elements("value").Select(v => (object)v.Value).ToList();
			if (At(c, "value") != null) vals.Insert(0, At(c, "value"));
			f.Conditions.Add(new ConditionExpression(At(c, "attribute"), op, vals.ToArray()) { EntityName = At(c, "entityname") });
		}
		foreach (var n in x.Elements("filter")) f.AddFilter(Filter(n));
		return f;
	}

	public static string ResultSet(EntityCollection ec) =>
		new XElement("resultset", new XAttribute("morerecords", ec.MoreRecords ? "1" : "0"), ec.Entities.Select(e =>
			new XElement("result", e.Attributes.Where(a => a.Value != null).Select(a => new XElement(a.Key, Val.Norm(a.Value) switch
			{
				Guid g => "{" + g.ToString().ToUpperInvariant() + "}",
				bool b => b ? "1" : "0",
				DateTime d => d.ToString("yyyy-MM-ddTHH:mm:ssZ"),
				decimal m => m.ToString(CultureInfo.InvariantCulture),
				var o => o.ToString()
			}))))).ToString(SaveOptions.DisableFormatting);
}
