// Stand-in for Microsoft Dynamics CRM (organization service and Web API) for tests and tries; not the real product.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CrmStandIn;

sealed class WebApi
{
	readonly CrmServer srv; readonly HttpListener l = new();
	public WebApi(CrmServer server) { srv = server; l.Prefixes.Add(server.WebApiUrl.Replace("api/data/v9.2/", "")); }
	Store S => srv.Store;

	public void Start()
	{
		l.Start();
		new Thread(() => { while (l.IsListening) try { var c = l.GetContext(); ThreadPool.QueueUserWorkItem(_ => Handle(c)); } catch { } }) { IsBackground = true }.Start();
	}
	public void Stop() { try { l.Close(); } catch { } }

	// the platform's entity set names: the plural rule, but for user settings
	static string Plural(string n) => n == "usersettings" ? "usersettingscollection" : Regex.IsMatch(n, "[^aeiou]y$") ? n.Substring(0, n.Length - 1) + "ies" : Regex.IsMatch(n, "(s|x|z|ch|sh)$") ? n + "es" : n + "s";

	string Logical(string set) => S.Names.FirstOrDefault(n => Plural(n) == set)
		?? new[] { Regex.Replace(set, "ies$", "y"), Regex.Replace(set, "es$", ""), Regex.Replace(set, "s$", "") }.FirstOrDefault(x => Plural(x) == set) ?? set;

	static void Send(HttpListenerResponse w, int code, string err = null, string msg = null)
	{
		w.StatusCode = code;
		if (err != null)
		{
			var b = Encoding.UTF8.GetBytes(new JObject { ["error"] = new JObject { ["code"] = err, ["message"] = msg } }.ToString(Formatting.None));
			w.ContentType = "application/json"; w.ContentLength64 = b.Length; w.OutputStream.Write(b, 0, b.Length);
		}
		w.Close();
	}

	Entity ToEntity(string name, JObject jo)
	{
		var e = new Entity(name);
		foreach (var p in jo.Properties())
		{
			var (k, v) = (p.Name, p.Value);
			if (k.EndsWith("@odata.bind"))
			{
				var m = Regex.Match((string)v ?? "", @"(\w+)\(['{]?([0-9a-fA-F-]{36})['}]?\)\s*$");
				e[k.Substring(0, k.Length - 11)] = m.Success ? new EntityReference(Logical(m.Groups[1].Value), Guid.Parse(m.Groups[2].Value)) : null;
			}
			else if (k.Contains("@")) continue;
			else if (k.Equals(name + "id", StringComparison.OrdinalIgnoreCase) && Guid.TryParse((string)v, out var id)) e.Id = id;
			else e[k] = v.Type switch
			{
				JTokenType.Integer => (long)v is >= int.MinValue and <= int.MaxValue ? (object)(int)v : (long)v,
				JTokenType.Float => (decimal)v,
				JTokenType.Boolean => (bool)v,
				JTokenType.String => (string)v,
				JTokenType.Null => null,
				_ => v.ToString(Formatting.None)
			};
		}
		return e;
	}

	void Handle(HttpListenerContext c)
	{
		var (q, w) = (c.Request, c.Response);
		try
		{
			if (q.Url.AbsolutePath == new Uri(srv.OrganizationServiceUrl).AbsolutePath + "/web") { srv.Org.Soap(c); return; }
			// Any non-empty Authorization header is accepted here; the platform validates the
			// token and answers 401 when it is invalid.
			if (string.IsNullOrEmpty(q.Headers["Authorization"]))
			{
				w.AddHeader("WWW-Authenticate", "Basic realm=\"crm\"");
				Send(w, 401, "0x80040220", "Authentication required"); return;
			}
			var root = new Uri(srv.WebApiUrl).AbsolutePath; var path = Uri.UnescapeDataString(q.Url.AbsolutePath);
			var m = Regex.Match(path.StartsWith(root) ? path.Substring(root.Length) : "", @"^(\w+)(?:\(['{]?([^)'}]*)['}]?\))?/?$");
			if (!m.Success) { Send(w, 404, "0x80060888", "Resource not found: " + path); return; }
			var set = m.Groups[1].Value; var key = m.Groups[2].Success ? Guid.Parse(m.Groups[2].Value) : (Guid?)null;
			var caller = Guid.TryParse(q.Headers["MSCRMCallerID"], out var g) && g != Guid.Empty ? g : srv.UserId;
			var body = new StreamReader(q.InputStream, Encoding.UTF8).ReadToEnd();
			var jo = string.IsNullOrWhiteSpace(body) ? new JObject()
				: JObject.Load(new JsonTextReader(new StringReader(body)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal });
			// Only POST, PATCH and DELETE on entity sets are served, so a GET answers 405, unlike
			// the platform Web API, which serves queries.
			var verb = q.HttpMethod.ToUpperInvariant();
			if (verb == "POST" && key == null && set == "RecalculatePrice")
			{
				// This action only checks that the record exists and recalculates no price, unlike
				// the platform.
				lock (S.Lock) S.Need((string)jo["entityLogicalName"], Guid.Parse((string)jo["entityId"]));
				Send(w, 204); return;
			}
			var name = Logical(set);
			lock (S.Lock)
			{
				var e = ToEntity(name, jo);
				var exists = key != null && S.Find(name, key.Value) != null;
				if (verb == "POST" && key == null)
				{
					// Duplicate detection here only compares the name attribute with existing
					// records, whereas the platform applies the duplicate detection rules
					// published for the entity.
					if ("false".Equals(q.Headers["MSCRM.SuppressDuplicateDetection"], StringComparison.OrdinalIgnoreCase) && e.Contains("name")
						&& S.Of(name).Any(x => Val.Eq(x.Get("name"), e["name"])))
					{ Send(w, 412, "0x80040333", "A record with matching name already exists (duplicate detection)"); return; }
					key = S.Create(e, caller);
				}
				else if (verb == "PATCH" && key != null)
				{
					if (q.Headers["If-Match"] == "*" && !exists) throw Store.Missing(name, key.Value);
					if (q.Headers["If-None-Match"] == "*" && exists) { Send(w, 412, "0x80040237", "A record with matching key values already exists"); return; }
					e.Id = key.Value;
					if (exists) S.Update(e, caller); else S.Create(e, caller);
				}
				else if (verb == "DELETE" && key != null) { S.Delete(name, key.Value); Send(w, 204); return; }
				else { Send(w, 405, "0x8006088a", "The stand-in does not serve " + verb + " " + path); return; }
			}
			w.AddHeader("OData-EntityId", srv.WebApiUrl + set + "(" + key + ")");
			Send(w, 204);
		}
		catch (FaultException<OrganizationServiceFault> f) { Send(w, f.Detail.ErrorCode == -2147220969 ? 404 : 400, "0x" + f.Detail.ErrorCode.ToString("x8"), f.Detail.Message); }
		catch (Exception e) { try { Send(w, 400, "0x80040203", e.Message); } catch { } }
	}
}
