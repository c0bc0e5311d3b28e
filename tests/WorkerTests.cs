/*
 * Integration tests that run three workers against a live CRM through a proxy taken from the
 * shared fixture. The configuration tests save XML for a new account, then read it back as text,
 * as stored data and as a header, covering compression, chunking, revisions, replacement and
 * removal. The settings tests create setting records directly, then load, commit and convert them
 * through the worker. The role test adds and removes a new security role for the calling user.
 * Each record gets a fresh unique name, so runs do not clash with data already in the
 * organization.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core.Sdk.CrmPreview.Sys;
using Renlerio.MSCrm.Core.Sys;
using Xunit;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.Tests
{
    /// <summary>
    /// xUnit shares the fixture across this collection and does not run these classes in parallel
    /// with each other.
    /// </summary>
    [Collection("crm")]
    public class WorkerTests
    {
        private static readonly CrmName Account = new CrmName("account");
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own proxy from the
        /// fixture.
        /// </summary>
        private readonly ICrmServiceProxy proxy;
        private readonly IConfigurationWorker configs = new ConfigurationWorkerImpl();
        private readonly ISettingsWorker settings = new SettingsWorkerImpl();

        public WorkerTests(CrmFixture fixture) => proxy = fixture.NewProxy();

        /// <summary>
        /// Yields "t" followed by 32 hex digits, so names never repeat between runs.
        /// </summary>
        private static string Unique() => "t" + Guid.NewGuid().ToString("N");

        private Guid NewAccount(Guid? owner = null)
        {
            var e = new CrmEntity(Account);
            e.SetString("name", Unique());
            // Ownership is set only when asked for, so the first configuration test can check that
            // the saved configuration takes on this owner.
            if (owner.HasValue) e.SetOwner("ownerid", new CrmEntityIdentifier(CrmName.systemuser, owner.Value));
            return proxy.Save(e);
        }

        /// <summary>
        /// For example, Xml("1", "2") gives two lineitem elements with ids 1 and 2 inside one
        /// mpcconfiguration root.
        /// </summary>
        private static string Xml(params string[] items)
            => "<mpcconfiguration>" + string.Concat(items.Select(i => "<lineitem id=\"" + i + "\"/>")) + "</mpcconfiguration>";

        private Guid SaveSetting(string name, string value)
        {
            var e = new CrmEntity(CrmName.exp_setting);
            e.SetString("exp_name", name);
            // A null value leaves exp_value unset, which lets the load test check how a missing
            // value reads back.
            if (value != null) e.SetString("exp_value", value);
            return proxy.Save(e);
        }

        /// <summary>
        /// Null-conditional access yields null when the record no longer exists.
        /// </summary>
        private string StoredValue(Guid id) => proxy.Retrieve(CrmName.exp_setting, id, new[] { "exp_value" })?.GetString("exp_value");

        [Fact]
        public void SavedConfigurationReadsBackWithItsHeader()
        {
            var owner = Guid.NewGuid();
            var id = NewAccount(owner);
            var xml = Xml("1");

            configs.SaveConfiguration(proxy, Account, id, xml);

            Assert.Equal(xml, configs.GetConfigurationEx(proxy, Account, id, out var stored));
            // The default save stores compressed data, so the raw form no longer shows the element
            // names, and the compressed length equals the stored length.
            Assert.DoesNotContain("lineitem", stored.RawConfiguration);
            Assert.Equal(stored.RawConfiguration.Length, stored.CompressedLength);
            var header = configs.GetConfigurationHeader(proxy, Account, id);
            // ConfigCount follows the number of lineitem elements, and TotalLength is the
            // uncompressed XML length.
            Assert.Equal((1, 1, 1, (long)xml.Length), (header.RevisionNumber, header.ChunkCount, header.ConfigCount, header.TotalLength));

            var plain = Xml("1", "2");
            // Saving with false stores the XML as is, so the header below shows CompressedLength
            // 0, the raw text equal to the input and the revision raised to 2.
            configs.SaveConfiguration(proxy, Account, id, plain, false);

            Assert.Equal(plain, configs.GetConfiguration(proxy, Account, id));
            Assert.Equal(plain, configs.GetConfigurationEx(proxy, Account, id, out header));
            Assert.Equal((2, 1, 2, (long)plain.Length, 0L, plain),
                (header.RevisionNumber, header.ChunkCount, header.ConfigCount, header.TotalLength, header.CompressedLength, header.RawConfiguration));
            // the previous configuration is gone; the new one is owned as the configured record is
            var query = new QueryByAttribute("exp_configuration") { ColumnSet = new ColumnSet("ownerid") };
            query.AddAttributeValue("exp_ref_accountid", id);
            var saved = Assert.Single(((EntityCollection)proxy.QueryNative(query)).Entities);
            Assert.Equal(owner, saved.GetAttributeValue<EntityReference>("ownerid")?.Id);
        }

        [Fact]
        public void ConfigurationPastOneChunkIsSplitAndJoined()
        {
            var id = NewAccount();
            // About 150000 characters of plain text must end up in exactly two chunks.
            var big = "<mpcconfiguration><lineitem data=\"" + new string('x', 150000) + "\"/></mpcconfiguration>";

            configs.SaveConfiguration(proxy, Account, id, big, false);

            Assert.Equal(big, configs.GetConfiguration(proxy, Account, id));
            Assert.Equal(2, configs.GetConfigurationHeader(proxy, Account, id).ChunkCount);

            var bytes = new byte[120000];
            new Random(7).NextBytes(bytes);
            // 120000 random bytes become 160000 Base64 characters, which compress poorly. The
            // compressed form stays above 100000 and still needs two chunks, so the split is
            // applied to the stored data, not to the text.
            var noisy = "<mpcconfiguration><lineitem data=\"" + Convert.ToBase64String(bytes) + "\"/></mpcconfiguration>";
            configs.SaveConfiguration(proxy, Account, id, noisy, true);

            Assert.Equal(noisy, configs.GetConfigurationEx(proxy, Account, id, out var header));
            Assert.True(header.CompressedLength > 100000);
            // Revision 2 because this is the second save for the same account.
            Assert.Equal((2, 2), (header.ChunkCount, header.RevisionNumber));
        }

        [Fact]
        public void DeletingOrSavingNoLineItemsRemovesTheConfiguration()
        {
            var id = NewAccount();
            configs.SaveConfiguration(proxy, Account, id, Xml("1"));

            configs.DeleteConfiguration(proxy, Account, id);

            Assert.Null(configs.GetConfiguration(proxy, Account, id));
            Assert.Null(configs.GetConfigurationEx(proxy, Account, id, out var header));
            // With nothing stored, the out header comes back zeroed rather than null.
            Assert.Equal((0, 0, 0L), (header.RevisionNumber, header.ChunkCount, header.TotalLength));

            configs.SaveConfiguration(proxy, Account, id, Xml("1"));
            // A root with no line items counts as removing the configuration, not as storing an
            // empty one.
            configs.SaveConfiguration(proxy, Account, id, "<mpcconfiguration/>");
            Assert.Null(configs.GetConfiguration(proxy, Account, id));

            // A random id matches no account, and the worker rejects it with ArgumentException.
            Assert.Throws<ArgumentException>(() => configs.SaveConfiguration(proxy, Account, Guid.NewGuid(), Xml("1")));
        }

        [Fact]
        public void LoadSettingsReadsTheSettingRecords()
        {
            var (name, bare) = (Unique(), Unique());
            var id = SaveSetting(name, "v");
            SaveSetting(bare, null);

            var loaded = settings.LoadSettings(proxy).EnumSettings().ToList();

            var setting = loaded.Single(s => s.Name == name);
            Assert.Equal((id, "v", false), (setting.Id, setting.Value, setting.IsDirty));
            // A setting saved without exp_value loads with an empty string, not null.
            Assert.Equal("", loaded.Single(s => s.Name == bare).Value);
        }

        [Fact]
        public void CommitSettingsCreatesChangesAndDeletes()
        {
            var all = new Settings();
            // Guid.Empty marks a setting not yet stored, so the first commit creates both records
            // and assigns their ids.
            var setting = new Setting(Guid.Empty, Unique(), "1");
            var kept = new Setting(Guid.Empty, Unique(), "k");
            all.Add(setting);
            all.Add(kept);

            settings.CommitSettings(proxy, all, out var count);
            Assert.Equal(2, count);
            Assert.False(setting.IsDirty);
            Assert.Equal(("1", "k"), (StoredValue(setting.Id), StoredValue(kept.Id)));

            settings.CommitSettings(proxy, all, out count);
            // Nothing changed, so the commit writes nothing and reports 0.
            Assert.Equal(0, count);

            var id = setting.Id;
            setting.Value = "2";
            settings.CommitSettings(proxy, all, out count);
            // An update keeps the same record id and counts as one change.
            Assert.Equal((1, id, "2"), (count, setting.Id, StoredValue(id)));

            setting.IsMarkedForDeletion = true;
            settings.CommitSettings(proxy, all, out count);
            Assert.Equal(1, count);
            Assert.Null(proxy.Retrieve(CrmName.exp_setting, id, new[] { "exp_value" }));
            // A deleted setting is removed from the record store and also from the collection.
            Assert.Equal(new[] { kept }, all.EnumSettings());
        }

        [Fact]
        public void RetrieveSettingConvertsOrFallsBackToTheDefault()
        {
            var (number, word) = (Unique(), Unique());
            SaveSetting(number, "42");
            SaveSetting(word, "abc");

            Assert.Equal(42, settings.RetrieveSetting(proxy, number, 7));
            // "abc" does not convert to int, so the default 7 is returned. A name with no record
            // falls back the same way.
            Assert.Equal(7, settings.RetrieveSetting(proxy, word, 7));
            Assert.Equal(7, settings.RetrieveSetting(proxy, Unique(), 7));
        }

        [Fact]
        public void SystemUserWorkerAddsAndRemovesASecurityRole()
        {
            ISystemUserWorker users = new SystemUserWorkerImpl();
            var role = new CrmEntity(new CrmName("role"));
            role.SetString("name", Unique());
            var roleId = proxy.Save(role);
            // the user is handed in without role information, so the worker reads it itself
            var user = proxy.Helper.WhoAmI(proxy.UserId);

            users.AssociateUserWithSecurityRole(proxy, user, roleId);
            Assert.True(proxy.Helper.WhoAmI(proxy.UserId, CrmWhoAmIFlags.Roles).HasRole(roleId));

            users.DisassociateUserFromSecurityRole(proxy, user, roleId);
            Assert.False(proxy.Helper.WhoAmI(proxy.UserId, CrmWhoAmIFlags.Roles).HasRole(roleId));

            // A null user is rejected with ArgumentNullException by both association methods.
            Assert.Throws<ArgumentNullException>(() => users.AssociateUserWithSecurityRole(proxy, null, roleId));
            Assert.Throws<ArgumentNullException>(() => users.DisassociateUserFromSecurityRole(proxy, null, roleId));
        }
    }
}
