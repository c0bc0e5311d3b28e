/*
 * Runs CrmServiceProxyImpl against the CrmServer provided by CrmFixture. It covers saving,
 * retrieving, deleting, querying, executing requests, caller impersonation and the Helper's
 * WhoAmI, aggregate and licence calls. Each test instance gets its own proxy, but all of them
 * share one server. Records are therefore named through Unique, and queries filter on that prefix
 * so that tests don't see one another's data. The SDK consistency model is a static setting, and
 * WithModel changes it only for the length of one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Renlerio.Common;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.MSCrm.Configuration;
using Renlerio.MSCrm.Core;
using Renlerio.MSCrm.Core.Query;
using Xunit;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.Tests
{
    /// <summary>
    /// Joining the "crm" collection hands the class the shared CrmFixture, and xUnit runs the
    /// collection's tests one at a time rather than in parallel.
    /// </summary>
    [Collection("crm")]
    public class SdkProxyTests
    {
        static readonly CrmName Account = new CrmName("account");
        readonly CrmFixture fixture;
        readonly ICrmServiceProxy proxy;

        public SdkProxyTests(CrmFixture fixture)
        {
            this.fixture = fixture;
            proxy = fixture.NewProxy();
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so Unique("save") yields "save"
        /// followed by those digits, a prefix that like filters such as prefix% can match.
        /// </summary>
        static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N");

        static CrmEntity NewAccount(string name)
        {
            var e = new CrmEntity(Account);
            e.SetString("name", name);
            return e;
        }

        /// <summary>
        /// With no columns given, the query asks for every column; otherwise it asks only for the
        /// ones listed.
        /// </summary>
        static CrmQueryByAttribute ByAttribute(string entity, string attribute, object value, params string[] columns)
        {
            var query = new CrmQueryByAttribute(entity) { ColumnSet = columns.Length == 0 ? CrmColumnSet.All : new CrmColumnSet(columns) };
            query.AddAttributeValue(attribute, value);
            return query;
        }

        /// <summary>
        /// The setting is shared by every proxy, so it is put back in finally; a failing call would
        /// otherwise leave the model changed for the tests that follow.
        /// </summary>
        static T WithModel<T>(ConsistencyModel model, Func<T> action)
        {
            var saved = MSCrmSettings.SdkSettings.ConsistencyModel;
            MSCrmSettings.SdkSettings.ConsistencyModel = model;
            try { return action(); }
            finally { MSCrmSettings.SdkSettings.ConsistencyModel = saved; }
        }

        [Theory]
        [InlineData(ConsistencyModel.Strong)]
        [InlineData(ConsistencyModel.BestEffort)]
        public void SaveCreatesThenUpdatesUnderEachConsistencyModel(ConsistencyModel model)
        {
            var entity = NewAccount(Unique("save"));
            // Save returns the new id and also writes it into the entity, which the next two
            // asserts check.
            var id = WithModel(model, () => proxy.Save(entity));

            Assert.NotEqual(Guid.Empty, id);
            Assert.Equal(id, entity.Id);
            var created = proxy.Retrieve(Account, id, null);
            Assert.Equal(entity.GetString("name"), created.GetString("name"));
            // Strong creates in one step; BestEffort creates an empty record and then updates it.
            var createdOn = created.EnumProperties().Single(p => p.Name == "createdon").Value;
            var modifiedOn = created.EnumProperties().Single(p => p.Name == "modifiedon").Value;
            Assert.Equal(model == ConsistencyModel.Strong, Equals(createdOn, modifiedOn));

            // An entity built with an existing id is saved as an update, and Save returns that
            // same id.
            var update = new CrmEntity(Account, id);
            update.SetString("name", "renamed " + id);
            Assert.Equal(id, WithModel(model, () => proxy.Save(update)));
            Assert.Equal("renamed " + id, proxy.Retrieve(Account, id, new[] { "name" }).GetString("name"));
        }

        [Fact]
        public void SaveRefusesUnsupportedModelsReadOnlyEntitiesAndUndoesAFailedBestEffortCreate()
        {
            var name = Unique("refused");
            // Save refuses Eventual with NotSupportedException, and the query that follows shows
            // no record with that name was written first.
            Assert.Throws<NotSupportedException>(() => WithModel(ConsistencyModel.Eventual, () => proxy.Save(NewAccount(name))));
            Assert.Empty(proxy.Query(ByAttribute("account", "name", name, "name")));

            var id = proxy.Save(NewAccount(name));
            // Retrieve returns a read-only entity, and Save refuses one with ArgumentException.
            var readOnly = proxy.Retrieve(Account, id, null);
            Assert.Throws<ArgumentException>(() => proxy.Save(readOnly));

            // the server refuses BestEffort's update (a lookup given as text): each retry's empty record is deleted again,
            // the entity stays new, and the last attempt fails with the server's own fault
            int Accounts() => proxy.Query(new CrmQueryExpression("account") { ColumnSet = new CrmColumnSet("accountid") }).Length;
            // Counting every account before and after is reliable only because the collection's
            // tests never run at the same time.
            var before = Accounts();
            var bad = NewAccount(name);
            bad.SetString("ownerid", "nobody");
            var ex = Assert.Throws<CrmException>(() => WithModel(ConsistencyModel.BestEffort, () => proxy.Save(bad)));
            Assert.Contains("Incorrect attribute value type", ex.Message);
            // After the failed attempts the entity is still new, so no id from a deleted empty
            // record is left in it.
            Assert.True(bad.IsNew);
            Assert.Equal(before, Accounts());
        }

        [Fact]
        public void SaveCreatesRelatedRecordsLinkedToTheParentEvenUnderBestEffort()
        {
            var parent = NewAccount(Unique("parent"));
            var children = new[] { "c1", "c2" }.Select(n =>
            {
                var c = new CrmEntity(new CrmName("contact"));
                c.SetString("lastname", n);
                return c;
            });
            // The related contacts are saved along with the parent, and the query below finds them
            // through their accountid lookup, which must point at the new account.
            parent.RelatedEntites.Add(new CrmRelatedEntitySet(new CrmName("contact"), "contact_customer_accounts", children));

            var id = WithModel(ConsistencyModel.BestEffort, () => proxy.Save(parent));

            var query = ByAttribute("contact", "accountid", id, "lastname", "accountid");
            var found = proxy.Query(query);
            Assert.Equal(new[] { "c1", "c2" }, found.Select(c => c.GetString("lastname")).OrderBy(n => n));
            Assert.All(found, c => Assert.Equal(("account", id), ((string)c.GetLookup("accountid").LogicalName, c.GetLookup("accountid").Id)));
        }

        [Fact]
        public void SaveNativeCreatesAndUpdatesAnSdkEntity()
        {
            var entity = new Entity("account") { ["name"] = Unique("native") };
            // SaveNative works on a raw SDK Entity and writes the new id back into it; the second
            // call, made with that id, updates the record, and Assert.Single shows still only one
            // record has it.
            var id = proxy.SaveNative(entity);

            Assert.NotEqual(Guid.Empty, id);
            Assert.Equal(id, entity.Id);
            entity["name"] = "native renamed " + id;
            Assert.Equal(id, proxy.SaveNative(entity));
            Assert.Equal("native renamed " + id, proxy.Retrieve(Account, id, new[] { "name" }).GetString("name"));
            Assert.Single(proxy.Query(ByAttribute("account", "accountid", id)));
        }

        [Fact]
        public void RetrieveReadsTheAskedColumnsAndGivesNullForAMissingRecord()
        {
            var entity = NewAccount(Unique("retrieve"));
            entity.SetInt("numberofemployees", 12);
            var id = proxy.Save(entity);

            // Asking for columns returns a read-only entity that holds only those columns, so
            // numberofemployees reads as null; passing null instead reads every column and so
            // returns 12.
            var some = proxy.Retrieve(new CrmEntityIdentifier(Account, id), new[] { "name" });
            Assert.True(some.IsReadOnly);
            Assert.Equal((id, entity.GetString("name"), (int?)null), (some.Id, some.GetString("name"), some.GetInt("numberofemployees")));
            Assert.Equal(12, proxy.Retrieve(Account, id, null).GetInt("numberofemployees"));
            // A missing record gives null instead of an exception, while Delete of a missing
            // record throws.
            Assert.Null(proxy.Retrieve(Account, Guid.NewGuid(), null));
        }

        [Fact]
        public void DeleteRemovesTheRecordAndFailsForAMissingOne()
        {
            var id = proxy.Save(NewAccount(Unique("delete")));

            proxy.Delete(Account, id);

            Assert.Null(proxy.Retrieve(Account, id, null));
            Assert.Throws<CrmException>(() => proxy.Delete(new CrmEntityIdentifier(Account, id)));
        }

        [Fact]
        public void QueryTakesFetchXmlQueryExpressionAndQueryByAttribute()
        {
            var prefix = Unique("query");
            foreach (var n in new[] { "a", "b", "c" }) proxy.Save(NewAccount(prefix + n));

            // The fetch sorts by name descending, so the three records come back as c, b, a.
            var fetch = $"<fetch><entity name='account'><attribute name='name'/><filter><condition attribute='name' operator='like' value='{prefix}%'/></filter><order attribute='name' descending='true'/></entity></fetch>";
            Assert.Equal(new[] { "c", "b", "a" }.Select(n => prefix + n), proxy.Query(fetch).Select(e => e.GetString("name")));

            var criteria = new CrmFilterExpression();
            // In takes both names, and the ascending order yields a before c, leaving b out.
            criteria.Conditions.Add(new CrmConditionExpression("name", CrmConditionOperator.In, prefix + "a", prefix + "c"));
            var expression = new CrmQueryExpression("account") { ColumnSet = new CrmColumnSet("name"), Criteria = criteria };
            expression.Orders.Add(new CrmOrderExpression("name", CrmOrderType.Ascending));
            Assert.Equal(new[] { prefix + "a", prefix + "c" }, proxy.Query(expression).Select(e => e.GetString("name")));

            var byAttribute = ByAttribute("account", "name", prefix + "b");
            Assert.Equal(prefix + "b", Assert.Single(proxy.Query(byAttribute)).GetString("name"));

            // The server refuses an unknown operator in the FetchXml, and the proxy reports that
            // as a CrmException.
            Assert.Throws<CrmException>(() => proxy.Query(fetch.Replace("'like'", "'no-such-operator'")));
        }

        [Fact]
        public void QueryNativeAndQueryPagedReturnSdkResultsAndPages()
        {
            var prefix = Unique("paged");
            var ids = new[] { "a", "b", "c" }.Select(n => proxy.Save(NewAccount(prefix + n))).ToList();
            // Each call builds a fresh query with pages of 2. The names end in a, b and c, so name
            // order matches the order of ids. Page 1 therefore holds ids[0] and ids[1] with
            // MoreRecords true, and page 2 holds only ids[2] with MoreRecords false.
            QueryExpression Page(int number)
            {
                var q = new QueryExpression("account") { ColumnSet = new ColumnSet("name"), PageInfo = new PagingInfo { Count = 2, PageNumber = number } };
                q.Criteria.AddCondition("name", ConditionOperator.Like, prefix + "%");
                q.AddOrder("name", OrderType.Ascending);
                return q;
            }

            var native = Assert.IsType<EntityCollection>(proxy.QueryNative(Page(1)));
            Assert.Equal(ids.Take(2), native.Entities.Select(e => e.Id));

            var first = proxy.QueryPaged(Page(1));
            var second = proxy.QueryPaged(Page(2));
            Assert.Equal((true, 2), (first.MoreRecords, first.Entities.Length));
            Assert.Equal(ids[0], first.Entities[0].Id);
            Assert.False(second.MoreRecords);
            Assert.Equal(ids[2], Assert.Single(second.Entities).Id);
        }

        [Fact]
        public void ExecuteCreateGivesTheTargetItsNewId()
        {
            var target = NewAccount(Unique("execute"));
            var request = new CrmRequest("Create");
            request.InternalSet("Target", target);

            // Execute writes the created id into the request's target and returns it under "id" in
            // the response.
            var response = proxy.Execute(request);

            Assert.Equal("Create", response.ResponseName);
            Assert.NotEqual(Guid.Empty, target.Id);
            Assert.Equal(target.Id, response.Get<Guid>("id"));
            Assert.Equal(target.GetString("name"), proxy.Retrieve(Account, target.Id, null).GetString("name"));
        }

        [Fact]
        public void ExecuteNativeCreateGivesTheTargetEntityItsId()
        {
            var entity = new Entity("account") { ["name"] = Unique("execnative") };

            // ExecuteNative does the same for a raw OrganizationRequest: the Entity passed as
            // Target receives the id that the response returns.
            var response = Assert.IsAssignableFrom<OrganizationResponse>(proxy.ExecuteNative(new OrganizationRequest("Create") { ["Target"] = entity }));

            Assert.NotEqual(Guid.Empty, entity.Id);
            Assert.Equal(entity.Id, response.Results["id"]);
            Assert.Equal(entity["name"], proxy.Retrieve(Account, entity.Id, null).GetString("name"));
        }

        [Fact]
        public void FailingRequestsGiveCrmException()
        {
            // The id is new, so the Update targets a record that does not exist.
            var missing = new CrmEntity(Account, Guid.NewGuid());
            missing.SetString("name", "nobody");
            var update = new CrmRequest("Update");
            update.InternalSet("Target", missing);

            var ex = Assert.Throws<CrmException>(() => proxy.Execute(update));
            Assert.Throws<CrmException>(() => proxy.ExecuteNative(new OrganizationRequest("RetrieveLicenseInfo")));
            // the CRM fault's message must reach the caller (getFaultStack starts at Detail.InnerFault and drops it)
            Assert.Contains("Does Not Exist", ex.Message);
        }

        [Fact]
        public void CallerImpersonationChangesTheCreatorUntilRestored()
        {
            var impersonator = (ICrmServiceProxyCallerImpersonator)proxy;
            var other = Guid.NewGuid();
            Guid CreatorOfNewRecord() => proxy.Retrieve(Account, proxy.Save(NewAccount(Unique("caller"))), new[] { "createdby" }).GetLookup("createdby").Id;

            // Guid.Empty is refused, and RestoreCallerId throws unless a SetCallerId came before
            // it, so the two calls must come in pairs.
            Assert.Throws<ArgumentException>(() => impersonator.SetCallerId(Guid.Empty));
            Assert.Throws<InvalidOperationException>(() => impersonator.RestoreCallerId());

            impersonator.SetCallerId(other);
            // While impersonating, new records are created by the impersonated id rather than the
            // proxy's user.
            Assert.Equal(other, CreatorOfNewRecord());

            impersonator.RestoreCallerId();
            Assert.Equal(fixture.Server.UserId, CreatorOfNewRecord());
            Assert.Throws<InvalidOperationException>(() => impersonator.RestoreCallerId());

            ((CrmServiceProxyImpl)proxy).ApplyOAuthHeaderToken("Bearer x");
            Assert.Equal(fixture.Server.UserId, CreatorOfNewRecord());
        }

        [Fact]
        public void WhoAmIFindsTheUserByIdOrDomainName()
        {
            // A plain WhoAmI loads no role information and no domain name.
            var me = proxy.Helper.WhoAmI();
            Assert.Equal((fixture.Server.UserId, fixture.Server.OrganizationId, fixture.Server.BusinessUnitId), (me.UserId, me.OrganizationId, me.BusinessUnit.Id));
            Assert.Equal(("Stand-in User", false, (string)null), (me.FullName, me.IsDisabled, me.DomainName));
            Assert.False(me.HasRoleInformation);

            // Searching by domain name with the DomainName flag finds the same user and returns
            // the name as it was given.
            var byName = proxy.Helper.WhoAmI("STANDIN\\user", CrmWhoAmIFlags.DomainName);
            Assert.Equal((fixture.Server.UserId, "STANDIN\\user"), (byName.UserId, byName.DomainName));

            // An unknown domain name or id returns the shared CrmWhoAmI.Unspecified instance, not
            // null and not an exception.
            Assert.Same(CrmWhoAmI.Unspecified, proxy.Helper.WhoAmI("STANDIN\\nobody"));
            Assert.Same(CrmWhoAmI.Unspecified, proxy.Helper.WhoAmI(Guid.NewGuid()));
        }

        [Fact]
        public void WhoAmIReadsRolesAndUserSettings()
        {
            var role = new CrmEntity(new CrmName("role"));
            role.SetString("name", Unique("role"));
            var roleId = proxy.Save(role);
            // Associate, sent as a native request, gives the fixture's user the newly saved role.
            proxy.ExecuteNative(new OrganizationRequest("Associate")
            {
                ["Target"] = new EntityReference("systemuser", fixture.Server.UserId),
                ["Relationship"] = new Relationship("systemuserroles_association"),
                ["RelatedEntities"] = new EntityReferenceCollection { new EntityReference("role", roleId) }
            });

            // The flags combine, so this one call loads both the roles and the user settings.
            var me = proxy.Helper.WhoAmI(fixture.Server.UserId, CrmWhoAmIFlags.Roles | CrmWhoAmIFlags.UserSettings);

            Assert.True(me.HasRole(roleId));
            Assert.Equal(role.GetString("name"), me.Roles.Single(r => r.RoleId == roleId).Name);
            Assert.False(me.HasRole(Guid.NewGuid()));
            Assert.Equal(1033, me.UserSettings.Culture.LCID);
            Assert.Equal(1033, me.UserSettings.UICulture.LCID);
        }

        [Fact]
        public void RetrieveFirstAggregateValueCountsRecords()
        {
            var prefix = Unique("aggregate");
            proxy.Save(NewAccount(prefix + "a"));
            proxy.Save(NewAccount(prefix + "b"));
            // The fetch counts matching accounts under alias n; RetrieveFirstAggregateValue
            // returns that first value, which is 2 here and 0 when nothing matches.
            string Fetch(string p) => $"<fetch aggregate='true'><entity name='account'><attribute name='accountid' alias='n' aggregate='count'/><filter><condition attribute='name' operator='like' value='{p}%'/></filter></entity></fetch>";

            Assert.Equal(2, proxy.Helper.RetrieveFirstAggregateValue(Fetch(prefix)));
            Assert.Equal(0, proxy.Helper.RetrieveFirstAggregateValue(Fetch(Unique("none"))));
        }

        [Fact]
        public void GetLicenseStaysUnlicensedWhenTheLicenceCannotBeRead()
        {
            // When the licence can't be read, GetLicense returns the shared LicenseInfo.Unlicensed
            // instance instead of throwing.
            Assert.Same(LicenseInfo.Unlicensed, proxy.Helper.GetLicense());
        }

        static CrmRequest CrmCreate(CrmEntity target)
        {
            var request = new CrmRequest("Create");
            request.InternalSet("Target", target);
            return request;
        }

        [Fact]
        public void ExecuteMultipleGivesEachCreatedTargetItsIdEvenPastAFailedRequest()
        {
            var first = NewAccount(Unique("multi"));
            var second = NewAccount(Unique("multi"));
            // With null settings, both creates run and their response items carry indexes 0 and 1,
            // and both targets receive ids.
            var response = proxy.ExecuteMultiple(new object[] { CrmCreate(first), CrmCreate(second) }, null);

            Assert.Equal(new[] { 0, 1 }, response.Get<List<CrmExecuteMultipleResponseItem>>("Responses").Select(i => i.RequestIndex));
            Assert.Equal(first.GetString("name"), proxy.Retrieve(Account, first.Id, null).GetString("name"));
            Assert.Equal(second.GetString("name"), proxy.Retrieve(Account, second.Id, null).GetString("name"));

            // the failed request has no response, so the create's response carries index 1, not 0
            var missing = new CrmRequest("Update");
            missing.InternalSet("Target", new CrmEntity(Account, Guid.NewGuid()));
            var after = NewAccount(Unique("multi"));
            var items = proxy.ExecuteMultiple(new object[] { missing, CrmCreate(after) }, new CrmExecuteMultipleSettings { ContinueOnError = true })
                .Get<List<CrmExecuteMultipleResponseItem>>("Responses");

            // The failed update still has an item at index 0, but with a null Response, which is
            // why ResponseName is read through ?.
            Assert.Equal(new[] { (0, (string)null), (1, "Create") }, items.Select(i => (i.RequestIndex, i.Response?.ResponseName)));
            Assert.Equal(after.Id, items[1].Response.Get<Guid>("id"));
            Assert.NotNull(proxy.Retrieve(Account, after.Id, null));
        }

        [Fact]
        public void ExecuteTransactionGivesNativeTargetsTheirIdsAndFailsAsAWhole()
        {
            var first = new Entity("account") { ["name"] = Unique("tx") };
            var second = new Entity("account") { ["name"] = Unique("tx") };
            // ExecuteTransaction gives each native Create target its own new id.
            proxy.ExecuteTransaction(new object[] { new OrganizationRequest("Create") { ["Target"] = first }, new OrganizationRequest("Create") { ["Target"] = second } });

            Assert.NotEqual(first.Id, second.Id);
            Assert.Equal(first["name"], proxy.Retrieve(Account, first.Id, null).GetString("name"));
            Assert.Equal(second["name"], proxy.Retrieve(Account, second.Id, null).GetString("name"));

            var failing = new OrganizationRequest("Delete") { ["Target"] = new EntityReference("account", Guid.NewGuid()) };
            // A transaction with a valid create and a Delete of a missing record throws as a
            // whole, with the server's "Does Not Exist" message.
            var ex = Assert.Throws<CrmException>(() => proxy.ExecuteTransaction(new object[] { new OrganizationRequest("Create") { ["Target"] = new Entity("account") }, failing }));
            Assert.Contains("Does Not Exist", ex.Message);
        }

        [Fact]
        public void LookupUserModeFindsTheSystemUserOfTheCurrentAccount()
        {
            // Assert.Throws<Exception> matches the exact type, so the constructor must throw a
            // plain Exception while no systemuser has the current account's domain name.
            Assert.Throws<Exception>(() => new CrmServiceProxyImpl(fixture.Identifier, null, new LookupUserMode()));

            // WindowsIdentity.GetCurrent().Name is the running account's domain name, and once a
            // systemuser with it exists, LookupUserMode resolves UserId to that record.
            var user = new Entity("systemuser") { ["fullname"] = "Current Account", ["domainname"] = WindowsIdentity.GetCurrent().Name };
            var userId = proxy.SaveNative(user);

            Assert.Equal(userId, ((ICrmServiceProxy)new CrmServiceProxyImpl(fixture.Identifier, null, new LookupUserMode())).UserId);
        }
    }
}
