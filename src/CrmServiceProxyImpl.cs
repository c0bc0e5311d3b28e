/*
 * Wraps the Microsoft.Xrm.Sdk organization service behind the library's CRM proxy interfaces. It
 * reaches the server through an OrganizationServiceProxy, or through an OrganizationWebProxyClient
 * when the identifier carries an OAuth header, and all service calls go through _svc, which points
 * at whichever of the two was built. The constructor resolves the calling user's id and stamps it
 * as CallerId, and the impersonator members swap that id later. Retrieve, query and execute
 * methods convert between CrmEntity, CrmRequest and CrmResponse and the SDK types, optionally log
 * service faults and rethrow them as CrmException, and time calls through the invoke helpers.
 * Save, SaveNative and Delete run inside a static Polly policy that retries CrmException and, when
 * configured, caps concurrency with a bulkhead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renlerio.Common.Configuration;
using Renlerio.Common.Configuration.Settings;
using Renlerio.Common.Utility;
using Renlerio.Common.Xml;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.MSCrm.Configuration;
using Renlerio.MPC.Common.Integration.Query;
using Renlerio.MPC.Common.Network.WebClients;
using Renlerio.MSCrm.Core.Query;
using Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using Polly;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview
{
    public sealed class CrmServiceProxyImpl : ProxyBase, ICrmServiceProxy, ICrmProxyBase, IDisposable, ICrmServiceProxyCallerImpersonator
    {
        #region Private Members

        /// <summary>
        /// Shared by every instance to add jitter to retry delays; it is read only through Jitter,
        /// which locks it because Random is not thread-safe.
        /// </summary>
        private static readonly Random _random = new Random();
        /// <summary>
        /// Static, so one policy, bulkhead included, governs the Save, SaveNative and Delete calls
        /// of every proxy instance in the process; a ConcurrencyLimit therefore counts calls across
        /// all instances, not per proxy.
        /// </summary>
        private static readonly Policy<object> _sdkPolicy = CreateSdkPolicy();
	private static readonly WebApiClientSettings _webApiClientSettings = MSCrmSettings.ApiSettings;

        /// <summary>
        /// Set to whichever of the two proxies below the constructor creates; the other stays null
        /// for the lifetime of the instance, and later code picks a branch by testing which one is
        /// non-null.
        /// </summary>
        private readonly IOrganizationService _svc;
        private readonly OrganizationServiceProxy _orgSvcProxy;
        private readonly OrganizationWebProxyClient _orgWebProxy;
        private readonly ICrmIdentifier _crmId;
        private readonly MSCrmVersion _targetVersion;
        /// <summary>
        /// Assigned only when the target version is CRM2016 or later; for older versions it is left
        /// null.
        /// </summary>
        private readonly Lazy<WebApiServiceProxyImpl> _webApiProxy;

        /// <summary>
        /// The id currently sent as CallerId; _prevUserId holds the id to return to while
        /// impersonating and is Guid.Empty when no impersonation is active.
        /// </summary>
        private Guid _userId;
        private Guid _prevUserId;
        /// <summary>
        /// Built on first access to Helper and then reused.
        /// </summary>
        private ICrmServiceProxyHelper _helper;

        #endregion Private Members

        #region Constructors

        public CrmServiceProxyImpl(ICrmIdentifier crmIdentifier, NetworkCredential credentials, CrmUserIdentificationMode identificationMode)
        {
            // Keeps a clone rather than the caller's instance, and CrmIdentifier hands out a
            // further clone on each read.
            _crmId = (ICrmIdentifier)crmIdentifier.Clone();
            _targetVersion = _crmId.CrmVersion;

            IAuthenticationStrategy authStrategy;
            // Without an OAuth header the SOAP proxy is built from the network credentials, and
            // the web API strategy follows the auth mode: Windows credentials or a federated user.
            // With a header, the web proxy client is used and the header becomes a bearer token.
            if (crmIdentifier.OAuthHeader == null)
            {
                _orgSvcProxy = GetOrganizationServiceProxy(crmIdentifier, credentials);
                _svc = _orgSvcProxy;

                // Ten minutes (0 hours, 10 minutes, 0 seconds) per SOAP call; the web proxy client
                // keeps its own default.
                _orgSvcProxy.Timeout = new TimeSpan(0, 10, 0);
                if (crmIdentifier.CrmAuthMode == MSCrmAuthMode.Windows)
                {
                    authStrategy = new WebApi.WindowsAuthStrategy(credentials);
                }
                else
                {
                    authStrategy = new WebApi.FederatedUserAuthStrategy(credentials, WebApiServiceProxyImpl.GetXrmClientOptions(crmIdentifier), _webApiClientSettings.ClientId);
                }
            }
            else
            {
                _orgWebProxy = GetOrganizationWebProxy(crmIdentifier);
                _svc = _orgWebProxy;

                authStrategy = new WebApi.BearerTokenAuthStrategy(crmIdentifier.OAuthHeader);
            }

            // The user is resolved before any CallerId is set, so a WhoAmI request or systemuser
            // lookup runs as the authenticated account itself.
            _userId = getUserId(identificationMode);

            if (_targetVersion >= MSCrmVersion.CRM2016)
            {
                // The factory reads the _userId field when Value is first accessed, not now, so if
                // SetCallerId has run by then the web API proxy is built with the impersonated id.
                // It also captures the auth strategy chosen above.
                _webApiProxy = new Lazy<WebApiServiceProxyImpl>(() => new WebApiServiceProxyImpl(crmIdentifier, WebApiServiceProxyImpl.GetXrmClientOptions(crmIdentifier), authStrategy, _userId));
            }

            // Exactly one of these two checks succeeds, so only the proxy that was actually built
            // receives the resolved user id.
            if (_orgSvcProxy != null)
            {
                _orgSvcProxy.CallerId = _userId;
            }

            if (_orgWebProxy != null)
            {
                _orgWebProxy.CallerId = _userId;
            }
        }

        #endregion Constructors

        #region Private Static Methods

        private static Policy<object> CreateSdkPolicy()
        {
            // Inner policy: retries only CrmException, up to RetryLimit times, waiting jitter plus
            // the attempt number squared times RetryDelayScale milliseconds. For example, with a
            // scale of 200 the third retry waits 9 × 200 = 1800 ms plus 250 to 999 ms of jitter,
            // and a warning is logged before each retry.
            var sdkPolicy = Policy<object>
                .Handle<CrmException>()
                .WaitAndRetry(MSCrmSettings.SdkSettings.RetryLimit,
                    retryAttempt => TimeSpan.FromMilliseconds(Jitter + Math.Pow(retryAttempt, 2) * MSCrmSettings.SdkSettings.RetryDelayScale),
                    (result, timeSpan, retryCount, context) => Log.WriteWarning($"Retry {retryCount} ({timeSpan.TotalMilliseconds}ms) implemented by policy due to attempt failure."));

            // With a positive ConcurrencyLimit, the inner policy is wrapped in a Polly bulkhead
            // with no queue, so a call beyond the limit is rejected at once. The outermost policy
            // retries that rejection forever, and attempt % 5 cycles the squared term: attempts 5
            // and 10 wait only the jitter, while attempt 4 waits 16 × scale plus jitter.
            // CrmException retries happen while holding a bulkhead slot.
            return MSCrmSettings.SdkSettings.ConcurrencyLimit > 0
                ? Policy
                    .Handle<Polly.Bulkhead.BulkheadRejectedException>()
                    .WaitAndRetryForever(retryAttempt => TimeSpan.FromMilliseconds(Jitter + Math.Pow(retryAttempt%5, 2)*MSCrmSettings.SdkSettings.RetryDelayScale))
                    .Wrap(Policy.Bulkhead(MSCrmSettings.SdkSettings.ConcurrencyLimit))
                    .Wrap(sdkPolicy)
                : (Policy<object>)sdkPolicy;
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so the jitter lies between 250 and 999
        /// milliseconds inclusive.
        /// </summary>
        private static int Jitter { get { lock (_random) return _random.Next(250, 1000); } }

        #endregion Private Static Methods

        #region IDispose Members

        public void Dispose()
        {
        }

        #endregion IDispose Members

        #region Public Static Members

        /// <summary>
        /// Calls the MSCRM SDK Retrieve method, logging its duration when the diagnostics level is Detail or higher.
        /// </summary>
        private static Entity invokeGet(Func<Entity> fn, [System.Runtime.CompilerServices.CallerMemberName] string callingMethodName = "")
        {
            Entity retVal;

            // The Stopwatch and log line are only paid for at the Detail level or above; otherwise
            // the same delegate runs bare. Elapsed milliseconds are divided by 1000d to give
            // seconds, so 1530 ms is logged as 1.53.
            if (ExpSettings.Diagnostics.Level >= DiagnosticsLevel.Detail)
            {
                var sw = Stopwatch.StartNew();
                retVal = fn();
                sw.Stop();

                // The message names the logical name of the record that came back, together with
                // the calling member captured by CallerMemberName.
                Log.WriteDiag($"CRM proxy {callingMethodName} took {(sw.ElapsedMilliseconds/1000d)} seconds to retrieve 1 {retVal.LogicalName} record.");
            }
            else
            {
                retVal = fn();
            }


            return retVal;
        }

        /// <summary>
        /// Calls the MSCRM SDK Create method, logging its duration when the diagnostics level is Detail or higher.
        /// </summary>
        private static Guid invokeCreate(Func<Guid> fn, CrmName targetEntityName, [System.Runtime.CompilerServices.CallerMemberName] string callingMethodName = "")
        {
            Guid retVal;

            if (ExpSettings.Diagnostics.Level >= DiagnosticsLevel.Detail)
            {
                var sw = Stopwatch.StartNew();
                retVal = fn();
                sw.Stop();

                // Create results are logged with the target entity name passed in by the caller,
                // because the returned Guid carries no type.
                Log.WriteDiag($"CRM proxy {callingMethodName} took {(sw.ElapsedMilliseconds / 1000d)} seconds to complete ({targetEntityName}).");
            }
            else
            {
                retVal = fn();
            }

            return retVal;
        }

        /// <summary>
        /// Calls the MSCRM SDK RetrieveMultiple method, logging its duration when the diagnostics level is Detail or higher.
        /// </summary>
        private static EntityCollection invokeGetMult(Func<EntityCollection> fn, [System.Runtime.CompilerServices.CallerMemberName] string callingMethodName = "")
        {
            EntityCollection retVal;

            if (ExpSettings.Diagnostics.Level >= DiagnosticsLevel.Detail)
            {
                var sw = Stopwatch.StartNew();
                retVal = fn();
                sw.Stop();

                // Pluralises on the count: exactly 1 gives "record.", and any other count,
                // including 0, gives "records.".
                Log.WriteDiag($"CRM proxy {callingMethodName} took {(sw.ElapsedMilliseconds / 1000d)} seconds to retrieve {retVal.Entities.Count} {retVal.EntityName}{(1== retVal.Entities.Count ? " record." : " records.")}");
            }
            else
            {
                retVal = fn();
            }

            return retVal;
        }

        /// <summary>
        /// Calls the MSCRM SDK Execute method, logging its duration when the diagnostics level is Detail or higher.
        /// </summary>
        private static T invokeRequest<R, T>(Func<R, T> fn, R req, [System.Runtime.CompilerServices.CallerMemberName] string callingMethodName = "") where R : OrganizationRequest where T : OrganizationResponse
        {
            T retVal;

            if (ExpSettings.Diagnostics.Level >= DiagnosticsLevel.Detail)
            {
                var sw = Stopwatch.StartNew();
                retVal = fn(req);
                sw.Stop();

                // Appends "Request" to the request's RequestName, so a WhoAmI request is logged as
                // WhoAmIRequest.
                Log.WriteDiag($"CRM proxy {callingMethodName} took {(sw.ElapsedMilliseconds / 1000d)} seconds to complete ({req.RequestName}Request).");
            }
            else
            {
                retVal = fn(req);
            }

            return retVal;
        }

        /// <summary>
        /// Calls an MSCRM SDK action (e.g. Update, Delete), logging its duration when the diagnostics level is Detail or higher.
        /// </summary>
        private static void invokeAction(Action fn, CrmName targetEntityName, [System.Runtime.CompilerServices.CallerMemberName] string callingMethodName = "")
        {
            // Variant for calls with no result, such as Update and Delete; it times and logs the
            // same way as the helpers above.
            if (ExpSettings.Diagnostics.Level >= DiagnosticsLevel.Detail)
            {
                var sw = Stopwatch.StartNew();
                fn();
                sw.Stop();

                Log.WriteDiag($"CRM proxy {callingMethodName} took {(sw.ElapsedMilliseconds / 1000d)} seconds to complete ({targetEntityName}).");
            }
            else
            {
                fn();
            }
        }

        #endregion Public Static Methods

        #region ICrmServiceProxy Members

        MSCrmVersion ICrmProxyBase.CrmVersion => _targetVersion;
        /// <summary>
        /// Returns a fresh clone on each read, so callers never receive the instance stored in
        /// _crmId.
        /// </summary>
        ICrmIdentifier ICrmProxyBase.CrmIdentifier => (ICrmIdentifier)_crmId.Clone();
        /// <summary>
        /// Reads the endpoint address from whichever proxy the constructor built.
        /// </summary>
        Uri ICrmProxyBase.ServiceUri => _orgSvcProxy != null ? _orgSvcProxy.ServiceConfiguration.CurrentServiceEndpoint.Address.Uri : _orgWebProxy.Endpoint.Address.Uri;

        Guid ICrmServiceProxy.UserId => _userId;

        /// <summary>
        /// The first access runs the Lazy factory that builds the web API proxy.
        /// </summary>
        ICrmServiceProxy ICrmServiceProxy.WebApiProxy => _webApiProxy.Value;

        /// <summary>
        /// Overloads without a call context pass null, which the full overload treats the same as
        /// LogOnError being true.
        /// </summary>
        CrmEntity ICrmServiceProxy.Retrieve(CrmEntityIdentifier entityIdentifier, string[] columns) => ((ICrmServiceProxy)this).Retrieve(entityIdentifier, columns, null);

        CrmEntity ICrmServiceProxy.Retrieve(CrmEntityIdentifier entityIdentifier, string[] columns, CrmServiceProxyCallContext callContext)
        {
            CrmEntity retVal = null;

            try
            {
                // getColumnSetSpec turns a null or empty column list into "all columns". The SDK
                // Entity is converted to a CrmEntity, and the call is not run through _sdkPolicy,
                // so it is never retried.
                retVal = invokeGet(() => _svc.Retrieve(entityIdentifier.LogicalName, entityIdentifier.Id, getColumnSetSpec(columns))).ToCrmEntity();
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    var faultInfo = ex.Detail?.InnerFault?.Message;
                    CrmLog.LogException(ex, $"Failed to retrieve business entity ({entityIdentifier}).", faultInfo);
                }

                // A fault with no detail, or one carrying this particular error code, makes
                // Retrieve return null instead of throwing. Any other fault is rethrown as a
                // CrmException that keeps the original as its inner exception.
                if (ex.Detail == null || ex.Detail.ErrorCode == -2147220969)
                {
                    return null;
                }

                throw new CrmException(ex.Message, ex);
            }
            catch (Exception ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    CrmLog.LogException(ex, $"Failed to retrieve business entity ({entityIdentifier}).");
                }

                // Exceptions that are not service faults are rethrown unchanged after optional
                // logging.
                throw;
            }

            return retVal;
        }

        CrmEntity ICrmServiceProxy.Retrieve(CrmName entityName, Guid entityId, string[] columns) => ((ICrmServiceProxy)this).Retrieve(new CrmEntityIdentifier(entityName, entityId), columns);

        CrmEntity ICrmServiceProxy.Retrieve(CrmName entityName, Guid entityId, string[] columns, CrmServiceProxyCallContext callContext) => ((ICrmServiceProxy)this).Retrieve(new CrmEntityIdentifier(entityName, entityId), columns, callContext);

        Guid ICrmServiceProxy.Save(CrmEntity entity) => ((ICrmServiceProxy)this).Save(entity, null);

        Task<Guid> ICrmServiceProxy.SaveAsync(CrmEntity entity, CancellationToken cancellationToken = default(CancellationToken)) => ((ICrmServiceProxy)this).SaveAsync(entity, null, cancellationToken);

        Guid ICrmServiceProxy.Save(CrmEntity entity, CrmServiceProxyCallContext callContext)
        {
            Func<Guid> consistencyEngine;
            // If the entity carries related entities, the Strong model is forced regardless of the
            // configured SdkSettings.ConsistencyModel; otherwise the configured model picks the
            // engine.
            switch (entity.RelatedEntites.Any() ? ConsistencyModel.Strong : MSCrmSettings.SdkSettings.ConsistencyModel)
            {
                case ConsistencyModel.Strong:
                    // Strong: a single request carries the full entity, Update for an existing
                    // record or Create for a new one, and a newly created id is written back onto
                    // the CrmEntity.
                    consistencyEngine = () =>
                    {
                        if (!entity.IsNew)
                        {
                            return update(entity.ToEntity());
                        }

                        var retVal = create(entity.ToEntity());
                        entity.UpdateId(retVal);
                        return retVal;
                    };
                    break;

                case ConsistencyModel.BestEffort:
                    // BestEffort: a new record is first created as an empty shell from
                    // ToEmptyEntity, its id is stored on the entity, and then an Update sends the
                    // full attribute set. Existing records go straight to the Update.
                    consistencyEngine = () =>
                    {
                        var id = Guid.Empty;
                        var isNew = entity.IsNew;

                        try
                        {
                            if (isNew)
                            {
                                id = create(entity.ToEmptyEntity());
                                entity.UpdateId(id);
                            }

                            return update(entity.ToEntity());
                        }
                        catch (FaultException<OrganizationServiceFault> ex) when (ex.Detail.ErrorCode == -2147088238 || ex.Detail.ErrorCode == -2147163382)
                        {
                            // If the Update faults with either of these two codes, the error is
                            // swallowed and the id already on the entity is returned; a shell
                            // created above is kept.
                            return entity.Id;
                        }
                        catch when (isNew && id != Guid.Empty)
                        {
                            ((ICrmServiceProxy)this).Delete(entity.GetIdentifier());
                            // Reached after the shell has been deleted through the proxy's own
                            // Delete. Resetting Id to Guid.Empty makes the entity read as new
                            // again, so a retry by _sdkPolicy creates the record afresh instead of
                            // updating the deleted one.
                            entity.UpdateId(Guid.Empty);
                            throw;
                        }
                    };
                    break;

                default:
                    // An unrecognised model throws before any request is sent and outside the
                    // retry policy.
                    throw new NotSupportedException($"The consistency model {MSCrmSettings.SdkSettings.ConsistencyModel} is not supported by this integration.");
            }

            // The engine runs inside _sdkPolicy, whose Policy<object> result is why the Guid is
            // cast back. Only CrmException triggers a retry: SDK faults are converted below and so
            // are retried, while the read-only ArgumentException and other exceptions end the
            // call.
            return (Guid)_sdkPolicy.Execute(() =>
            {
                try
                {
                    if (entity.IsReadOnly)
                    {
                        throw new ArgumentException("Unable to save a readonly CrmEntity; a new instance must be created.");
                    }

                    if (callContext != null && callContext.DiagnosticLoggingLevel > LoggingLevel.None)
                    {
                        // The entity dump is written only when a call context asks for diagnostic
                        // logging above None.
                        Log.WriteDiagIf(1, () => (entity.IsNew ? "Create" : "Update") + $"\r\n\r\n{entity.ToDiagString()}");
                    }

                    return consistencyEngine();
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    if (callContext == null || callContext.LogOnError)
                    {
                        CrmLog.LogException(ex, $"Failed to save business entity ({entity.GetIdentifier()}).\r\n\r\n{getFaultStack(ex)}\r\n\r\n{entity.ToDiagString()}");
                    }
                    // The CrmException carries the fault stack text as its message and is the
                    // exception type _sdkPolicy retries; the original fault is not attached.
                    throw new CrmException(getFaultStack(ex));
                }
                catch (Exception ex)
                {
                    if (callContext == null || callContext.LogOnError)
                    {
                        CrmLog.LogException(ex, $"Failed to save business entity ({entity.GetIdentifier()}).\r\n\r\n{entity.ToDiagString()}");
                    }
                    throw;
                }
            });
        }

        /// <summary>
        /// Task.Run with the token only prevents the work from starting if the token is already
        /// cancelled; Save itself never sees the token.
        /// </summary>
        Task<Guid> ICrmServiceProxy.SaveAsync(CrmEntity entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken) => Task.Run(() => ((ICrmServiceProxy)this).Save(entity, callContext), cancellationToken);

        Guid ICrmServiceProxy.SaveNative(object entity) => ((ICrmServiceProxy)this).SaveNative(entity, null);

        Task<Guid> ICrmServiceProxy.SaveNativeAsync(object entity, CancellationToken cancellationToken) => ((ICrmServiceProxy)this).SaveNativeAsync(entity, null, cancellationToken);

        Guid ICrmServiceProxy.SaveNative(object entity, CrmServiceProxyCallContext callContext)
        {
            Func<Guid> consistencyEngine;
            // The argument must be an SDK Entity; any other object throws InvalidCastException
            // before the policy runs.
            var e = (Entity)entity;
            switch (e.RelatedEntities.Any() ? ConsistencyModel.Strong : MSCrmSettings.SdkSettings.ConsistencyModel)
            {
                case ConsistencyModel.Strong:
                    consistencyEngine = () =>
                    {
                        // On the native Entity, "new" means an empty Id, and created ids are
                        // written straight to e.Id.
                        if (!e.Id.IsEmpty())
                        {
                            return update(e);
                        }
                        var retVal = create(e);
                        e.Id = retVal;
                        return retVal;
                    };
                    break;

                case ConsistencyModel.BestEffort:
                    consistencyEngine = () =>
                    {
                        var id = Guid.Empty;
                        var isNew = e.Id.IsEmpty();

                        try
                        {
                            if (isNew)
                            {
                                // Same shell-then-update sequence as BestEffort in Save, applied
                                // to the SDK Entity.
                                id = create(e.ToEmptyEntity());
                                e.Id = id;
                            }

                            return update(e);
                        }
                        catch (FaultException<OrganizationServiceFault> ex) when (ex.Detail.ErrorCode == -2147088238 || ex.Detail.ErrorCode == -2147163382)
                        {
                            // The same two fault codes as in Save are swallowed, and the current
                            // Id is returned.
                            return e.Id;
                        }
                        catch when (isNew && id != Guid.Empty)
                        {
                            ((ICrmServiceProxy)this).Delete(e.ToCrmEntityIdentifier());
                            // Cleared after the rollback delete so that a policy retry creates the
                            // record again.
                            e.Id = Guid.Empty;
                            throw;
                        }
                    };
                    break;

                default:
                    throw new NotSupportedException($"The consistency model {MSCrmSettings.SdkSettings.ConsistencyModel} is not supported by this integration.");
            }

            return (Guid)_sdkPolicy.Execute(() =>
            {
                try
                {
                    // Unlike Save, there is no read-only check or diagnostic dump here, and log
                    // messages show only e.Id.
                    return consistencyEngine();
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    if (callContext == null || callContext.LogOnError)
                    {
                        CrmLog.LogException(ex, $"Failed to save business entity ({e.Id}).\r\n\r\n{getFaultStack(ex)}");
                    }
                    throw new CrmException(getFaultStack(ex));
                }
                catch (Exception ex)
                {
                    if (callContext == null || callContext.LogOnError)
                    {
                        CrmLog.LogException(ex, $"Failed to save business entity ({e.Id}).");
                    }
                    throw;
                }
            });
        }

        Task<Guid> ICrmServiceProxy.SaveNativeAsync(object entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken) => Task.Run(() => ((ICrmServiceProxy)this).SaveNative(entity, callContext), cancellationToken);

        void ICrmServiceProxy.Delete(CrmEntityIdentifier entityIdentifier) => ((ICrmServiceProxy)this).Delete(entityIdentifier, null);

        Task ICrmServiceProxy.DeleteAsync(CrmEntityIdentifier entityIdentifier, CancellationToken cancellationToken = default(CancellationToken)) => ((ICrmServiceProxy)this).DeleteAsync(entityIdentifier, null, cancellationToken);

        /// <summary>
        /// Runs inside _sdkPolicy, so faults converted to CrmException are retried up to the
        /// configured limit.
        /// </summary>
        void ICrmServiceProxy.Delete(CrmEntityIdentifier entityIdentifier, CrmServiceProxyCallContext callContext) => _sdkPolicy.Execute(() =>
        {
            try
            {
                if (callContext != null && callContext.DiagnosticLoggingLevel > LoggingLevel.None)
                {
                    Log.WriteDiagIf(1, () => $"Deleting {entityIdentifier.LogicalName} ({entityIdentifier.Id})");
                }
                // Timed and logged under the entity's logical name through invokeAction.
                invokeAction(() => _svc.Delete(entityIdentifier.LogicalName, entityIdentifier.Id), entityIdentifier.LogicalName);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    CrmLog.LogException(ex, $"Failed to delete business entity ({entityIdentifier}).\r\n\r\n{getFaultStack(ex)}");
                }
                throw new CrmException(getFaultStack(ex));
            }
            catch (Exception ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    CrmLog.LogException(ex, $"Failed to delete business entity ({entityIdentifier}).");
                }
                throw;
            }

            // The policy is typed Policy<object>, so the delegate must return a value; null stands
            // for "no result".
            return null;
        });

        /// <summary>
        /// As with SaveAsync, the token only matters before the task starts.
        /// </summary>
        Task ICrmServiceProxy.DeleteAsync(CrmEntityIdentifier entityIdentifier, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken) => Task.Run(() => ((ICrmServiceProxy)this).Delete(entityIdentifier, callContext), cancellationToken);

        /// <summary>
        /// These overloads build a CrmEntityIdentifier and forward, so all Delete paths share the
        /// policy and logging above.
        /// </summary>
        void ICrmServiceProxy.Delete(CrmName entityName, Guid entityId) => ((ICrmServiceProxy)this).Delete(new CrmEntityIdentifier(entityName, entityId), null);
        Task ICrmServiceProxy.DeleteAsync(CrmName entityName, Guid entityId, CancellationToken cancellationToken) => ((ICrmServiceProxy)this).DeleteAsync(new CrmEntityIdentifier(entityName, entityId), null, cancellationToken);
        void ICrmServiceProxy.Delete(CrmName entityName, Guid entityId, CrmServiceProxyCallContext callContext) => ((ICrmServiceProxy)this).Delete(new CrmEntityIdentifier(entityName, entityId), callContext);
        Task ICrmServiceProxy.DeleteAsync(CrmName entityName, Guid entityId, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken) => ((ICrmServiceProxy)this).DeleteAsync(new CrmEntityIdentifier(entityName, entityId), callContext, cancellationToken);

        /// <summary>
        /// Returns every entity from one RetrieveMultiple call, converted to CrmEntity, without
        /// paging data; failures are logged unconditionally because there is no call context.
        /// </summary>
        CrmEntity[] ICrmServiceProxy.Query(object queryObj)
        {
            try
            {
                // getQuery accepts a FetchXml string, a CrmQueryBase or a native QueryBase.
                var query = getQuery(queryObj);
                var entCol = invokeGetMult(() => _svc.RetrieveMultiple(query));
                var retVal = new List<CrmEntity>();
                retVal.AddRange(entCol.Entities.Select((e) => e.ToCrmEntity()));
                return retVal.ToArray();
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                var faultInfo = getFaultStack(ex);
                // Only a string query can be shown in the log, so the formatted FetchXml is added
                // just in that case.
                var extendedInfo = queryObj is string fetchXml ? $"{faultInfo}\r\n\r\nQuery:\r\n{fetchXml.FormatXml(false)}" : faultInfo;
                CrmLog.LogException(ex, "Unable to perform query in MSCRM.\r\n\r\n", extendedInfo);

                // Not run through _sdkPolicy, so the CrmException is returned to the caller
                // without a retry.
                throw new CrmException(getFaultStack(ex));
            }
            catch (Exception ex)
            {
                var extendedInfo = queryObj is string fetchXml ? $"Query:\r\n{fetchXml.FormatXml(false)}" : null;
                CrmLog.LogException(ex, "Unable to perform query in MSCRM.", extendedInfo);

                throw;
            }
        }

        /// <summary>
        /// Executes a FetchXml query
        /// </summary>
        string ICrmServiceProxy.QueryFetch(string fetchXml)
        {
            try
            {
                // ExecuteFetch hands back the raw FetchXml result string rather than entities.
                var req = new ExecuteFetchRequest { FetchXml = fetchXml };
                return invokeRequest(r => (ExecuteFetchResponse)_svc.Execute(r), req).FetchXmlResult;
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                var faultInfo = getFaultStack(ex);
                var extendedInfo = $"{faultInfo}\r\n\r\nQuery:\r\n{fetchXml.FormatXml(false)}";
                CrmLog.LogException(ex, "Unable to perform query in MSCRM.\r\n\r\n", extendedInfo);

                throw new CrmException(getFaultStack(ex));
            }
            catch (Exception ex)
            {
                // The formatted query text is logged in place of a fault stack, because non-fault
                // exceptions have none.
                CrmLog.LogException(ex, "Unable to perform query in MSCRM.\r\n\r\n", fetchXml.FormatXml(false));
                throw;
            }
        }

        CrmEntityPage ICrmServiceProxy.QueryPaged(object queryObj) => queryPagedImpl(queryObj);

        CrmEntityPage ICrmServiceProxy.QueryPaged(SimpleQuery query)
        {
            // The helper turns the SimpleQuery into a native QueryExpression, which then takes the
            // same path as any other query object.
            var qExp = ((ICrmServiceProxy)this).Helper.BuildNativeQueryExpressionFromSimpleQuery(query);
            return queryPagedImpl(qExp);
        }

        /// <summary>
        /// Performs a paged query
        /// </summary>
        private CrmEntityPage queryPagedImpl(object queryObj)
        {
            try
            {
                var query = getQuery(queryObj);
                var entCol = invokeGetMult(() => _svc.RetrieveMultiple(query));
                // The page keeps MoreRecords, PagingCookie and TotalRecordCount so the caller can
                // request the next page.
                return new CrmEntityPage(entCol.Entities.Select((e) => e.ToCrmEntity()).ToArray(), entCol.MoreRecords, entCol.PagingCookie, entCol.TotalRecordCount);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                var faultInfo = getFaultStack(ex);
                var extendedInfo = queryObj is string fetchXml ? $"{faultInfo}\r\n\r\nQuery:\r\n{fetchXml.FormatXml(false)}" : faultInfo;
                CrmLog.LogException(ex, "Unable to perform query in MSCRM.\r\n\r\n", extendedInfo);

                throw new CrmException(getFaultStack(ex));
            }
            catch (Exception ex)
            {
                var extendedInfo = queryObj is string fetchXml ? $"Query:\r\n{fetchXml.FormatXml(false)}" : null;
                CrmLog.LogException(ex, "Unable to perform query in MSCRM.", extendedInfo);

                throw;
            }
        }

        /// <summary>
        /// Performs a query of native query instances (e.g. FetchExpression, QueryExpression) against the MSCRM connection
        /// </summary>
        /// <param name="queryExpression">Must be a native query instance; note that string instances of FetchXml are NOT supported</param>
        object ICrmServiceProxy.QueryNative(object queryExpression)
        {
            try
            {
                // The argument is cast directly to QueryBase; a FetchXml string is not converted
                // here, so it fails the cast and is logged and rethrown by the general catch. The
                // raw EntityCollection is returned.
                return invokeGetMult(() => _svc.RetrieveMultiple((QueryBase)queryExpression));
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                CrmLog.LogException(ex, "Unable to perform query in MSCRM.\r\n\r\n", getFaultStack(ex));
                throw new CrmException(getFaultStack(ex));
            }
            catch (Exception ex)
            {
                CrmLog.LogException(ex, "Unable to perform query in MSCRM.");
                throw;
            }
        }

        CrmResponse ICrmServiceProxy.Execute(object request) => ((ICrmServiceProxy)this).Execute(request, null);

        CrmResponse ICrmServiceProxy.Execute(object request, CrmServiceProxyCallContext callContext)
        {
            CrmResponse retVal;

            try
            {
                // getOrganizationRequest accepts either a CrmRequest or a native
                // OrganizationRequest, and the SDK response is converted to a CrmResponse.
                retVal = invokeRequest(req => _svc.Execute(req), getOrganizationRequest(request)).ToCrmResponse();

                // For Create requests, the new id from the response's "id" value is written back
                // to the Target entity, so the caller's object reflects the created record. A
                // CrmRequest is checked first, then a native request.
                var reqCrm = request as CrmRequest;
                if (reqCrm != null)
                {
                    if (reqCrm.RequestName == "Create")
                    {
                        reqCrm.Get<CrmEntity>("Target").UpdateId(retVal.Get<Guid>("id"));
                    }
                }
                else
                {
                    var reqOrgSvc = request as OrganizationRequest;
                    if (reqOrgSvc != null)
                    {
                        if (reqOrgSvc.RequestName == "Create")
                        {
                            ((Entity)reqOrgSvc.Parameters["Target"]).Id = retVal.Get<Guid>("id");
                        }
                    }
                }

            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    CrmLog.LogException(ex, "Unable to execute the request in MSCRM.\r\n\r\n", getFaultStack(ex));
                }
                throw new CrmException(getFaultStack(ex));
            }
            catch (Exception ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    // Without a fault stack, the request's type name is logged to identify the
                    // failing request.
                    CrmLog.LogException(ex, "Unable to execute the request in MSCRM.", request.GetType().FullName);
                }
                throw;
            }

            return retVal;
        }

        CrmResponse ICrmServiceProxy.ExecuteMultiple(IEnumerable<object> requests, CrmExecuteMultipleSettings settings) => ((ICrmServiceProxy)this).ExecuteMultiple(requests, settings, null);

        CrmResponse ICrmServiceProxy.ExecuteMultiple(IEnumerable<object> requests, CrmExecuteMultipleSettings settings, CrmServiceProxyCallContext callContext)
        {
            CrmResponse retVal;

            try
            {
                // Materialised once, so the same list both builds the batch and is indexed later
                // by each response's RequestIndex.
                var reqList = requests.ToList();

                if (settings == null)
                {
                    // A null settings argument falls back to a default CrmExecuteMultipleSettings,
                    // whose ContinueOnError and ReturnResponses values are copied into the SDK
                    // settings.
                    settings = new CrmExecuteMultipleSettings();
                }
                var req = new ExecuteMultipleRequest
                {
                    Requests = new OrganizationRequestCollection(),
                    Settings = new ExecuteMultipleSettings { ContinueOnError = settings.ContinueOnError, ReturnResponses = settings.ReturnResponses }
                };
                // Select keeps the input order, so position i in reqList is request i in the
                // batch.
                req.Requests.AddRange(reqList.Select(getOrganizationRequest));
                retVal = invokeRequest(r => (ExecuteMultipleResponse)_svc.Execute(r), req).ToCrmResponse();

                // Writes created ids back onto the Target entities of the Create requests in the
                // batch.
                setMultipleCreateIds(reqList, retVal);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    CrmLog.LogException(ex, "Unable to execute the requests in MSCRM.\r\n\r\n", getFaultStack(ex));
                }
                throw new CrmException(getFaultStack(ex));
            }
            catch (Exception ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    CrmLog.LogException(ex, "Unable to execute the requests in MSCRM.");
                }
                throw;
            }

            return retVal;
        }

        CrmResponse ICrmServiceProxy.ExecuteTransaction(IEnumerable<object> requests) => ((ICrmServiceProxy)this).ExecuteTransaction(requests, null);

        CrmResponse ICrmServiceProxy.ExecuteTransaction(IEnumerable<object> requests, CrmServiceProxyCallContext callContext)
        {
            CrmResponse retVal;

            try
            {
                // Same flow as ExecuteMultiple, but ExecuteTransactionRequest takes no settings
                // object.
                var reqList = requests.ToList();
                var req = new ExecuteTransactionRequest
                {
                    Requests = new OrganizationRequestCollection(),
                };
                req.Requests.AddRange(reqList.Select(getOrganizationRequest));
                retVal = invokeRequest(r => (ExecuteTransactionResponse)_svc.Execute(r), req).ToCrmResponse();

                // Writes created ids back from the transaction's response items.
                setTransactionCreateIds(reqList, retVal);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    CrmLog.LogException(ex, "Unable to execute the requests in MSCRM.\r\n\r\n", getFaultStack(ex));
                }
                throw new CrmException(getFaultStack(ex));
            }
            catch (Exception ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    CrmLog.LogException(ex, "Unable to execute the requests in MSCRM.");
                }
                throw;
            }

            return retVal;
        }

        object ICrmServiceProxy.ExecuteNative(object request) => ((ICrmServiceProxy)this).ExecuteNative(request, null);

        object ICrmServiceProxy.ExecuteNative(object request, CrmServiceProxyCallContext callContext)
        {
            OrganizationResponse retVal;

            try
            {
                // The request must be a native OrganizationRequest, and the SDK response is
                // returned without conversion.
                retVal = invokeRequest(req => _svc.Execute(req), (OrganizationRequest)request);

                var reqOrgSvc = (OrganizationRequest)request;
                // For a Create, the boxed "id" result is unboxed to a Guid and stored on the
                // Target entity.
                if (reqOrgSvc.RequestName == "Create")
                {
                    ((Entity)reqOrgSvc.Parameters["Target"]).Id = (Guid)retVal.Results["id"];
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    CrmLog.LogException(ex, "Unable to execute the request in MSCRM.\r\n\r\n", getFaultStack(ex));
                }
                throw new CrmException(getFaultStack(ex));
            }
            catch (Exception ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    CrmLog.LogException(ex, "Unable to execute the request in MSCRM.", request.GetType().FullName);
                }
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Built on first access and cached; the helper receives this proxy instance.
        /// </summary>
        ICrmServiceProxyHelper ICrmServiceProxy.Helper => _helper ?? (_helper = new CrmServiceProxyHelper(this));
        #endregion ICrmServiceProxy Members

        #region Abandoned Interface Methods

        bool ICrmServiceProxy.Exists(CrmEntityIdentifier entityIdentifier, out CrmEntity entity)
        {
            throw new NotImplementedException("ICrmServiceProxy.Exists() is not yet implemented.");
        }

        bool ICrmServiceProxy.Exists(CrmName entityName, Guid entityId, out CrmEntity entity)
        {
            throw new NotImplementedException("ICrmServiceProxy.Exists() is not yet implemented.");
        }

        void ICrmServiceProxy.RecalculatePrice(CrmEntity entity, CrmServiceProxyCallContext callContext)
        {
            throw new NotImplementedException("ICrmServiceProxy.RecalculatePrice() is not implemented.");
        }

        Task ICrmServiceProxy.RecalculatePriceAsync(CrmEntity entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("ICrmServiceProxy.RecalculatePriceAsync() is not implemented.");
        }

        #endregion Abandoned Interface Methods

        #region Public Methods

        /// <summary>
        /// Affects only the web proxy client; with an OrganizationServiceProxy it does nothing.
        /// Replace removes every "Bearer " occurrence, so "Bearer abc" becomes "abc".
        /// </summary>
        public void ApplyOAuthHeaderToken(string oAuthToken)
        {
            if (_orgWebProxy != null)
            {
                _orgWebProxy.HeaderToken = oAuthToken.Replace("Bearer ", "");
            }
        }

        #endregion Public Methods

        #region ICrmServiceProxyCallerImpersonator Members

        void ICrmServiceProxyCallerImpersonator.SetCallerId(Guid callerId)
        {
            // Guid.Empty is rejected because RestoreCallerId uses an empty saved id to mean "not
            // impersonating".
            if (callerId.IsEmpty())
            {
                throw new ArgumentException("Unable to impersonate user; invalid systemuserid.");
            }

            // Only one level is remembered: a second SetCallerId before a restore replaces the
            // saved id with the currently impersonated one.
            _prevUserId = _userId;
            _userId = callerId;

            // The else branch relies on the constructor having built exactly one of the two
            // proxies.
            if (_orgSvcProxy != null)
            {
                _orgSvcProxy.CallerId = callerId;
            }
            else
            {
                _orgWebProxy.CallerId = callerId;
            }
        }

        void ICrmServiceProxyCallerImpersonator.RestoreCallerId()
        {
            // An empty saved id means no impersonation is active, so calling restore without a
            // prior SetCallerId throws.
            if (_prevUserId.IsEmpty())
            {
                throw new InvalidOperationException("Unable to restore the caller ID on the CrmServiceProxy; not impersonating a user.");
            }

            if (_orgSvcProxy != null)
            {
                _orgSvcProxy.CallerId = _prevUserId;
            }
            else
            {
                _orgWebProxy.CallerId = _prevUserId;
            }

            _userId = _prevUserId;
            // Clearing the saved id makes a second restore throw instead of reapplying the same
            // id.
            _prevUserId = Guid.Empty;
        }

        #endregion ICrmServiceProxyCallerImpersonator Members

        #region Private Methods

        private Guid create(Entity entity)
        {
            try
            {
                // The member name is passed explicitly for the timing log. On failure the
                // exception is written to the console and then rethrown unchanged.
                return invokeCreate(() => _svc.Create(entity), new CrmName(entity.LogicalName), nameof(create));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        private Guid update(Entity entity)
        {
            invokeAction(() => _svc.Update(entity), new CrmName(entity.LogicalName), nameof(update));
            // Update returns nothing, so the method returns the id the entity already carries; the
            // entity must have its Id set before the call.
            return entity.Id;
        }

        /// <summary>
        /// A null or empty list selects all columns with ColumnSet(true); ["name"] would fetch only
        /// the name attribute.
        /// </summary>
        private static ColumnSet getColumnSetSpec(string[] columns) => columns == null || columns.Length == 0 ? new ColumnSet(true) : new ColumnSet(columns);

        private Guid getUserId(CrmUserIdentificationMode identificationMode)
        {
            if (identificationMode is WhoAmIUserMode)
            {
                // WhoAmI runs before CallerId is set, so it reports the authenticated account. A
                // null response throws.
                var resp = invokeRequest(req => (WhoAmIResponse)_svc.Execute(req), new WhoAmIRequest());

                if (resp == null)
                {
                    throw new Exception("User not found in CRM; WhoAmIRequest returned NULL.");
                }

                return resp.UserId;
            }
            else if (identificationMode is LookupUserMode)
            {
                // Looks up systemuser records whose domainname equals the current Windows account
                // name. If several match, the first is used; if none match, an exception is
                // thrown.
                var account = WindowsIdentity.GetCurrent();
                var query = new QueryByAttribute("systemuser") { ColumnSet = new ColumnSet("systemuserid") };
                query.AddAttributeValue("domainname", account.Name);
                var sysUsers = invokeGetMult(() => _svc.RetrieveMultiple(query));

                if (sysUsers == null || sysUsers.Entities.Count == 0)
                {
                    throw new Exception("User not found in CRM: " + account.Name + "; not a valid CRM user.");
                }

                return sysUsers.Entities[0].GetAttributeValue<Guid>("systemuserid");
            }
            else if (identificationMode is ExplicitUserMode explicitUserMode)
            {
                // Takes the id as given, without a call to the server.
                return explicitUserMode.UserId;
            }
            else
            {
                // Any other identification mode is rejected.
                throw new ArgumentOutOfRangeException(nameof(identificationMode), $"Unexpected error calling user identification: {identificationMode}");
            }
        }

        private static string getFaultStack(FaultException<OrganizationServiceFault> er) => getFaultStack(er.Detail);

        /// <summary>
        /// Walks the InnerFault chain and numbers each message, so an outer fault "A" wrapping "B"
        /// yields "1: A" and "2: B" under a header. A null fault returns null, which then becomes
        /// the CrmException message.
        /// </summary>
        private static string getFaultStack(OrganizationServiceFault fault)
        {
            if (fault != null)
            {
                var sb = new StringBuilder();
                var count = 0;

                sb.AppendLine("Fault Stack:");
                sb.AppendLine("------------------------------");

                while (fault != null)
                {
                    sb.AppendFormat("{0}: {1}\r\n", ++count, fault.Message);
                    fault = fault.InnerFault;
                }

                return sb.ToString();
            }
            return null;
        }

        private static QueryBase getQuery(object queryObj)
        {
            if (queryObj is string fetchXml)
            {
                // A string is taken to be FetchXml.
                return new FetchExpression(fetchXml);
            }if (queryObj is CrmQueryBase crmQuery)
            {
                return crmQuery.ToQuery();
            }
            else
            {
                // Any other object is cast to QueryBase, and a non-query object throws
                // InvalidCastException.
                return (QueryBase)queryObj;
            }
        }

        private static OrganizationRequest getOrganizationRequest(object request)
        {
            if (request is CrmRequest crmRequest)
            {
                // CrmRequest is converted; anything else must already be an OrganizationRequest,
                // or the cast throws.
                return crmRequest.ToRequest();
            }
            else
            {
                return (OrganizationRequest)request;
            }
        }

        private static void setMultipleCreateIds(IReadOnlyList<object> requests, CrmResponse response)
        {
            // Each response item's RequestIndex points back to the request's position in the
            // submitted list.
            var responseItems = response.Get<List<CrmExecuteMultipleResponseItem>>("Responses");

            // Requests setting Id on create entities
            IReadOnlyList<CrmRequest> requestsCrm = null;
            // The first request decides how all of them are cast, so the list must be non-empty
            // and of one kind; a mixed list throws InvalidCastException.
            if (requests[0] is CrmRequest)
            {
                requestsCrm = requests.Select(x => (CrmRequest)x).ToList();
            }

            if (requestsCrm != null)
            {
                foreach (var respItem in responseItems)
                {
                    // Items whose Response is null are skipped by the null-conditional checks, as
                    // are non-Create responses. For example, requests [Update, Create, Create]
                    // with Create responses at indices 1 and 2 give ids to the targets at
                    // positions 1 and 2.
                    if (respItem?.Response?.ResponseName == "Create")
                    {
                        requestsCrm[respItem.RequestIndex].Get<CrmEntity>("Target").UpdateId(respItem.Response.Get<Guid>("id"));
                    }
                }
            }
            else
            {
                // Requests setting Id on create entities
                var requestsOrgSvc = requests.Select(x => (OrganizationRequest)x).ToList();
                foreach (var respItem in responseItems)
                {
                    if (respItem?.Response?.ResponseName == "Create")
                    {
                        ((Entity)requestsOrgSvc[respItem.RequestIndex].Parameters["Target"]).Id = respItem.Response.Get<Guid>("id");
                    }
                }
            }
        }

        private void setTransactionCreateIds(IReadOnlyList<object> requests, CrmResponse crmResponse)
        {
            // Same write-back as setMultipleCreateIds, reading transaction response items instead.
            var responseItems = crmResponse.Get<List<CrmExecuteTransactionResponseItem>>("Responses");

            // Requests setting Id on create entities
            IReadOnlyList<CrmRequest> requestsCrm = null;
            // As above, the first request's type decides how every request is cast.
            if (requests[0] is CrmRequest)
            {
                requestsCrm = requests.Select(x => (CrmRequest) x).ToList();
            }

            if (requestsCrm != null)
            {
                foreach (var respItem in responseItems)
                {
                    // Only Create responses carry an "id" to copy back onto their target entities.
                    if (respItem?.Response?.ResponseName == "Create")
                    {
                        requestsCrm[respItem.RequestIndex].Get<CrmEntity>("Target").UpdateId(respItem.Response.Get<Guid>("id"));
                    }
                }
            }
            else
            {
                // Requests setting Id on create entities
                var requestsOrgSvc = requests.Select(x => (OrganizationRequest)x).ToList();
                foreach (var respItem in responseItems)
                {
                    if (respItem?.Response?.ResponseName == "Create")
                    {
                        ((Entity)requestsOrgSvc[respItem.RequestIndex].Parameters["Target"]).Id = respItem.Response.Get<Guid>("id");
                    }
                }
            }

        }

        #endregion Private Methods
    }
}
