/*
 * Converts between the library's own query, request and response types and the Microsoft.Xrm.Sdk
 * types, as extension methods with no shared state. Queries enter through ToQuery, which picks a
 * builder by runtime type; private helpers then convert column sets, paging, filters and link
 * entities, recursing through nested filters and links. Requests enter through ToRequest, which
 * chooses a parameter builder from the message name. Responses come back through the ToCrmResponse
 * overloads, which copy results into a CrmResponse; the transaction and multiple overloads wrap
 * each inner response in an item carrying its index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Renlerio.MSCrm.Core.Query;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview {
    internal static class Conv {

        /// <summary>
        /// Only CrmQueryExpression and CrmQueryByAttribute are handled. Any other subtype throws
        /// ArgumentException, and so does a null src, because both type tests fail on null.
        /// </summary>
        public static Microsoft.Xrm.Sdk.Query.QueryBase ToQuery(this CrmQueryBase src) {
            Microsoft.Xrm.Sdk.Query.QueryBase q;
            if (src is CrmQueryExpression qe) {
                q = toQueryExpression(qe);
            }
            else if (src is CrmQueryByAttribute qba) {
                q = toQueryByAttribute(qba);
            }
            else {
                throw new ArgumentException("Query was not of expected type.");
            }
            return q;
        }

        /// <summary>
        /// A null src yields a null request. The message name is matched after ToUpperInvariant, so
        /// "create", "Update" and "DELETE" all select their special builders, while any other name
        /// takes the generic path.
        /// </summary>
        public static Microsoft.Xrm.Sdk.OrganizationRequest ToRequest(this CrmRequest src) {
            Microsoft.Xrm.Sdk.OrganizationRequest request = null;

            if (src != null) {
                request = new Microsoft.Xrm.Sdk.OrganizationRequest(src.RequestName);
                // Create and Update share one builder because both send the Target as a full
                // Entity, whereas Delete only needs a reference.
                if (src.RequestName.ToUpperInvariant() == "CREATE" || src.RequestName.ToUpperInvariant() == "UPDATE")
                {
                    request.Parameters = getCreateOrUpdateParams(src);                    
                }
                else if (src.RequestName.ToUpperInvariant() == "DELETE")
                {
                    request.Parameters = getDeleteParams(src);
                }
                else
                {
                    request.Parameters = getRequestParameters(src);
                }                
            }

            return request;
        }

        /// <summary>
        /// Values that are CrmProperty are converted with ToProp under the same key. Every other
        /// pair is added unchanged.
        /// </summary>
        private static Microsoft.Xrm.Sdk.ParameterCollection getRequestParameters(CrmRequest src)
        {
            Microsoft.Xrm.Sdk.ParameterCollection parameters = new Microsoft.Xrm.Sdk.ParameterCollection();

            foreach (var prop in src.EnumProperties())
            {
                if (prop.Value is CrmProperty)
                {
                    CrmProperty cp = prop.Value as CrmProperty;
                    parameters.Add(prop.Key, cp.ToProp());
                }
                else
                {
                    parameters.Add(prop);
                }
            }
            return parameters;
        }


        private static Microsoft.Xrm.Sdk.ParameterCollection getCreateOrUpdateParams(CrmRequest src)
        {
            Microsoft.Xrm.Sdk.ParameterCollection parameters = new Microsoft.Xrm.Sdk.ParameterCollection();

            foreach (var prop in src.EnumProperties())
            {
                    // The key is matched in any casing. For example, "target" holding a CrmEntity
                    // is re-added as "Target" with the converted Entity. A Target whose value is
                    // not a CrmEntity falls to the pass-through branch.
                    if (prop.Value is CrmEntity && prop.Key.ToUpperInvariant()=="TARGET")
                    {
                        CrmEntity target = (CrmEntity)prop.Value;
                    parameters.Add("Target", target.ToEntity());
                }
                    else
                    {
                        parameters.Add(prop);
                    }
                
            }
            return parameters;

        }

        private static Microsoft.Xrm.Sdk.ParameterCollection getDeleteParams(CrmRequest src)
        {
            Microsoft.Xrm.Sdk.ParameterCollection parameters = new Microsoft.Xrm.Sdk.ParameterCollection();

            foreach (var prop in src.EnumProperties())
            {
                    // The same key and type test is used here. The entity becomes an
                    // EntityReference built from only its Name and Id, so any attributes it
                    // carries are not sent.
                    if (prop.Value is CrmEntity && prop.Key.ToUpperInvariant() == "TARGET")
                    {
                        CrmEntity target = (CrmEntity)prop.Value;
                    parameters.Add("Target", new Microsoft.Xrm.Sdk.EntityReference(target.Name,target.Id));
                }
                    else
                    {
                        parameters.Add(prop);
                    }
                
            }
            return parameters;
        }


        /// <summary>
        /// A null src yields null. Otherwise every Results pair is copied by key into a CrmResponse
        /// that keeps the response name, and the values are not converted.
        /// </summary>
        public static CrmResponse ToCrmResponse(this Microsoft.Xrm.Sdk.OrganizationResponse src) {
            CrmResponse crmResp = null;

            if (src != null) {
                crmResp = new CrmResponse(src.ResponseName);
                foreach (var item in src.Results) {
                    crmResp.InternalSet(item.Key, item.Value);
                }
            }
            return crmResp;
        }

        /// <summary>
        /// A null src yields null. Each inner response is converted with the OrganizationResponse
        /// overload, because extension methods bind to the static type, so nested results are
        /// copied as plain key/value pairs.
        /// </summary>
        public static CrmResponse ToCrmResponse(this Microsoft.Xrm.Sdk.Messages.ExecuteTransactionResponse src)
        {
            CrmResponse crmResp = null;

            if (src != null)
            {
                crmResp = new CrmResponse(src.ResponseName);                

                List<CrmExecuteTransactionResponseItem> respItems = new List<CrmExecuteTransactionResponseItem>();

                for (int i = 0; i < src.Responses.Count; i++)
                {
                    var item = src.Responses[i];
                    // Here the index is the position in Responses. A null entry still produces an
                    // item, with a null response.
                    respItems.Add(new CrmExecuteTransactionResponseItem(i, item?.ToCrmResponse()));
                }
                crmResp.InternalSet("Responses", respItems.ToList());
            }
            return crmResp;
        }

        /// <summary>
        /// A null src yields null. Each item keeps the RequestIndex reported with it rather than
        /// its list position, so it still points at its originating request. A null inner Response
        /// stays null.
        /// </summary>
        public static CrmResponse ToCrmResponse(this Microsoft.Xrm.Sdk.Messages.ExecuteMultipleResponse src)
        {
            CrmResponse crmResp = null;

            if (src != null)
            {
                crmResp = new CrmResponse(src.ResponseName);
                crmResp.InternalSet("Responses", src.Responses.Select(item => new CrmExecuteMultipleResponseItem(item.RequestIndex, item.Response?.ToCrmResponse())).ToList());
            }
            return crmResp;
        }

        /// <summary>
        /// Orders are added in list order, which sets sort precedence. OrderType is cast by numeric
        /// value, so both enums must share numbering.
        /// </summary>
        private static Microsoft.Xrm.Sdk.Query.QueryExpression toQueryExpression(CrmQueryExpression src) {
            Microsoft.Xrm.Sdk.Query.QueryExpression qe = new Microsoft.Xrm.Sdk.Query.QueryExpression(src.EntityName) {
                ColumnSet = convColumnSet(src.ColumnSet),
                Distinct = src.Distinct,
                PageInfo = convPagingInfo(src.PageInfo),
                NoLock = src.NoLock,
                Criteria = convCriteria(src.Criteria)
            };

            foreach (var item in src.Orders) {
                qe.AddOrder(item.AttributeName, (Microsoft.Xrm.Sdk.Query.OrderType)item.OrderType);
            }

            // The lazy link sequence is materialised once, and AddRange runs only when it has
            // elements.
            var links = convLinkEntities(src.LinkEntities).ToArray();
            if (links.Length > 0) {
                qe.LinkEntities.AddRange(links);
            }

            return qe;
        }

        /// <summary>
        /// Only the name, columns, paging, orders and attribute/value pairs are carried over. Pairs
        /// are added in EnumAttributes order, with First as the attribute name and Second as its
        /// value.
        /// </summary>
        private static Microsoft.Xrm.Sdk.Query.QueryByAttribute toQueryByAttribute(CrmQueryByAttribute src) {
            Microsoft.Xrm.Sdk.Query.QueryByAttribute qba = new Microsoft.Xrm.Sdk.Query.QueryByAttribute(src.EntityName) {
                ColumnSet = convColumnSet(src.ColumnSet),
                PageInfo = convPagingInfo(src.PageInfo)
            };

            foreach (var item in src.Orders) {
                qba.AddOrder(item.AttributeName, (Microsoft.Xrm.Sdk.Query.OrderType)item.OrderType);
            }

            foreach (var item in src.EnumAttributes()) {
                qba.AddAttributeValue(item.First, item.Second);
            }

            return qba;
        }

        /// <summary>
        /// Null stays null. The shared CrmColumnSet.All instance, found by ==, becomes
        /// ColumnSet(true), meaning all columns. Any other set lists its column names explicitly.
        /// </summary>
        private static Microsoft.Xrm.Sdk.Query.ColumnSet convColumnSet(CrmColumnSet src) {
            if (src == null) {
                return null;
            } else if (CrmColumnSet.All == src) {
                return new Microsoft.Xrm.Sdk.Query.ColumnSet(true);
            } else {
                return new Microsoft.Xrm.Sdk.Query.ColumnSet(src.Columns);
            }
        }

        /// <summary>
        /// Null stays null. Otherwise the four paging fields are copied one to one.
        /// </summary>
        private static Microsoft.Xrm.Sdk.Query.PagingInfo convPagingInfo(CrmPagingInfo src) {
            if (src == null) return null;
            return new Microsoft.Xrm.Sdk.Query.PagingInfo() {
                Count = src.Count,
                PageNumber = src.PageNumber,
                PagingCookie = src.PagingCookie,
                ReturnTotalRecordCount = src.ReturnTotalRecordCount
            };
        }

        private static Microsoft.Xrm.Sdk.Query.FilterExpression convCriteria(CrmFilterExpression src) {
            if (src == null) return null;
            return convFilterExpression(src);
        }

        private static Microsoft.Xrm.Sdk.Query.ConditionExpression convConditionExpression(CrmConditionExpression src) {
            // The operator is matched by name through Enum.Parse on its ToString. A source
            // operator with no same-named ConditionOperator member throws ArgumentException here.
            // Values are passed through as given.
            return new Microsoft.Xrm.Sdk.Query.ConditionExpression(src.AttributeName, (Microsoft.Xrm.Sdk.Query.ConditionOperator)Enum.Parse(typeof(Microsoft.Xrm.Sdk.Query.ConditionOperator), src.Operator.ToString()), src.Values);
        }

        /// <summary>
        /// Conditions are added first, then each nested filter is converted by this same method.
        /// The result therefore mirrors the source tree to any depth.
        /// </summary>
        private static Microsoft.Xrm.Sdk.Query.FilterExpression convFilterExpression(CrmFilterExpression src) {
            Microsoft.Xrm.Sdk.Query.FilterExpression filter = new Microsoft.Xrm.Sdk.Query.FilterExpression(src.FilterOperator);
            foreach (var item in src.Conditions) {
                filter.AddCondition(convConditionExpression(item));
            }
            foreach (var item in src.Filters) {
                filter.AddFilter(convFilterExpression(item));
            }
            return filter;
        }

        /// <summary>
        /// The method is an iterator, so nothing is built until the caller enumerates. The join
        /// operator is matched by name, like condition operators.
        /// </summary>
        private static IEnumerable<Microsoft.Xrm.Sdk.Query.LinkEntity> convLinkEntities(CrmLinkEntity[] src) {
            if (src.Length == 0) yield break;
            foreach (var item in src) {
                Microsoft.Xrm.Sdk.Query.LinkEntity le = new Microsoft.Xrm.Sdk.Query.LinkEntity(item.LinkFromEntityName, item.LinkToEntityName,
                        item.LinkFromAttributeName, item.LinkToAttributeName, (Microsoft.Xrm.Sdk.Query.JoinOperator)Enum.Parse(typeof(Microsoft.Xrm.Sdk.Query.JoinOperator), item.JoinOperator.ToString())) {
                    Columns = convColumnSet(item.Columns),
                    EntityAlias = item.EntityAlias,
                    LinkCriteria = convCriteria(item.LinkCriteria)
                };
                // Child links are converted recursively and attached before the parent is yielded,
                // so each yielded LinkEntity already holds its whole subtree.
                var links = convLinkEntities(item.LinkEntities).ToArray();
                if (links.Length > 0) {
                    le.LinkEntities.AddRange(links);
                }
                yield return le;
            }
        }
    }
}
