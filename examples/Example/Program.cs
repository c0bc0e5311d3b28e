// Plays the host product against the stand-in CRM: records through the organization service and
// the Web API, and a configuration saved and read back with the configuration worker.
using System;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core;
using Renlerio.MSCrm.Core.Query;
using Renlerio.MSCrm.Core.Sdk.CrmPreview;
using Renlerio.MSCrm.Core.Sdk.CrmPreview.Sys;
using Renlerio.MSCrm.Core.Sys;

static class Program
{
    static int Main(string[] args)
    {
        // Exactly one argument, the organization's base URL, is accepted; any other count prints
        // the usage line to standard error and exits with code 2 before any connection object is
        // built.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Example <CRM base URL, e.g. http://127.0.0.1:5555>");
            return 2;
        }
        var identifier = new CrmIdentifier(args[0], MSCrmVersion.Preview) { OAuthHeader = "Bearer example-token" };

        // The id of the signed-in user, looked up by its domain name.
        ICrmServiceProxy lookup = new CrmServiceProxyImpl(identifier, null, new ExplicitUserMode(Guid.Empty));
        // This first proxy acts for Guid.Empty and serves only to resolve the user's id; every
        // later call goes through the proxy built from that id.
        var userId = lookup.Helper.WhoAmI("STANDIN\\user").UserId;
        Console.WriteLine($"User STANDIN\\user: {userId}");

        ICrmServiceProxy proxy = new CrmServiceProxyImpl(identifier, null, new ExplicitUserMode(userId));
        var account = new CrmName("account");

        // No id is given, so the Guid that Save returns is what every later call uses to address
        // this account.
        var created = new CrmEntity(account);
        created.SetString("name", "Contoso");
        var id = proxy.Save(created);
        Console.WriteLine($"Saved account {id}");
        // Only name and ownerid are requested; GetOwner can yield null, so ?. prints an empty
        // owner instead of throwing.
        var read = proxy.Retrieve(account, id, new[] { "name", "ownerid" });
        Console.WriteLine($"Retrieved: name={read.GetString("name")}, owner={read.GetOwner("ownerid")?.Id}");

        // Carrying the existing id and only the name column, this entity is saved over the record
        // just created.
        var update = new CrmEntity(account, id);
        update.SetString("name", "Contoso Ltd");
        proxy.Save(update);
        // Matches every account whose name equals "Contoso Ltd", so accounts already present with
        // that name print too.
        var query = new CrmQueryByAttribute("account");
        query.AddAttributeValue("name", "Contoso Ltd");
        foreach (var e in proxy.Query(query))
            Console.WriteLine($"Queried after update: {e.Id} name={e.GetString("name")}");

        IConfigurationWorker worker = new ConfigurationWorkerImpl();
        // The configuration is written against the account's name and id, then read back with the
        // same pair.
        worker.SaveConfiguration(proxy, account, id, "<mpcconfiguration><lineitem id=\"1\"/></mpcconfiguration>");
        Console.WriteLine($"Configuration read back: {worker.GetConfiguration(proxy, account, id)}");

        proxy.Delete(account, id);
        // After the delete, ?. and ?? print the word null if Retrieve returns null for the missing
        // record.
        Console.WriteLine($"Deleted; Retrieve now gives {proxy.Retrieve(account, id, null)?.ToString() ?? "null"}");

        var web = new CrmEntity(account);
        web.SetString("name", "Fabrikam");
        // The Web API proxy saves, and .Result blocks the synchronous Main. The read-back goes
        // through the organization service, so both paths reach the same record.
        var webId = proxy.WebApiProxy.SaveAsync(web).Result;
        Console.WriteLine($"Web API saved account {webId}: name={proxy.Retrieve(account, webId, null)?.GetString("name")}");
        // Wait blocks until the delete finishes, and a failure surfaces as an AggregateException.
        proxy.WebApiProxy.DeleteAsync(account, webId).Wait();
        Console.WriteLine($"Web API deleted; Retrieve now gives {proxy.Retrieve(account, webId, null)?.ToString() ?? "null"}");
        return 0;
    }
}
