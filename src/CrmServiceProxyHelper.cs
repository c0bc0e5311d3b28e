/*
 * Bridges the application's own CRM abstractions to the CRM SDK. It answers licence checks, builds
 * "who am I" profiles for system users and converts simple paged queries into SDK query
 * expressions. Every server call goes through the inherited Proxy, either as native SDK requests
 * or as FetchXML. The WhoAmI overloads chain together: a domain name resolves to a user id, and
 * the id overload loads the user row. Flags then add roles, teams or user settings, each with its
 * own round trip. Query conversion starts from server-translated FetchXML, then layers paging,
 * extra filter conditions and sort orders onto the returned expression.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Renlerio.Common;
using Renlerio.Common.Configurator;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.MSCrm.Configuration;
using Renlerio.MPC.Common.Integration.Query;
using Renlerio.MSCrm.Core.Sdk.CrmPreview.Properties;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

using ConditionOperator = Renlerio.MPC.Common.Integration.Query.ConditionOperator;
using FetchConditionOperator = Microsoft.Xrm.Sdk.Query.ConditionOperator;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview
{
   public class CrmServiceProxyHelper : CrmServiceProxyHelperBase
   {
      /// <summary>
      /// Time zone list read once when the helper is created; getTimeZone searches this snapshot
      /// rather than asking the OS on every lookup.
      /// </summary>
      private readonly ReadOnlyCollection<TimeZoneInfo> _systemTimeZones = TimeZoneInfo.GetSystemTimeZones();

      internal CrmServiceProxyHelper(ICrmServiceProxy proxy) : base(proxy)
      {
      }

      /// <summary>
      /// Embedded mode skips all checks; otherwise both the role member count and the server
      /// licence data must load, and either failure is logged and yields Unlicensed instead of
      /// throwing.
      /// </summary>
      public override LicenseInfo GetLicense()
      {
         if (MSCrmSettings.Mode == IntegratorMode.Embedded)
            return LicenseInfo.Unlimited;

         int renlerioUserCount;

         try
         {
            // The user count is read first, so if that query fails the licence request is never
            // sent.
            renlerioUserCount = GetRenlerioUserCount();
         }
         catch (Exception e)
         {
            Log.WriteException(e, "Unable to retrieve the Renlerio user count.");
            return LicenseInfo.Unlicensed;
         }

         try
         {
            var request = new RetrieveLicenseInfoRequest();
            var res = (RetrieveLicenseInfoResponse) Proxy.ExecuteNative(request);
            Log.WriteDiagIf(Diag.Info, () => "License check:\r\nGranted:    " + res.GrantedLicenseCount + "\r\nAvailable:  " + res.AvailableCount + "\r\nRenlerio: " + renlerioUserCount);
            // The granted count and the role member count come from two separate queries, so they
            // may not reflect the same moment.
            return new LicenseInfo(res.GrantedLicenseCount, renlerioUserCount, res.AvailableCount);
         }
         catch (Exception e)
         {
            Log.WriteException(e, "Unable to retrieve CRM license information.");
            return LicenseInfo.Unlicensed;
         }
      }

      // ==============================================================================================================================

      public override CrmWhoAmI WhoAmI(CrmWhoAmIFlags flags = CrmWhoAmIFlags.None)
      {
         // Resolves the user the proxy is connected as, then hands off to the other overloads with
         // the same flags.
         return WhoAmI(Proxy.UserId, flags);
      }

      /// <summary>
      /// Finds the user by exact domainname, takes the first matching row's id and delegates to the
      /// Guid overload; if no user matches, returns Unspecified without a second query.
      /// </summary>
      public override CrmWhoAmI WhoAmI(string userName, CrmWhoAmIFlags flags = CrmWhoAmIFlags.None)
      {
         var res = CrmWhoAmI.Unspecified;

         var cq = new QueryByAttribute((string) CrmName.systemuser);
         cq.ColumnSet = new ColumnSet("systemuserid");
         cq.AddAttributeValue("domainname", userName);

         var systemusers = (EntityCollection) Proxy.QueryNative(cq);
         if (systemusers != null && systemusers.Entities.Count > 0)
         {
            res = WhoAmI(systemusers.Entities[0].Id, flags);
         }

         return res;
      }

      /// <summary>
      /// Site, territory and domain name are fetched only when the DomainName flag is set;
      /// otherwise those lookups fall back to CrmEntityIdentifier.Null and the domain name to null.
      /// </summary>
      public override CrmWhoAmI WhoAmI(Guid systemuserid, CrmWhoAmIFlags flags = CrmWhoAmIFlags.None)
      {
         string[] columns = (flags & CrmWhoAmIFlags.DomainName) == CrmWhoAmIFlags.DomainName
            ? new[] { "systemuserid", "accessmode", "organizationid", "businessunitid", "isdisabled", "siteid", "territoryid", "domainname", "fullname" }
            : new[] { "systemuserid", "accessmode", "organizationid", "businessunitid", "isdisabled", "fullname" };

         var user = Proxy.Retrieve(CrmName.systemuser, systemuserid, columns);
         if (user == null) return CrmWhoAmI.Unspecified;

         // The key, access mode, organization and disabled flag are read through .Value, so each
         // must be present on the retrieved row or the nullable throws InvalidOperationException.
         var whoAmI = new CrmWhoAmI(user.GetKey("systemuserid").Value,
            (CrmAccessMode) user.GetPicklist("accessmode", null).Value,
            user.GetGuid("organizationid").Value,
            user.GetLookup("businessunitid", CrmEntityIdentifier.Null),
            user.GetBoolean("isdisabled").Value,
            user.GetLookup("siteid", CrmEntityIdentifier.Null),
            user.GetLookup("territoryid", CrmEntityIdentifier.Null),
            user.GetString("domainname", null),
            user.GetString("fullname", null)
         );

         // Each flag is tested on its own, so any combination works; every set flag costs one more
         // server call.
         if ((flags & CrmWhoAmIFlags.Roles) == CrmWhoAmIFlags.Roles)
         {
            whoAmI.SetRoles(getUserRoles(systemuserid));
         }
         if ((flags & CrmWhoAmIFlags.Teams) == CrmWhoAmIFlags.Teams)
         {
            whoAmI.SetTeams(getUserTeams(systemuserid));
         }
         if ((flags & CrmWhoAmIFlags.UserSettings) == CrmWhoAmIFlags.UserSettings)
         {
            whoAmI.UserSettings = getUserSettings(systemuserid);
         }

         return whoAmI;
      }

      // ==============================================================================================================================

      public override int RetrieveFirstAggregateValue(string fetchXml)
      {
         // Reads only the first attribute of the first returned row and expects it to be an
         // AliasedValue holding an int, as an aggregate FetchXML query gives; an empty result set
         // gives 0.
         var fetchExpression = new FetchExpression(fetchXml);
         var entities = (EntityCollection) Proxy.QueryNative(fetchExpression);
         if (entities.Entities.Count == 0)
            return 0;

         var entity = entities.Entities[0];
         // Relies on the row carrying the aggregate as its first attribute, so the fetch should
         // select a single aggregate column.
         string firstColumn = entity.Attributes.Keys.First();

         return (int) ((AliasedValue) entity[firstColumn]).Value;
      }

      public override object BuildNativeQueryExpressionFromSimpleQuery(SimpleQuery query)
      {
         return getQueryExpressionFromSimpleQuery(query);
      }

      // ==============================================================================================================================

      internal int GetRenlerioUserCount()
      {
         // Fills the role-name placeholder in the embedded FetchXML template with the fixed role
         // name whose members are counted.
         string fetch = Resources.RoleMemberCount_FetchXML.Replace("{ROLE_NAME}", "Renlerio Configurator - User");
         string fetchResult;
         try
         {
            fetchResult = Proxy.QueryFetch(fetch);
         }
         catch (Exception e)
         {
            // Wraps the failure with the full fetch text so the log shows exactly which query was
            // sent.
            throw new InvalidOperationException("Unable to perform query in CRM:\r\n" + fetch, e);
         }

         try
         {
            // The regex starts at the first "<user_count" and captures the digits between ">" and
            // the closing tag; for "<user_count>12</user_count>" the result is 12.
            int start = fetchResult.IndexOf("<user_count", StringComparison.InvariantCultureIgnoreCase);
            var regex = new Regex(">(?'USERCOUNT'\\d+)</user_count>", RegexOptions.ExplicitCapture | RegexOptions.Singleline);
            var match = regex.Match(fetchResult, start);
            if (match.Success)
            {
               int result = int.Parse(match.Groups["USERCOUNT"].Value);
               Log.WriteDiagIf(Diag.Info, () => fetchResult + "\r\n\r\nResult: " + result);
               return result;
            }

            // A reply with no digit match, and any parse error, ends up in the outer catch, which
            // rewraps it with the raw fetch result.
            throw new Exception("Unexpected FetchXML result.");
         }
         catch (Exception e)
         {
            throw new Exception("Error processing license result:\r\n" + fetchResult, e);
         }
      }

      /// <summary>
      /// Wraps a Guid as a typed securable id, storing the id in its string form.
      /// </summary>
      private static TypedSecurableId toSecId(SecurableTypeId typeId, Guid id, string name)
      {
         return new TypedSecurableId(typeId, id.ToString(), name);
      }

      /// <summary>
      /// Builds role → systemuserroles → systemuser inner joins with the user id filter on the
      /// innermost link, so only roles assigned directly to this user come back.
      /// </summary>
      private IEnumerable<CrmWhoAmI.CrmRole> getUserRoles(Guid userId)
      {
         var systemuserroleLink = new LinkEntity {
            LinkFromEntityName = "systemuserroles",
            LinkToEntityName = "systemuser",
            LinkFromAttributeName = "systemuserid",
            LinkToAttributeName = "systemuserid",
            JoinOperator = JoinOperator.Inner
         };
         // The user filter sits on the systemuserroles link's criteria instead of the root query,
         // because the root entity is role.
         systemuserroleLink.LinkCriteria.AddCondition("systemuserid", FetchConditionOperator.Equal, userId);

         var roleLink = new LinkEntity {
            LinkFromEntityName = "role",
            LinkToEntityName = "systemuserroles",
            LinkFromAttributeName = "roleid",
            LinkToAttributeName = "roleid",
            JoinOperator = JoinOperator.Inner
         };
         roleLink.LinkEntities.Add(systemuserroleLink);

         var query = new QueryExpression("role") {
            ColumnSet = new ColumnSet("roleid", "parentrootroleid", "name"),
         };
         query.LinkEntities.Add(roleLink);
         // Select is deferred, so each row becomes a CrmRole only as the caller enumerates; a
         // missing parentrootroleid maps to the Null identifier's Id.
         return Proxy.Query(query).Select(r => new CrmWhoAmI.CrmRole(r.GetKey("roleid").GetValueOrDefault(),
            r.GetLookup("parentrootroleid", CrmEntityIdentifier.Null).Id,
            r.GetString("name", null)));
      }

      /// <summary>
      /// Asks the server for the user's team memberships with one request and maps each team to a
      /// Team-typed securable id.
      /// </summary>
      private IEnumerable<TypedSecurableId> getUserTeams(Guid userId)
      {
         var request = new RetrieveTeamsSystemUserRequest {
            EntityId = userId,
            ColumnSet = new ColumnSet("teamid", "name"),
         };

         var response = (RetrieveTeamsSystemUserResponse) Proxy.ExecuteNative(request);
         // Reads teamid and name through the entity indexer with direct casts, so both columns
         // must be present in each returned team row.
         return response.EntityCollection.Entities.Select(t => toSecId(SecurableTypeId.Team, (Guid) t["teamid"], (string) t["name"]));
      }

      /// <summary>
      /// Loads the usersettings row keyed by the user id and turns its codes into .NET objects; a
      /// locale or UI language of 0 leaves that culture null.
      /// </summary>
      private CrmWhoAmI.CrmUserSettings getUserSettings(Guid userId)
      {
         var cu = Proxy.Retrieve(CrmName.usersettings, userId, new string[] { "timezonecode", "localeid", "uilanguageid" });
         // A missing timezonecode is read as 0 and still looked up in timezonedefinition.
         var tz = getTimeZoneFromCrmTimeZoneCode(cu.GetInt("timezonecode", 0).Value);
         int localeId = cu.GetInt("localeid", 0).Value;
         int uiLanguageId = cu.GetInt("uilanguageid", 0).Value;
         var ci = localeId != 0 ? new CultureInfo(localeId) : null;
         var ui = uiLanguageId != 0 ? new CultureInfo(uiLanguageId) : null;
         return new CrmWhoAmI.CrmUserSettings(cu, tz, ci, ui);
      }
      
      /// <summary>
      /// Maps a CRM time zone code to a .NET TimeZoneInfo by first reading the code's
      /// timezonedefinition row, then matching its standardname against the system zones.
      /// </summary>
      private TimeZoneInfo getTimeZoneFromCrmTimeZoneCode(int timeZoneCode)
      {
         var query = new QueryByAttribute("timezonedefinition") {ColumnSet = new ColumnSet(true)};
         query.AddAttributeValue("timezonecode", timeZoneCode);

         // Takes the first timezonedefinition row returned for the code.
         var crmTimeZone = ((EntityCollection) Proxy.QueryNative(query))[0].ToCrmEntity();
         string timeZoneStandardName = crmTimeZone.GetString("standardname", null);

         TimeZoneInfo result;
         try
         {
            // flat-out matching
            result = getTimeZone(timeZoneStandardName);
            // No exact match, so the lowercased CRM name is checked against a fixed table of CRM
            // names whose spelling differs from the system zone StandardName (missing space after
            // "E.", "Russia TZ n" forms, Mexico zones and others); names not in the table leave
            // result null.
            if (result == null)
            {
               // the match wasn't flat-out; use the matching logic to find a fuzzy match
               switch (timeZoneStandardName.ToLowerInvariant())
               {
                  // Case labels must stay lowercase because the switch value is lowered with
                  // ToLowerInvariant.
                  case "ekaterinburg standard time":
                     result = getTimeZone("Russia TZ 4 Standard Time");
                     break;

                  case "utc":
                     result = getTimeZone("Coordinated Universal Time");
                     break;

                  case "e.australia standard time":
                     result = getTimeZone("AUS Eastern Standard Time");
                     break;

                  case "cape verde standard time":
                     result = getTimeZone("Cabo Verde Standard Time");
                     break;

                  case "russia time zone 10":
                     result = getTimeZone("Russia TZ 10 Standard Time");
                     break;

                  case "e.europe standard time":
                     result = getTimeZone("E. Europe Standard Time");
                     break;

                  case "n.central asia standard time":
                     result = getTimeZone("Russia TZ 5 Standard Time");
                     break;

                  case "russia time zone 3":
                     result = getTimeZone("Russia TZ 3 Standard Time");
                     break;

                  case "north asia standard time":
                     result = getTimeZone("Russia TZ 6 Standard Time");
                     break;

                  case "yakutsk standard time":
                     result = getTimeZone("Russia TZ 8 Standard Time");
                     break;

                  case "vladivostok standard time":
                     result = getTimeZone("Russia TZ 9 Standard Time");
                     break;

                  case "north asia east standard time":
                     result = getTimeZone("Russia TZ 7 Standard Time");
                     break;

                  case "russia time zone 11":
                     result = getTimeZone("Russia TZ 11 Standard Time");
                     break;

                  case "e.africa standard time":
                     result = getTimeZone("E. Africa Standard Time");
                     break;

                  case "kaliningrad standard time":
                     result = getTimeZone("Russia TZ 1 Standard Time");
                     break;

                  case "w.australia standard time":
                     result = getTimeZone("W. Australia Standard Time");
                     break;

                  case "singapore standard time":
                     result = getTimeZone("Taipei Standard Time");
                     break;

                  case "russian standard time":
                     result = getTimeZone("Russia TZ 2 Standard Time");
                     break;

                  case "e.south america standard time":
                     result = getTimeZone("E. South America Standard Time");
                     break;

                  case "w.europe standard time":
                     result = getTimeZone("W. Europe Standard Time");
                     break;

                  case "cen.australia standard time":
                     result = getTimeZone("Cen. Australia Standard Time");
                     break;

                  case "w.central africa standard time":
                     result = getTimeZone("W. Central Africa Standard Time");
                     break;

                  // The Commonwealth Games 2006 names are legacy CRM zones that map back to the
                  // ordinary AUS Eastern and AUS Central zones.
                  case "canberra, melbourne, sydney(commonwealth games 2006)":
                     result = getTimeZone("AUS Eastern Standard Time");
                     break;

                  case "mexico standard time":
                     result = getTimeZone("Central Standard Time (Mexico)");
                     break;

                  case "mexico standard time 2":
                     result = getTimeZone("Mountain Standard Time (Mexico)");
                     break;

                  case "adelaide (commonwealth games 2006)":
                     result = getTimeZone("AUS Central Standard Time");
                     break;

                  case "hobart (commonwealth games 2006)":
                     result = getTimeZone("AUS Eastern Standard Time");
                     break;
               }
            }
         }
         catch (Exception e)
         {
            // Any error during matching is logged with the code and CRM name, and the server's own
            // time zone is used instead.
            Log.WriteException(e, $"Unable to resolve user's preferred time zone: ({timeZoneCode}) {timeZoneStandardName}\r\nDefaulting to server time zone.");
            result = TimeZoneInfo.Local;
         }

         // An unmatched name that did not throw also falls back to the server's local time zone.
         return result ?? TimeZoneInfo.Local;
      }

      private TimeZoneInfo getTimeZone(string standardName)
      {
         // Matches on each zone's StandardName, not its Id, using the AreEqual extension; the
         // first match wins.
         return _systemTimeZones.FirstOrDefault(tz => tz.StandardName.AreEqual(standardName));
      }

      // ==============================================================================================================================

      private QueryExpression getQueryExpressionFromSimpleQuery(SimpleQuery query)
      {
         // Lets the server translate the query's FetchXML source into a QueryExpression, then
         // overwrites paging from the SimpleQuery; a null paging token clears the cookie.
         var request = new FetchXmlToQueryExpressionRequest { FetchXml = query.Source };
         var resp = (FetchXmlToQueryExpressionResponse) Proxy.ExecuteNative(request);
         var expression = resp.Query;
         expression.PageInfo.PageNumber = query.Page;
         expression.PageInfo.Count = query.RecordsPerPage;
         expression.PageInfo.PagingCookie = query.PagingToken?.ToString();

         // The original criteria become a child of a fresh AND filter, so added conditions narrow
         // the server-built criteria instead of replacing them; buildFilter installs newFilter as
         // the root criteria when it adds root conditions.
         if (query.HasCriteria)
         {
            var newFilter = new FilterExpression();
            newFilter.Filters.Add(expression.Criteria);

            buildFilter(query.Criteria, expression, newFilter);
         }

         if (query.HasSort)
         {
            foreach (var order in query.Sort)
            {
               // Names such as "alias.column" sort on a joined entity: only the first two dot
               // parts are used, and if no link entity has that alias the sort is silently
               // dropped.
               if (order.ColumnName.Contains('.'))
               {
                  // deal with related entity ordering
                  var parts = order.ColumnName.Split('.');
                  string linkEntityAlias = parts[0];
                  string columnName = parts[1];

                  var linkEntity = findLinkEntity(expression.LinkEntities, linkEntityAlias);
                  if (linkEntity != null)
                  {
                     linkEntity.Orders.Add(new OrderExpression(columnName, getFetchOrder(order.Direction)));
                  }
               }
               else
               {
                  expression.Orders.Add(new OrderExpression(order.ColumnName, getFetchOrder(order.Direction)));
               }
            }
         }

         return expression;
      }

      /// <summary>
      /// Walks the filter tree recursively; conditions without a dot go into newFilter, and dotted
      /// "alias.column" conditions go into the criteria of the matching link entity.
      /// </summary>
      private static void buildFilter(Filter filter, QueryExpression expression, FilterExpression newFilter)
      {
         if (filter.HasConditions)
         {
            foreach (var condition in filter.Conditions)
            {
               if (condition.AttributeName.Contains('.'))
               {
                  // deal with related entity filtering
                  var parts = condition.AttributeName.Split('.');
                  string linkEntityAlias = parts[0];
                  string columnName = parts[1];

                  var linkEntity = findLinkEntity(expression.LinkEntities, linkEntityAlias);
                  if (linkEntity != null)
                  {
                     // The link's existing criteria are nested under a new AND filter before the
                     // condition is added, and the new filter replaces LinkCriteria so earlier
                     // link conditions are kept.
                     var newLinkFilter = new FilterExpression();
                     newLinkFilter.Filters.Add(linkEntity.LinkCriteria);

                     addCondition(newLinkFilter, columnName, condition.Operator, condition.Values.ToArray(), condition.BaseValueType);

                     linkEntity.LinkCriteria = newLinkFilter;
                  }
               }
               else
               {
                  addCondition(newFilter, condition.AttributeName, condition.Operator, condition.Values.ToArray(), condition.BaseValueType);
               }
            }

            // finish building the root-level filter
            expression.Criteria = newFilter;
         }

         // Nested filters reuse the same newFilter and expression, so their conditions are added
         // at the same root or link level as their parent's.
         if (filter.HasFilters)
         {
            foreach (var innerFilter in filter.Filters)
            {
               buildFilter(innerFilter, expression, newFilter);
            }
         }
      }

      /// <summary>
      /// Depth-first search over the link tree by EntityAlias, including nested links; returns the
      /// first alias match, or null if none matches.
      /// </summary>
      private static LinkEntity findLinkEntity(IEnumerable<LinkEntity> linkEntities, string linkEntityAlias)
      {
         foreach (var entity in linkEntities)
         {
            if (entity.EntityAlias == linkEntityAlias)
               return entity;
            if (entity.LinkEntities.Any())
            {
               var found = findLinkEntity(entity.LinkEntities, linkEntityAlias);
               if (found != null)
                  return found;
            }
         }
         return null;
      }

      /// <summary>
      /// Date-only operators get whole-day range handling; every other operator is passed through
      /// as a plain condition.
      /// </summary>
      private static void addCondition(FilterExpression filter, string attribute, ConditionOperator expOperator, object[] values, BaseValueType baseValueType)
      {
         if (isDateOnlyOperator(expOperator))
         {
            addDateExpression(filter, attribute, expOperator, values);
         }
         else
         {
            addExpression(filter, attribute, expOperator, values, baseValueType);
         }
      }

      /// <summary>
      /// Turns day-based operators into half-open ranges using the next day as an exclusive bound;
      /// if the first value is missing or not a DateTime, no condition is added.
      /// </summary>
      private static void addDateExpression(FilterExpression filter, string attribute, ConditionOperator expOperator, object[] values)
      {
         DateTime? date1 = values.Length >= 1 ? values[0] as DateTime? : null;
         DateTime? date2 = values.Length >= 2 ? values[1] as DateTime? : null;

         if (!date1.HasValue)
            return;

         switch (expOperator)
         {
            // "After day D" becomes attribute >= D + 1 day, so nothing on day D itself matches.
            case ConditionOperator.After:
               string b1 = prepConditionValue(date1.Value.AddDays(1d), BaseValueType.DateTime);
               filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(ConditionOperator.GreaterEqual), b1));
               break;
            // "Before day D" becomes attribute < D, excluding day D.
            case ConditionOperator.Before:
               string b2 = prepConditionValue(date1.Value, BaseValueType.DateTime);
               filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(ConditionOperator.LessThan), b2));
               break;
            case ConditionOperator.OnOrAfter:
               string b3 = prepConditionValue(date1.Value, BaseValueType.DateTime);
               filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(ConditionOperator.GreaterEqual), b3));
               break;
            // "On or before day D" becomes attribute < D + 1 day, so all of day D is included.
            case ConditionOperator.OnOrBefore:
               string b4 = prepConditionValue(date1.Value.AddDays(1d), BaseValueType.DateTime);
               filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(ConditionOperator.LessThan), b4));
               break;
            // Between and NotBetween need both dates; without a second DateTime the condition is
            // skipped.
            case ConditionOperator.DateBetween:
               if (!date2.HasValue)
                  break;
               addDateBetweenFilter(filter, attribute, date1.Value, date2.Value);
               break;
            case ConditionOperator.DateNotBetween:
               if (!date2.HasValue)
                  break;
               addDateNotBetweenFilter(filter, attribute, date1.Value, date2.Value);
               break;
            // On and NotOn are the Between and NotBetween ranges with the same day as both ends.
            case ConditionOperator.NotOn:
               addDateNotBetweenFilter(filter, attribute, date1.Value, date1.Value);
               break;
            case ConditionOperator.On:
               addDateBetweenFilter(filter, attribute, date1.Value, date1.Value);
               break;
         }
      }

      /// <summary>
      /// OR subfilter matching values outside the days: attribute &lt; D1 or attribute &gt;= D2 + 1
      /// day.
      /// </summary>
      private static void addDateNotBetweenFilter(FilterExpression filter, string attribute, DateTime date1, DateTime date2)
      {
         var subfilter = new FilterExpression(LogicalOperator.Or);
         string b1 = prepConditionValue(date1, BaseValueType.DateTime);
         subfilter.AddCondition(attribute, getFetchOperator(ConditionOperator.LessThan), b1);
         string b2 = prepConditionValue(date2.AddDays(1d), BaseValueType.DateTime);
         subfilter.AddCondition(attribute, getFetchOperator(ConditionOperator.GreaterEqual), b2);
         filter.AddFilter(subfilter);
      }

      /// <summary>
      /// AND subfilter covering whole days from D1 through D2: attribute &gt;= D1 and attribute
      /// &lt; D2 + 1 day; with D1 = D2 = D and no time of day, this matches exactly day D.
      /// </summary>
      private static void addDateBetweenFilter(FilterExpression filter, string attribute, DateTime date1, DateTime date2)
      {
         var subfilter = new FilterExpression(LogicalOperator.And);
         string b1 = prepConditionValue(date1, BaseValueType.DateTime);
         subfilter.AddCondition(new ConditionExpression(attribute, getFetchOperator(ConditionOperator.GreaterEqual), b1));
         string b2 = prepConditionValue(date2.AddDays(1d), BaseValueType.DateTime);
         subfilter.AddCondition(new ConditionExpression(attribute, getFetchOperator(ConditionOperator.LessThan), b2));
         filter.AddFilter(subfilter);
      }

      /// <summary>
      /// Each value is first turned into a string by the shared prep helper; operators that need a
      /// value add nothing when it comes back null or empty.
      /// </summary>
      private static void addExpression(FilterExpression filter, string attribute, ConditionOperator expOperator, object[] values, BaseValueType baseValueType)
      {
         string v1 = values.Length >= 1 ? prepConditionValue(values[0], baseValueType) : null;
         string v2 = values.Length >= 2 ? prepConditionValue(values[1], baseValueType) : null;
         switch (expOperator)
         {
            case ConditionOperator.NotBetween:
            case ConditionOperator.Between:
               if (!string.IsNullOrEmpty(v1) && !string.IsNullOrEmpty(v2))
               {
                  // Between and NotBetween pass both prepared values as the range bounds; if
                  // either is empty, the condition is skipped.
                  filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(expOperator), v1, v2));
               }
               break;
            case ConditionOperator.BeginsWith:
               if (!string.IsNullOrEmpty(v1))
               {
                  // BeginsWith becomes a Like with a trailing wildcard: "ab" becomes "ab%".
                  filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(expOperator), v1 + '%'));
               }
               break;
            case ConditionOperator.Contains:
            case ConditionOperator.DoesNotContain:
               if (!string.IsNullOrEmpty(v1))
               {
                  // Contains and DoesNotContain wrap the value in wildcards, "ab" becomes "%ab%",
                  // and getFetchOperator maps them to Like or NotLike.
                  filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(expOperator), '%' + v1 + '%'));
               }
               break;
            case ConditionOperator.Equal:
            case ConditionOperator.GreaterEqual:
            case ConditionOperator.GreaterThan:
            case ConditionOperator.LessEqual:
            case ConditionOperator.LessThan:
            case ConditionOperator.Like:
            case ConditionOperator.NotEqual:
            case ConditionOperator.NotLike:
               if (!string.IsNullOrEmpty(v1))
               {
                  filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(expOperator), v1));
               }
               break;
            // Null checks take no value, so any supplied values are ignored.
            case ConditionOperator.NotNull:
            case ConditionOperator.Null:
               filter.AddCondition(new ConditionExpression(attribute, getFetchOperator(expOperator)));
               break;
            // Unhandled operators, such as date-only ones passed here directly, are logged as a
            // warning and add no condition.
            default:
               Log.WriteWarningIf(Diag.Warning, $"Encountered invalid ConditionOperator while building fetch query. Operator: {expOperator}.");
               break;
         }
      }

      /// <summary>
      /// Maps the application's operators to SDK operators, folding BeginsWith and Contains into
      /// Like and DoesNotContain into NotLike; any other operator throws
      /// ArgumentOutOfRangeException.
      /// </summary>
      private static FetchConditionOperator getFetchOperator(ConditionOperator conditionOperator)
      {
         switch (conditionOperator)
         {
            case ConditionOperator.BeginsWith:
            case ConditionOperator.Contains:
            case ConditionOperator.Like:
               return FetchConditionOperator.Like;
            case ConditionOperator.DoesNotContain:
            case ConditionOperator.NotLike:
               return FetchConditionOperator.NotLike;
            case ConditionOperator.Equal:
               return FetchConditionOperator.Equal;
            case ConditionOperator.Between:
               return FetchConditionOperator.Between;
            case ConditionOperator.NotBetween:
               return FetchConditionOperator.NotBetween;
            case ConditionOperator.GreaterEqual:
               return FetchConditionOperator.GreaterEqual;
            case ConditionOperator.GreaterThan:
               return FetchConditionOperator.GreaterThan;
            case ConditionOperator.LessEqual:
               return FetchConditionOperator.LessEqual;
            case ConditionOperator.LessThan:
               return FetchConditionOperator.LessThan;
            case ConditionOperator.NotEqual:
               return FetchConditionOperator.NotEqual;
            case ConditionOperator.NotNull:
               return FetchConditionOperator.NotNull;
            case ConditionOperator.Null:
               return FetchConditionOperator.Null;
            default:
               throw new ArgumentOutOfRangeException(nameof(conditionOperator), conditionOperator, "Unsupported condition operator.");
         }
      }

      /// <summary>
      /// Any direction other than Ascending is treated as Descending.
      /// </summary>
      private static OrderType getFetchOrder(Order.OrderDirection direction)
      {
         return direction == Order.OrderDirection.Ascending ? OrderType.Ascending : OrderType.Descending;
      }

      /// <summary>
      /// Defers to the shared FetchXML utility, so the choice of date-only operators matches that
      /// utility.
      /// </summary>
      private static bool isDateOnlyOperator(ConditionOperator op)
      {
         return SimpleQueryToFetchXmlUtility.IsDateOnlyOperator(op);
      }

      /// <summary>
      /// Uses the shared FetchXML utility's value formatting, so both query paths format condition
      /// values the same way.
      /// </summary>
      private static string prepConditionValue(object value, BaseValueType baseValueType)
      {
         return SimpleQueryToFetchXmlUtility.PrepConditionValue(value, baseValueType);
      }
   }
}
