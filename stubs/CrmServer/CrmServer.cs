// Stand-in for Microsoft Dynamics CRM (organization service and Web API) for tests and tries; not the real product.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace CrmStandIn;

public sealed class CrmServer : IDisposable
{
	internal readonly Store Store = new();
	internal readonly OrgService Org;
	WebApi api;

	public CrmServer(int port)
	{
		OrganizationServiceUrl = "http://127.0.0.1:" + port + "/XRMServices/2011/Organization.svc";
		WebApiUrl = "http://127.0.0.1:" + port + "/api/data/v9.2/";
		Org = new OrgService(this);
	}

	public string OrganizationServiceUrl { get; }
	public string WebApiUrl { get; }
	public Guid UserId { get; } = Guid.NewGuid();
	public Guid BusinessUnitId { get; } = Guid.NewGuid();
	public Guid OrganizationId { get; } = Guid.NewGuid();

	public static int FreePort()
	{
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
		return p;
	}

	public void Start()
	{
		Store.Create(new Entity("organization", OrganizationId) { ["name"] = "StandIn" }, UserId);
		Store.Create(new Entity("businessunit", BusinessUnitId) { ["name"] = "StandIn", ["organizationid"] = new EntityReference("organization", OrganizationId) }, UserId);
		Store.Create(new Entity("systemuser", UserId)
		{
			["fullname"] = "Stand-in User", ["domainname"] = "STANDIN\\user", ["accessmode"] = new OptionSetValue(0), ["isdisabled"] = false,
			["organizationid"] = OrganizationId, ["businessunitid"] = new EntityReference("businessunit", BusinessUnitId)
		}, UserId);
		Store.Create(new Entity("usersettings", UserId) { ["timezonecode"] = 85, ["localeid"] = 1033, ["uilanguageid"] = 1033 }, UserId);
		Store.Create(new Entity("timezonedefinition") { ["timezonecode"] = 85, ["standardname"] = "GMT Standard Time" }, UserId);
		api = new WebApi(this);
		api.Start();
	}

	public void Dispose() { api?.Stop(); api = null; }
}

static class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 1 || !int.TryParse(args[0], out var port)) { Console.Error.WriteLine("usage: CrmServer <port>"); return 2; }
		var stop = new ManualResetEvent(false);
		Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
		using var srv = new CrmServer(port);
		srv.Start();
		Console.WriteLine("Organization service: " + srv.OrganizationServiceUrl + "\nWeb API: " + srv.WebApiUrl);
		stop.WaitOne();
		return 0;
	}
}

sealed class OrgService : IOrganizationService
{
	readonly CrmServer srv;
	public OrgService(CrmServer server) => srv = server;
	Store S => srv.Store;

	const string Ns = "http://schemas.microsoft.com/xrm/2011/Contracts";
	static readonly ContractDescription Cd = ContractDescription.GetContract(typeof(IOrganizationService));
	[ThreadStatic] static Guid caller;
	Guid Caller() => caller != Guid.Empty ? caller : srv.UserId;

	public void Soap(HttpListenerContext c)
	{
		var action = (c.Request.Headers["SOAPAction"] ?? "").Trim('"');
		var op = Cd.Operations.FirstOrDefault(o => o.Messages[0].Action == action);
		Message reply;
		try
		{
			var msg = Message.CreateMessage(XmlDictionaryReader.CreateTextReader(c.Request.InputStream, XmlDictionaryReaderQuotas.Max), int.MaxValue, MessageVersion.Soap11);
			if (op == null) throw Store.Fault(-2147220970, "The CRM stand-in does not serve the action " + action);
			var i = msg.Headers.FindHeader("CallerId", Ns);
			caller = i >= 0 ? msg.Headers.GetHeader<Guid>(i) : Guid.Empty;
			var body = op.Messages[0].Body; var r = msg.GetReaderAtBodyContents();
			r.ReadStartElement(body.WrapperName, body.WrapperNamespace);
			var args = body.Parts.Select(p => { r.MoveToContent(); return r.IsStartElement(p.Name, p.Namespace) ? new DataContractSerializer(p.Type, p.Name, p.Namespace).ReadObject(r) : null; }).ToArray();
			object ret;
			try { ret = op.SyncMethod.Invoke(this, args); } catch (TargetInvocationException e) { throw e.InnerException; }
			reply = Message.CreateMessage(MessageVersion.Soap11, (string)null, new Body(op.Messages[1].Body, ret));
		}
		catch (Exception e)
		{
			var f = e as FaultException<OrganizationServiceFault> ?? Store.Fault(-2147220970, e.Message);
			reply = Message.CreateMessage(MessageVersion.Soap11, MessageFault.CreateFault(new FaultCode("Client", "http://schemas.xmlsoap.org/soap/envelope/"), f.Reason, f.Detail,
				new DataContractSerializer(typeof(OrganizationServiceFault))), null);
			c.Response.StatusCode = 500;
		}
		var ms = new MemoryStream();
		using (var xw = XmlDictionaryWriter.CreateTextWriter(ms, new UTF8Encoding(false), false)) reply.WriteMessage(xw);
		c.Response.ContentType = "text/xml; charset=utf-8"; c.Response.ContentLength64 = ms.Length;
		c.Response.OutputStream.Write(ms.GetBuffer(), 0, (int)ms.Length); c.Response.Close();
	}

	sealed class Body : BodyWriter
	{
		readonly MessageBodyDescription d; readonly object v;
		public Body(MessageBodyDescription d, object v) : base(true) { this.d = d; this.v = v; }
		protected override void OnWriteBodyContents(XmlDictionaryWriter w)
		{
			w.WriteStartElement(d.WrapperName, d.WrapperNamespace);
			if (d.ReturnValue.Type != typeof(void)) new DataContractSerializer(d.ReturnValue.Type, d.ReturnValue.Name, d.ReturnValue.Namespace).WriteObject(w, v);
			w.WriteEndElement();
		}
	}

	static T Run<T>(Func<T> f)
	{
		try { return f(); }
		catch (FaultException<OrganizationServiceFault>) { throw; }
		catch (Exception e) { throw Store.Fault(-2147220970, e.Message); }
	}

	public Guid Create(Entity entity) => Run(() => S.Create(entity, Caller()));
	public void Update(Entity entity) => Run(() => { S.Update(entity, Caller()); return 0; });
	public void Delete(string entityName, Guid id) => Run(() => { S.Delete(entityName, id); return 0; });
	public EntityCollection RetrieveMultiple(QueryBase query) => Run(() => new Query(S).Run(query));
	public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
		Run(() => { S.Associate(new EntityReference(entityName, entityId), relationship, relatedEntities, true, Caller()); return 0; });
	public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
		Run(() => { S.Associate(new EntityReference(entityName, entityId), relationship, relatedEntities, false, Caller()); return 0; });

	public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) => Run(() =>
	{
		var q = new QueryExpression(entityName) { ColumnSet = columnSet ?? new ColumnSet() };
		q.Criteria.AddCondition(entityName + "id", ConditionOperator.Equal, id);
		var ec = new Query(S).Run(q);
		// The key column is taken to be the entity name plus "id". In Dynamics CRM some entities
		// use other primary key names, such as activityid for activities.
		return ec.Entities.Count > 0 ? ec.Entities[0] : throw Store.Missing(entityName, id);
	});

	public OrganizationResponse Execute(OrganizationRequest request) => Run(() =>
	{
		var n = request.RequestName; var p = request.Parameters;
		OrganizationResponse r = n switch { "ExecuteMultiple" => new ExecuteMultipleResponse(), "ExecuteTransaction" => new ExecuteTransactionResponse(), _ => new() };
		r.ResponseName = n;
		switch (n)
		{
			case "Create": r.Results["id"] = Create((Entity)p["Target"]); break;
			case "Update": Update((Entity)p["Target"]); break;
			case "Delete": var t = (EntityReference)p["Target"]; Delete(t.LogicalName, t.Id); break;
			case "Associate" or "Disassociate":
				S.Associate((EntityReference)p["Target"], (Relationship)p["Relationship"], (EntityReferenceCollection)p["RelatedEntities"], n == "Associate", Caller());
				break;
			case "WhoAmI":
				r.Results["UserId"] = srv.UserId; r.Results["BusinessUnitId"] = srv.BusinessUnitId; r.Results["OrganizationId"] = srv.OrganizationId;
				break;
			case "ExecuteFetch": r.Results["FetchXmlResult"] = Query.ResultSet(new Query(S).Run(new FetchExpression((string)p["FetchXml"]))); break;
			// Requests run one after another, with no cap on their count, and an ExecuteMultiple
			// inside the batch is run too. Dynamics CRM rejects batches above its request limit
			// and nested ExecuteMultiple requests.
			case "ExecuteMultiple":
				var all = (OrganizationRequestCollection)p["Requests"]; var set = (ExecuteMultipleSettings)p["Settings"];
				var items = new ExecuteMultipleResponseItemCollection();
				for (var i = 0; i < all.Count; i++)
				{
					try { var one = Execute(all[i]); if (set.ReturnResponses) items.Add(new ExecuteMultipleResponseItem { RequestIndex = i, Response = one }); }
					catch (FaultException<OrganizationServiceFault> f) { items.Add(new ExecuteMultipleResponseItem { RequestIndex = i, Fault = f.Detail }); if (!set.ContinueOnError) break; }
				}
				r.Results["Responses"] = items; r.Results["IsFaulted"] = items.Any(x => x.Fault != null);
				break;
			// Every response is collected regardless of the request's ReturnResponses setting.
			// Dynamics CRM returns the responses only when that setting asks for them.
			case "ExecuteTransaction":
				var done = new OrganizationResponseCollection();
				S.Atomic(() => { foreach (var q in (OrganizationRequestCollection)p["Requests"]) done.Add(Execute(q)); return 0; });
				r.Results["Responses"] = done;
				break;
			case "RetrieveLicenseInfo": throw Store.Fault(-2147220970, "The CRM stand-in is no licence server: RetrieveLicenseInfo is refused");
			default: throw Store.Fault(-2147220970, "The CRM stand-in does not serve the message " + n);
		}
		return r;
	});
}
