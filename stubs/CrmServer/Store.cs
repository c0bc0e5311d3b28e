// Stand-in for Microsoft Dynamics CRM (organization service and Web API) for tests and tries; not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;

namespace CrmStandIn;

sealed class Rec
{
	public string Name; public Guid Id; public long Seq;
	public Dictionary<string, object> A = new(StringComparer.OrdinalIgnoreCase);
	public object Get(string a) => a != null && A.TryGetValue(a, out var v) ? v : null;
}

sealed class Store
{
	public readonly object Lock = new();
	readonly Dictionary<string, Dictionary<Guid, Rec>> all = new(StringComparer.OrdinalIgnoreCase);
	long seq; DateTime last;

	public static FaultException<OrganizationServiceFault> Fault(int code, string msg) =>
		new(new OrganizationServiceFault { ErrorCode = code, Message = msg, Timestamp = DateTime.UtcNow }, new FaultReason(msg));
	public static FaultException<OrganizationServiceFault> Missing(string name, Guid id) => Fault(-2147220969, name + " With Id = " + id + " Does Not Exist");

	public List<string> Names { get { lock (Lock) return all.Keys.ToList(); } }
	public List<Rec> Of(string name) => name != null && all.TryGetValue(name, out var d) ? d.Values.OrderBy(r => r.Seq).ToList() : new();
	public Rec Find(string name, Guid id) => name != null && all.TryGetValue(name, out var d) && d.TryGetValue(id, out var r) ? r : null;
	public Rec Need(string name, Guid id) => Find(name, id) ?? throw Missing(name, id);
	DateTime Now() { var t = DateTime.UtcNow; return last = t > last ? t : last.AddMilliseconds(1); }

	/// <summary>
	/// Any entity name and attribute is stored as given, with no metadata behind it; the platform
	/// rejects an entity or attribute that its metadata does not define.
	/// </summary>
	public Guid Create(Entity e, Guid caller)
	{
		lock (Lock)
		{
			var key = e.LogicalName + "id";
			var id = e.Id != Guid.Empty ? e.Id : e.Attributes.TryGetValue(key, out var k) && k is Guid g && g != Guid.Empty ? g : Guid.NewGuid();
			if (Find(e.LogicalName, id) != null) throw Fault(-2147220937, "Cannot insert duplicate key: " + e.LogicalName + " " + id);
			var r = new Rec { Name = e.LogicalName, Id = id, Seq = ++seq };
			foreach (var kv in e.Attributes) r.A[kv.Key] = kv.Value;
			var now = Now(); var by = new EntityReference("systemuser", caller);
			r.A[key] = id; r.A["createdon"] = r.A["modifiedon"] = now; r.A["createdby"] = r.A["modifiedby"] = by;
			if (r.Get("ownerid") == null) r.A["ownerid"] = by;
			if (!all.ContainsKey(r.Name)) all[r.Name] = new();
			all[r.Name][id] = r;
			foreach (var c in e.RelatedEntities.SelectMany(x => x.Value.Entities)) { c[e.LogicalName + "id"] = new EntityReference(e.LogicalName, id); Create(c, caller); }
			return id;
		}
	}

	public void Update(Entity e, Guid caller)
	{
		lock (Lock)
		{
			var key = e.LogicalName + "id";
			var r = Need(e.LogicalName, e.Id != Guid.Empty ? e.Id : e.GetAttributeValue<Guid>(key));
			// a lookup takes only a reference (or null), as the platform's typed attributes do
			var wrong = e.Attributes.FirstOrDefault(kv => r.Get(kv.Key) is EntityReference && kv.Value is not (null or EntityReference)).Value;
			if (wrong != null) throw Fault(-2147220989, "Incorrect attribute value type " + wrong.GetType().FullName);
			foreach (var kv in e.Attributes) if (!kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) r.A[kv.Key] = kv.Value;
			r.A["modifiedon"] = Now(); r.A["modifiedby"] = new EntityReference("systemuser", caller);
		}
	}

	// Runs f as one transaction: on failure every record is put back as it was.
	public T Atomic<T>(Func<T> f)
	{
		lock (Lock)
		{
			var saved = all.ToDictionary(d => d.Key, d => d.Value.ToDictionary(x => x.Key, x => new Rec { Name = x.Value.Name, Id = x.Value.Id, Seq = x.Value.Seq, A = new(x.Value.A, StringComparer.OrdinalIgnoreCase) }));
			try { return f(); }
			catch { all.Clear(); foreach (var d in saved) all[d.Key] = d.Value; throw; }
		}
	}

	public void Delete(string name, Guid id) { lock (Lock) all[Need(name, id).Name].Remove(id); }

	public void Associate(EntityReference t, Relationship rel, EntityReferenceCollection others, bool add, Guid caller)
	{
		lock (Lock)
		{
			var n = rel.SchemaName == "systemuserroles_association" ? "systemuserroles" : rel.SchemaName;
			Need(t.LogicalName, t.Id);
			foreach (var o in others)
			{
				Need(o.LogicalName, o.Id);
				var rows = Of(n).Where(r => Val.Eq(r.Get(t.LogicalName + "id"), t.Id) && Val.Eq(r.Get(o.LogicalName + "id"), o.Id)).ToList();
				if (add && rows.Count == 0) Create(new Entity(n) { [t.LogicalName + "id"] = t.Id, [o.LogicalName + "id"] = o.Id }, caller);
				if (!add) foreach (var r in rows) all[n].Remove(r.Id);
			}
		}
	}
}

static class Val
{
	public static object Norm(object v) => v switch
	{
		null => null,
		AliasedValue a => Norm(a.Value),
		EntityReference r => r.Id,
		OptionSetValue o => (decimal)o.Value,
		Money m => m.Value,
		DateTime d => d.ToUniversalTime(),
		Guid or string or bool => v,
		IConvertible c and not Enum => c.ToDecimal(CultureInfo.InvariantCulture),
		_ => v.ToString()
	};

	static object As(object v, object like)
	{
		if (v is not string s || like is string) return v;
		var ci = CultureInfo.InvariantCulture;
		return like switch
		{
			Guid => Guid.TryParse(s, out var g) ? g : s,
			decimal => decimal.TryParse(s, NumberStyles.Any, ci, out var d) ? d : s,
			DateTime => DateTime.TryParse(s, ci, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : s,
			bool => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
			_ => s
		};
	}

	public static int? Cmp(object a, object b)
	{
		a = Norm(a); b = Norm(b);
		if (a == null || b == null) return null;
		a = As(a, b); b = As(b, a);
		if (a is string x && b is string y) return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
		return a.GetType() == b.GetType() ? ((IComparable)a).CompareTo(b) : null;
	}

	public static bool Eq(object a, object b) => Cmp(a, b) == 0;
	public static string Key(object v) => Norm(v) is object n ? (n is string s ? s.ToLowerInvariant() : n is DateTime d ? d.Ticks.ToString() : n.ToString()) : "\0";
}
