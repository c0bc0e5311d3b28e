/*
 * Checks, with no server involved, the conversions between the SDK's Entity, QueryExpression,
 * QueryByAttribute and OrganizationRequest and this library's Crm types. An Entity becomes a
 * read-only CrmEntity through ToCrmEntity. MakeWritable, fed each property's GetTargetPropType,
 * turns it writable, and ToEntity turns it back. Queries and requests go from the Crm types to the
 * SDK types through ToQuery and ToRequest. The tests also pin which inputs are refused and that
 * null values pass through unchanged.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Renlerio.MSCrm.Core;
using Renlerio.MSCrm.Core.Query;
using Xunit;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.Tests
{
    public class ConversionTests
    {
        [Fact]
        public void EachPropertyTypeSurvivesTheRoundTripToAWritableEntity()
        {
            var source = new Entity("account", Guid.NewGuid());
            var values = new object[]
            {
                "text", true, new DateTime(2020, 1, 2), 1.5m, 2.5f, 3.5d, new Money(4.5m), 6, 7L, Guid.NewGuid(),
                new OptionSetValue(1), new OptionSetValue(2), new OptionSetValue(3),
                new OptionSetValueCollection { new OptionSetValue(8), new OptionSetValue(9) },
                new EntityReference("contact", Guid.NewGuid())
            };
            // names and values are parallel arrays matched by index, so both must keep the same
            // length and order; for example, names[10] "statecode" receives OptionSetValue(1) and
            // names[13] "multi" the collection of 8 and 9.
            var names = new[] { "s", "b", "d", "dec", "f", "dbl", "m", "i", "l", "g", "statecode", "statuscode", "pick", "multi", "ref" };
            for (var i = 0; i < names.Length; i++)
            {
                source[names[i]] = values[i];
                source.FormattedValues[names[i]] = "label";
            }

            var read = source.ToCrmEntity();
            Assert.True(read.IsReadOnly);
            // statecode and pick both hold an OptionSetValue, yet statecode is expected to read as
            // CrmPropType.State; the test checks only that name.
            Assert.Equal(CrmPropType.State, read.EnumProperties().Single(p => p.Name == "statecode").DataType);

            // ToEntity refuses a read-only entity (see the next test), so MakeWritable must come
            // first; each property takes the type that GetTargetPropType chooses for it.
            var back = read.MakeWritable(p => p.GetTargetPropType()).ToEntity();

            Assert.Equal(source.Id, back.Id);
            // The excluded attributes hold SDK objects that come back as new instances, so they
            // are checked by their contents below rather than by Equal on the objects.
            foreach (var name in names.Except(new[] { "m", "statecode", "statuscode", "pick", "multi", "ref" }))
                Assert.Equal(source[name], back[name]);
            Assert.Equal(4.5m, ((Money)back["m"]).Value);
            // statecode, statuscode and pick were given 1, 2 and 3 in that order, and each must
            // come back as an OptionSetValue with the same number.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { "statecode", "statuscode", "pick" }.Select(n => ((OptionSetValue)back[n]).Value));
            Assert.Equal(new[] { 8, 9 }, ((OptionSetValueCollection)back["multi"]).Select(o => o.Value));
            var reference = (EntityReference)back["ref"];
            Assert.Equal(("contact", ((EntityReference)source["ref"]).Id), (reference.LogicalName, reference.Id));
        }

        [Fact]
        public void ConversionRefusesWhatItCannotCarry()
        {
            // An Entity built without an id is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => new Entity("account").ToCrmEntity());
            // GetPropType throws InvalidOperationException both for "EntityName" and for a name it
            // does not know, while "Owner" maps to CrmOwner.
            Assert.Throws<InvalidOperationException>(() => ExtensionMethods.GetPropType("EntityName"));
            Assert.Throws<InvalidOperationException>(() => ExtensionMethods.GetPropType("NoSuchType"));
            Assert.Equal(CrmPropType.CrmOwner, ExtensionMethods.GetPropType("Owner"));
            var readOnly = new Entity("account", Guid.NewGuid()) { ["name"] = "x" }.ToCrmEntity();
            Assert.Throws<InvalidOperationException>(() => readOnly.ToEntity());
        }

        [Fact]
        public void NullValuesStayNull()
        {
            // A plain null attribute and an AliasedValue that wraps null both read back as null
            // property values, in the order they were added.
            var read = new Entity("account", Guid.NewGuid()) { ["name"] = null, ["c.fullname"] = new AliasedValue("contact", "fullname", null) }.ToCrmEntity();
            Assert.Equal(new object[] { null, null }, read.EnumProperties().Select(p => p.Value));

            // A Money property built with a null value must leave MakeWritable and ToEntity as a
            // null attribute, not as a Money.
            var money = new[] { new CrmProperty("revenue", CrmPropType.Money, null, typeof(Money)) };
            var written = CrmEntity.CreateReadOnly(new CrmName("account"), Guid.NewGuid(), money).MakeWritable(p => p.GetTargetPropType());
            Assert.Null(written.ToEntity()["revenue"]);
        }

        [Fact]
        public void QueryExpressionConvertsWithFiltersLinksAndOrders()
        {
            var criteria = new CrmFilterExpression(LogicalOperator.Or);
            criteria.Conditions.Add(new CrmConditionExpression("name", CrmConditionOperator.Like, "a%"));
            var inner = new CrmFilterExpression();
            inner.Conditions.Add(new CrmConditionExpression("revenue", CrmConditionOperator.Between, 1, 2));
            criteria.Filters.Add(inner);
            var query = new CrmQueryExpression("account")
            {
                ColumnSet = new CrmColumnSet("name"),
                Criteria = criteria,
                PageInfo = new CrmPagingInfo { Count = 5, PageNumber = 2 },
                LinkEntities = new[]
                {
                    new CrmLinkEntity
                    {
                        LinkFromEntityName = "account", LinkToEntityName = "contact", LinkFromAttributeName = "primarycontactid",
                        LinkToAttributeName = "contactid", JoinOperator = CrmJoinOperator.LeftOuter, EntityAlias = "c",
                        Columns = CrmColumnSet.All
                    }
                }
            };
            query.Orders.Add(new CrmOrderExpression("name", CrmOrderType.Descending));

            // ToQuery returns a base type: a CrmQueryExpression comes back as a QueryExpression,
            // and further down a CrmQueryByAttribute comes back as a QueryByAttribute.
            var converted = (QueryExpression)query.ToQuery();

            Assert.Equal(new[] { "name" }, converted.ColumnSet.Columns);
            Assert.Equal(LogicalOperator.Or, converted.Criteria.FilterOperator);
            Assert.Equal(ConditionOperator.Like, converted.Criteria.Conditions[0].Operator);
            // Between's two operands, 1 and 2, arrive in order in a single Values array.
            Assert.Equal(new object[] { 1, 2 }, converted.Criteria.Filters[0].Conditions[0].Values);
            Assert.Equal((5, 2), (converted.PageInfo.Count, converted.PageInfo.PageNumber));
            var link = converted.LinkEntities.Single();
            // CrmColumnSet.All becomes a ColumnSet with AllColumns set.
            Assert.Equal((JoinOperator.LeftOuter, "c", true), (link.JoinOperator, link.EntityAlias, link.Columns.AllColumns));
            Assert.Equal(OrderType.Descending, converted.Orders[0].OrderType);

            var byAttribute = new CrmQueryByAttribute("account");
            byAttribute.AddAttributeValue("name", "x");
            var qba = (QueryByAttribute)byAttribute.ToQuery();
            Assert.Equal(("name", (object)"x"), (qba.Attributes.Single(), qba.Values.Single()));
        }

        [Fact]
        public void RequestsConvertByName()
        {
            // The same CrmEntity goes into both Create and Delete, and the request name chooses
            // the shape: Create carries it as an Entity, Delete as an EntityReference with the
            // same Id, and SetState passes a plain int through unchanged.
            var target = new CrmEntity(new CrmName("account"), Guid.NewGuid());
            target.SetString("name", "x");
            var create = new CrmRequest("Create");
            create.InternalSet("Target", target);
            Assert.Equal("x", ((Entity)create.ToRequest().Parameters["Target"])["name"]);

            var delete = new CrmRequest("Delete");
            delete.InternalSet("Target", target);
            var reference = (EntityReference)delete.ToRequest().Parameters["Target"];
            Assert.Equal(target.Id, reference.Id);

            var other = new CrmRequest("SetState");
            other.InternalSet("Count", 3);
            Assert.Equal(3, other.ToRequest().Parameters["Count"]);
        }
    }
}
