/*
 * Runs the Web API proxy and WebApiClient execution plans against the shared CrmServer, then reads
 * the results back through the SDK proxy. The Web API proxy comes from an SDK proxy's WebApiProxy.
 * Saves, deletes, price recalculation and impersonation go through it. Create and upsert plans go
 * through a WebApiClient directly, and Direct builds a WebApiServiceProxyImpl with a chosen
 * authentication strategy. Server failures arrive as HttpRequestException with the HTTP status in
 * the message, which the tests match. The API consistency model is a static setting that WithModel
 * changes only around an awaited body.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Xrm.Sdk;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.MSCrm.Configuration;
using Renlerio.MPC.Common.Network.WebClients;
using Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi;
using Xunit;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.Tests
{
    [Collection("crm")]
    public class WebApiTests
    {
        private static readonly CrmName Account = new CrmName("account");
        private readonly CrmFixture fixture;
        private readonly ICrmServiceProxy sdk;
        private readonly ICrmServiceProxy api;

        public WebApiTests(CrmFixture fixture)
        {
            this.fixture = fixture;
            sdk = fixture.NewProxy();
            api = sdk.WebApiProxy;
        }

        private static string Unique() => "t" + Guid.NewGuid().ToString("N");

        private static CrmEntity Named(string name, Guid id = default, string entity = "account")
        {
            var e = new CrmEntity(new CrmName(entity), id);
            e.SetString("name", name);
            return e;
        }

        /// <summary>
        /// Retrieve returns null for a missing record, so NameOf yields null, which the tests use
        /// to show that nothing was written.
        /// </summary>
        private string NameOf(Guid id) => sdk.Retrieve(Account, id, new[] { "name" })?.GetString("name");

        /// <summary>
        /// The restore runs in finally after the awaited body, so a failing body still puts the
        /// previous model back.
        /// </summary>
        private static async Task WithModel(ConsistencyModel model, Func<Task> body)
        {
            var was = MSCrmSettings.ApiSettings.ConsistencyModel;
            MSCrmSettings.ApiSettings.ConsistencyModel = model;
            try { await body(); }
            finally { MSCrmSettings.ApiSettings.ConsistencyModel = was; }
        }

        /// <summary>
        /// Unlike sdk.WebApiProxy, this builds the proxy directly with a given authentication
        /// strategy and the fixture's user id.
        /// </summary>
        private WebApiServiceProxyImpl Direct(IAuthenticationStrategy strategy) => new WebApiServiceProxyImpl(
            fixture.Identifier, WebApiServiceProxyImpl.GetXrmClientOptions(fixture.Identifier), strategy, fixture.Server.UserId);

        private WebApiClient Client() => new WebApiClient(
            WebApiServiceProxyImpl.GetXrmClientOptions(fixture.Identifier), new BearerTokenAuthStrategy("Bearer plan"));

        /// <summary>
        /// The client sends the plan, and the plan's Completion then carries its result or its
        /// failure, so awaiting both makes a failed plan throw out of Run.
        /// </summary>
        private static async Task<T> Run<T>(WebApiClient client, ExecutionPlan<T> plan)
        {
            await client.Execute(plan, default);
            return await plan.Completion;
        }

        private static async Task Run(WebApiClient client, ExecutionPlan plan)
        {
            await client.Execute(plan, default);
            await plan.Completion;
        }

        private static UpsertExecutionPlan Upsert(CrmEntity entity, UpsertRestriction restriction)
            => new UpsertExecutionPlan(new UpsertOptions(entity) { Restriction = restriction });

        [Theory]
        [InlineData(ConsistencyModel.Eventual)]
        [InlineData(ConsistencyModel.Strong)]
        public Task SaveAsyncCreatesWithLookupsAndUpdates(ConsistencyModel model) => WithModel(model, async () =>
        {
            var contactId = sdk.Save(Named(Unique(), entity: "contact"));
            var name = Unique();
            var entity = Named(name);
            // The lookup is set through a CrmEntityIdentifier and must come back as a contact
            // lookup with the same id.
            entity.SetLookup("primarycontactid", new CrmEntityIdentifier(new CrmName("contact"), contactId));

            var id = await api.SaveAsync(entity);

            Assert.Equal(id, entity.Id);
            var read = sdk.Retrieve(Account, id, new[] { "name", "primarycontactid" });
            Assert.Equal(name, read.GetString("name"));
            var lookup = read.GetLookup("primarycontactid");
            Assert.Equal(("contact", contactId), (lookup?.LogicalName.Value, lookup?.Id));

            var renamed = Unique();
            Assert.Equal(id, await api.SaveAsync(Named(renamed, id)));
            Assert.Equal(renamed, NameOf(id));

            // user settings: their entity set is not named by the plural rule
            var symbol = Unique();
            // User settings are keyed by the user's id, so an update of the fixture's user is
            // saved here.
            var settings = new CrmEntity(CrmName.usersettings, fixture.Server.UserId);
            settings.SetString("currencysymbol", symbol);
            await api.SaveAsync(settings);
            Assert.Equal(symbol, sdk.Retrieve(CrmName.usersettings, fixture.Server.UserId, new[] { "currencysymbol" }).GetString("currencysymbol"));

            // an update of a missing record: Eventual refuses it (If-Match: * → 404), Strong upserts it
            var missing = Guid.NewGuid();
            if (model == ConsistencyModel.Eventual)
            {
                var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.SaveAsync(Named(name, missing)));
                Assert.Contains("404", ex.Message);
                Assert.Null(NameOf(missing));
            }
            else
            {
                Assert.Equal(missing, await api.SaveAsync(Named(name, missing)));
                Assert.Equal(name, NameOf(missing));
            }
        });

        [Fact]
        public async Task SaveNativeAsyncUpsertsUnderStrongAndOnlyUpdatesUnderEventual()
        {
            // Eventual refuses to create a record for an unknown id, Strong creates it with that
            // id, and Eventual then updates it because it now exists.
            var id = Guid.NewGuid();
            var name = Unique();
            await WithModel(ConsistencyModel.Eventual, async () =>
                await Assert.ThrowsAsync<HttpRequestException>(() => api.SaveNativeAsync(new Entity("account", id) { ["name"] = name })));
            Assert.Null(NameOf(id));

            await WithModel(ConsistencyModel.Strong, async () =>
                Assert.Equal(id, await api.SaveNativeAsync(new Entity("account", id) { ["name"] = name })));
            Assert.Equal(name, NameOf(id));

            var renamed = Unique();
            await WithModel(ConsistencyModel.Eventual, async () =>
                Assert.Equal(id, await api.SaveNativeAsync(new Entity("account", id) { ["name"] = renamed })));
            Assert.Equal(renamed, NameOf(id));

            // a new native entity is created under either model and given its id
            foreach (var model in new[] { ConsistencyModel.Eventual, ConsistencyModel.Strong })
                await WithModel(model, async () =>
                {
                    var created = new Entity("account") { ["name"] = Unique() };
                    var createdId = await api.SaveNativeAsync(created);
                    Assert.Equal((createdId, (string)created["name"]), (created.Id, NameOf(createdId)));
                });
        }

        [Fact]
        public async Task DeleteAsyncRemovesTheRecordAndFailsOnAMissingOne()
        {
            var id = await api.SaveAsync(Named(Unique()));

            await api.DeleteAsync(Account, id);

            Assert.Null(sdk.Retrieve(Account, id, new[] { "name" }));
            // A second delete of the same id fails with 404.
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.DeleteAsync(Account, id));
            Assert.Contains("404", ex.Message);
        }

        [Fact]
        public async Task RecalculatePriceAsyncNeedsAnExistingRecord()
        {
            var id = sdk.Save(Named(Unique()));

            await api.RecalculatePriceAsync(new CrmEntity(Account, id), null);

            // An existing record recalculates without error; an unknown id fails.
            await Assert.ThrowsAsync<HttpRequestException>(() => api.RecalculatePriceAsync(new CrmEntity(Account, Guid.NewGuid()), null));
        }

        [Fact]
        public async Task RefusesReadOnlyEntitiesAndSyncMembers()
        {
            var id = sdk.Save(Named(Unique()));
            var readOnly = sdk.Retrieve(Account, id, new[] { "name" });
            // A read-only entity is refused with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => api.SaveAsync(readOnly));

            var entity = Named(Unique(), id);
            // Every synchronous member and Helper must throw InvalidOperationException whose
            // message contains "not supported".
            var calls = new Action[]
            {
                () => api.Save(entity), () => api.Delete(Account, id), () => api.Retrieve(Account, id, null),
                () => api.Exists(Account, id, out _), () => api.SaveNative(new Entity("account", id)), () => api.Query(null),
                () => api.QueryNative(null), () => api.QueryFetch("<fetch/>"), () => api.Execute(null),
                () => api.RecalculatePrice(entity, null), () => _ = api.Helper
            };
            foreach (var call in calls)
                Assert.Contains("not supported", Assert.Throws<InvalidOperationException>(call).Message);
        }

        [Fact]
        public async Task ImpersonationSetsTheCreatorUntilRestored()
        {
            // As with the SDK proxy, a restore without a prior set throws and Guid.Empty is
            // refused.
            var impersonator = (ICrmServiceProxyCallerImpersonator)api;
            Assert.Throws<InvalidOperationException>(() => impersonator.RestoreCallerId());
            Assert.Throws<ArgumentException>(() => impersonator.SetCallerId(Guid.Empty));

            var other = Guid.NewGuid();
            impersonator.SetCallerId(other);
            var byOther = await api.SaveAsync(Named(Unique()));
            impersonator.RestoreCallerId();
            var bySelf = await api.SaveAsync(Named(Unique()));

            Guid? CreatedBy(Guid id) => sdk.Retrieve(Account, id, new[] { "createdby" }).GetLookup("createdby")?.Id;
            Assert.Equal(other, CreatedBy(byOther));
            Assert.Equal(fixture.Server.UserId, CreatedBy(bySelf));
            // Impersonation does not change the proxy's own UserId.
            Assert.Equal(fixture.Server.UserId, api.UserId);
            Assert.Throws<InvalidOperationException>(() => impersonator.RestoreCallerId());
        }

        [Fact]
        public async Task DuplicateDetectionFailsACreateWhoseNameExists()
        {
            var client = Client();
            var name = Unique();
            // A create plan completes with the new record's id.
            var first = await Run(client, new CreateExecutionPlan(new CreateOptions(Named(name))));
            Assert.Equal(name, NameOf(first));

            // Without duplicate detection, a second create with the same name succeeds and gets a
            // new id.
            var duplicate = await Run(client, new CreateExecutionPlan(new CreateOptions(Named(name))));
            Assert.NotEqual(first, duplicate);

            // With EnableDuplicateDetection the server refuses a name that already exists with
            // 412, while a new name is still created.
            var detected = new CreateExecutionPlan(new CreateOptions(Named(name)) { EnableDuplicateDetection = true });
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => Run(client, detected));
            Assert.Contains("412", ex.Message);

            var other = Unique();
            var distinct = await Run(client, new CreateExecutionPlan(new CreateOptions(Named(other)) { EnableDuplicateDetection = true }));
            Assert.Equal(other, NameOf(distinct));
        }

        [Fact]
        public async Task UpsertRestrictionsFailTheirPlans()
        {
            var client = Client();
            var id = Guid.NewGuid();
            var name = Unique();

            // PreventCreate on a missing id fails with 404 and writes nothing.
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => Run(client, Upsert(Named(name, id), UpsertRestriction.PreventCreate)));
            Assert.Contains("404", ex.Message);
            Assert.Null(NameOf(id));

            // PreventUpdate creates the record when it is missing.
            await Run(client, Upsert(Named(name, id), UpsertRestriction.PreventUpdate));
            Assert.Equal(name, NameOf(id));

            // PreventUpdate on the now existing record fails with 412 and leaves the name
            // unchanged.
            ex = await Assert.ThrowsAsync<HttpRequestException>(() => Run(client, Upsert(Named(Unique(), id), UpsertRestriction.PreventUpdate)));
            Assert.Contains("412", ex.Message);
            Assert.Equal(name, NameOf(id));

            var renamed = Unique();
            // PreventCreate updates a record that exists.
            await Run(client, Upsert(Named(renamed, id), UpsertRestriction.PreventCreate));
            Assert.Equal(renamed, NameOf(id));
        }

        [Fact]
        public async Task BearerTokenIsSentAndCanBeReplaced()
        {
            // An empty bearer token is rejected with 401, and ApplyOAuthHeaderToken replaces the
            // token on the same proxy so the next save succeeds.
            var direct = Direct(new BearerTokenAuthStrategy(""));
            ICrmServiceProxy proxy = direct;
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => proxy.SaveAsync(Named(Unique())));
            Assert.Contains("401", ex.Message);

            direct.ApplyOAuthHeaderToken("Bearer fresh");
            var name = Unique();
            Assert.Equal(name, NameOf(await proxy.SaveAsync(Named(name))));
        }

        [Fact]
        public async Task WindowsCredentialsAnswerTheChallenge()
        {
            // A bearer token is applied as well, and the save through the Windows credential
            // strategy still succeeds.
            var direct = Direct(new WindowsAuthStrategy(new NetworkCredential("u", "p")));
            direct.ApplyOAuthHeaderToken("Bearer ignored");
            var name = Unique();

            var id = await ((ICrmServiceProxy)direct).SaveAsync(Named(name));

            Assert.Equal(name, NameOf(id));
        }
    }
}
