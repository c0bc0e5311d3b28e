/*
 * Runs CRM create, update, delete and price recalculation through a Web API client. Each operation
 * becomes an execution plan that the client runs, and the caller awaits the plan's Completion
 * task. A call passes from the interface method, which traces the request and builds options
 * stamped with the current impersonated user, to a private helper that hands the plan to the
 * client and times the wait. All instances share static per-URL client options and one retry
 * policy wrapped around one circuit breaker, so repeated failures against any organisation open
 * the circuit for every proxy in the process. Every synchronous CRM operation and Helper throw
 * InvalidOperationException, and impersonation swaps the user ID with one level of undo.
 */
#region using

using Renlerio.Common.Configuration;
using Renlerio.Common.Configuration.Settings;
using Renlerio.Common.Extensions;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Configuration.Cfg;
using Renlerio.MPC.Common.Contracts;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MPC.Common.Integration.MSCrm.Configuration;
using Renlerio.MPC.Common.Integration.Query;
using Renlerio.MPC.Common.Network.WebClients;
using Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Polly;
using Polly.CircuitBreaker;
using Polly.Retry;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

#endregion using

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview
{
    /// <summary>
    /// The proxy interfaces are implemented explicitly, so callers reach the CRM operations only
    /// through an ICrmServiceProxy or ICrmServiceProxyCallerImpersonator reference.
    /// </summary>
    public sealed class WebApiServiceProxyImpl : ProxyBase, ICrmServiceProxy, IDisposable, ICrmServiceProxyCallerImpersonator
    {
        #region Declarations

        /// <summary>
        /// Fallback base address for when CrmWebApiUrl is null, used both for cached client options
        /// and for ServiceUri, so new Uri never receives null.
        /// </summary>
        private const string BlankUri = "http://my-crm-org";
        /// <summary>
        /// Process-wide cache of client options keyed by CrmWebUrl, filled by GetXrmClientOptions.
        /// </summary>
        private static readonly ConcurrentDictionary<string, WebApiClientOptions> _xrmClientOptions = new ConcurrentDictionary<string, WebApiClientOptions> ();
        /// <summary>
        /// Static field initializers run in textual order. The settings must be assigned before the
        /// two policy factories read them, and the breaker must exist before CreateResiliencyPolicy
        /// wraps it; reordering these lines would hand the factories null.
        /// </summary>
        private static readonly WebApiClientSettings _webApiClientSettings = MSCrmSettings.ApiSettings;
        private static readonly CircuitBreakerPolicy<HttpResponseMessage> _apiCircuitBreaker = CreateCircuitBreakerPolicy ();
        private static readonly IAsyncPolicy<HttpResponseMessage> _apiPolicy = CreateResiliencyPolicy ();
        /// <summary>
        /// Random is not safe for concurrent use, so every read goes through the lock in Jitter.
        /// </summary>
        private static readonly Random _random = new Random ();

        /// <summary>
        /// Built once per proxy from the options and authentication strategy given to the
        /// constructor; every plan in this class is executed through it.
        /// </summary>
        private readonly WebApiClient _xrmClient;
        private readonly ICrmIdentifier _crmId;
        private readonly MSCrmVersion _targetVersion;
        /// <summary>
        /// User ID placed in ImpersonatedUser on the options of each create, upsert and delete
        /// plan; SetCallerId and RestoreCallerId change it.
        /// </summary>
        private Guid _userId;
        /// <summary>
        /// Holds the user ID in force before the last SetCallerId; Guid.Empty means no
        /// impersonation is active.
        /// </summary>
        private Guid _prevUserId;
        private bool disposedValue = false;

        #endregion Declarations

        /// <summary>
        /// Keeps the result of Clone rather than the passed identifier, reads the target version
        /// from it once, and sets the starting user for impersonation.
        /// </summary>
        public WebApiServiceProxyImpl(ICrmIdentifier crmIdentifier, WebApiClientOptions options, IAuthenticationStrategy authStrategy, Guid userId)
        {
            _crmId = crmIdentifier.Clone() as ICrmIdentifier;
            _targetVersion = _crmId.CrmVersion;
            _userId = userId;
            _xrmClient = new WebApiClient(options, authStrategy);
        }

        #region Private Methods

        /// <summary>
        /// Random.Next excludes its upper bound, so each read yields 250 to 999 milliseconds of
        /// spread that is added to every retry delay.
        /// </summary>
        private static int Jitter { get { lock (_random) return _random.Next(250, 1000); } }

        /// <summary>
        /// Polly's advanced breaker opens when the failure ratio within the sampling window reaches
        /// ServiceDownThreshold, but only once at least ServiceDownThroughput calls were seen in
        /// that window. It then rejects calls for ServiceDownDuration before letting a trial call
        /// through.
        /// </summary>
        private static CircuitBreakerPolicy<HttpResponseMessage> CreateCircuitBreakerPolicy()
        {
            return Policy.Handle<HttpRequestException>()
                .Or<TimeoutException>()
                .OrResult<HttpResponseMessage>(response =>
                {
                    // Faulted responses are counted by status code, so a configured code such as
                    // 503 counts the same as a thrown HttpRequestException.
                    return _webApiClientSettings.RetryStatusCodes.Contains(response.StatusCode);
                }).AdvancedCircuitBreakerAsync(_webApiClientSettings.ServiceDownThreshold,
                                               _webApiClientSettings.ServiceDownSamplingWindow,
                                               _webApiClientSettings.ServiceDownThroughput,
                                               _webApiClientSettings.ServiceDownDuration,
                                               (result, delay) =>
                                               {
                                                   // The break callback logs only the configured
                                                   // duration and ignores the result and delay it
                                                   // receives.
                                                   Log.WriteError($"CRM Service administratively down for {_webApiClientSettings.ServiceDownDuration:g}.");
                                               },
                                               () =>
                                               {
                                                   Log.WriteError("CRM Service administratively restored.");
                                               });
        }

        /// <summary>
        /// Retry is the outer policy and the breaker the inner one (WrapAsync), so every attempt
        /// passes through the shared breaker. BrokenCircuitException is listed so that a call
        /// rejected by an open circuit is retried instead of failing at once.
        /// </summary>
        private static IAsyncPolicy<HttpResponseMessage> CreateResiliencyPolicy()
        {
            return Policy.Handle<HttpRequestException>()
                .Or<TimeoutException>()
                .Or<BrokenCircuitException>()
                .OrResult<HttpResponseMessage>(response =>
                {
                    return _webApiClientSettings.RetryStatusCodes.Contains(response.StatusCode);
                }).WaitAndRetryAsync(_webApiClientSettings.RetryLimit,
                                     (retryAttempt) =>
                                     {
                                         // A closed circuit gives quadratic backoff: with
                                         // RetryDelayScale 100, attempt 3 waits 3² × 100 = 900 ms
                                         // plus jitter, so 1150 to 1899 ms. An open or half-open
                                         // circuit waits 1.5 × ServiceDownDuration plus jitter, so
                                         // the retry lands after the break period has ended.
                                         return _apiCircuitBreaker.CircuitState == CircuitState.Closed
                                                     ? TimeSpan.FromMilliseconds(Jitter + (Math.Pow(retryAttempt, 2) * _webApiClientSettings.RetryDelayScale))
                                                     : TimeSpan.FromMilliseconds(Jitter + (_webApiClientSettings.ServiceDownDuration.TotalMilliseconds * 1.5));
                                     },
                                     async (result, timeSpan, retryCount, context) =>
                                     {
                                         // Prefers the response body as the reason. A thrown
                                         // exception leaves Result null, so the null task yields
                                         // null and the exception message is used.
                                         var reason = await (result.Result?.Content?.ReadAsStringAsync() ?? Task.FromResult<string>(null))
                                                      ?? result.Exception?.Message;
                                         // The plan is read from the Polly context entry the
                                         // client supplies; the as cast gives null for anything
                                         // else, and the log then shows an empty correlation ID.
                                         var plan = context["@@ExecutionPlan"] as ExecutionPlanBase;
                                         Log.WriteWarning($"Retry {retryCount} ({timeSpan.TotalMilliseconds}ms) implemented on plan {plan?.CorrelationId} by policy due to attempt failure: {reason}");
                                     }
                ).WrapAsync(_apiCircuitBreaker);
        }

        /// <summary>
        /// The first call for a given CrmWebUrl builds the options from CrmWebApiUrl, or from
        /// BlankUri when that is null, and later calls reuse them even if the identifier's API URL
        /// differs. Under contention GetOrAdd may run the factory more than once, but only one
        /// result is stored. All entries carry the same static policy and concurrency limit.
        /// </summary>
        public static WebApiClientOptions GetXrmClientOptions(ICrmIdentifier crmIdentifier)
        {
            return _xrmClientOptions.GetOrAdd(crmIdentifier.CrmWebUrl,
                                              key =>
                                              {
                                                  return new WebApiClientOptions(new Uri(crmIdentifier.CrmWebApiUrl ?? BlankUri),
                                                                                 _apiPolicy, _webApiClientSettings.ConcurrencyLimit);
                                              });
        }

        /// <summary>
        /// Times the awaited function only when the diagnostics level is Detail or higher;
        /// otherwise it just awaits it. CallerMemberName fills in the immediate caller, which here
        /// is the private helper such as createAsync, not the public interface method.
        /// </summary>
        async private static Task<Guid> invokeActionAsync(Func<Task<Guid>> fn, CrmName targetEntityName,
                                                        [CallerMemberName] string callingMethodName = "")
        {
            if (ExpSettings.Diagnostics.Level >= DiagnosticsLevel.Detail)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var result = await fn();
                sw.Stop();

                // Milliseconds are divided by 1000.0 to give seconds, for example 1534 ms is
                // logged as 1.534.
                Log.WriteDiag("CRM proxy (Web API)" + callingMethodName + " took " + sw.ElapsedMilliseconds / 1000.0 + " seconds to complete (" + targetEntityName.PluralValue + ").");

                return result;
            }
            return await fn();
        }

        /// <summary>
        /// Non-generic counterpart of the overload above, for plans that return no value.
        /// </summary>
        private async static Task invokeActionAsync(Func<Task> fn, CrmName targetEntityName,
                                                    [CallerMemberName] string callingMethodName = "")
        {
            if (ExpSettings.Diagnostics.Level >= DiagnosticsLevel.Detail)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                await fn();
                sw.Stop();

                Log.WriteDiag("CRM proxy (Web API)" + callingMethodName + " took " + sw.ElapsedMilliseconds / 1000.0 + " seconds to complete (" + targetEntityName.PluralValue + ").");
            }
            else
                await fn();
        }

        /// <summary>
        /// Execute is called without being awaited and before the stopwatch starts. The timed part
        /// is only the wait on plan.Completion, which supplies the new record's ID. The same
        /// pattern is used for upsert, delete and price recalculation below.
        /// </summary>
        private Task<Guid> createAsync(CreateExecutionPlan plan, CrmName entityName, CancellationToken cToken)
        {
            _xrmClient.Execute(plan, cToken);

            return invokeActionAsync(() =>
            {
                return plan.Completion;
            }, entityName);
        }

        private Task upsertAsync(UpsertExecutionPlan plan, CrmName entityName, CancellationToken cToken)
        {
            _xrmClient.Execute(plan, cToken);

            return invokeActionAsync(() =>
            {
                return plan.Completion;
            }, entityName);
        }

        private Task deleteAsync(DeleteExecutionPlan plan, CrmName entityName, CancellationToken cToken)
        {
            _xrmClient.Execute(plan, cToken);

            return invokeActionAsync(() =>
            {
                return plan.Completion;
            }, entityName);
        }

        #endregion Private Methods

        #region ICrmServiceProxy

        // methods

        /////////////// IMPLICIT ///////////////
        Guid ICrmServiceProxy.UserId => _userId;
        /// <summary>
        /// Returns this instance, since it already is the Web API proxy.
        /// </summary>
        ICrmServiceProxy ICrmServiceProxy.WebApiProxy => this;

        /////////////// SYNC ///////////////
        MSCrmVersion ICrmProxyBase.CrmVersion => _targetVersion;
        /// <summary>
        /// No helper exists for this proxy, so reading the property throws.
        /// </summary>
        ICrmServiceProxyHelper ICrmServiceProxy.Helper => throw new InvalidOperationException("This method is not supported.");
        /// <summary>
        /// Hands out the result of Clone on each read, not the stored field itself.
        /// </summary>
        ICrmIdentifier ICrmProxyBase.CrmIdentifier => _crmId.Clone() as ICrmIdentifier;
        /// <summary>
        /// Built on each read from the current CrmWebApiUrl, falling back to BlankUri when it is
        /// null.
        /// </summary>
        Uri ICrmProxyBase.ServiceUri => new Uri(_crmId.CrmWebApiUrl ?? BlankUri);

        /// <summary>
        /// Synchronous deletes are rejected; callers must use DeleteAsync.
        /// </summary>
        void ICrmServiceProxy.Delete(CrmEntityIdentifier entityIdentifier)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        void ICrmServiceProxy.Delete(CrmEntityIdentifier entityIdentifier, CrmServiceProxyCallContext callContext)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        void ICrmServiceProxy.Delete(CrmName entityName, Guid entityId, CrmServiceProxyCallContext callContext)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        void ICrmServiceProxy.Delete(CrmName entityName, Guid entityId)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        /////////////// ASYNC ///////////////
        Task ICrmServiceProxy.DeleteAsync(CrmEntityIdentifier entityIdentifier, CancellationToken cancellationToken)
        {
            // Each shorter DeleteAsync overload passes a null call context to the full overload. A
            // null context means no request trace, but failures are still logged.
            return (this as ICrmServiceProxy).DeleteAsync(entityIdentifier, null, cancellationToken);
        }

        Task ICrmServiceProxy.DeleteAsync(CrmName entityName, Guid entityId, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken)
        {
            return (this as ICrmServiceProxy).DeleteAsync(new CrmEntityIdentifier(entityName, entityId), callContext, cancellationToken);
        }

        Task ICrmServiceProxy.DeleteAsync(CrmName entityName, Guid entityId, CancellationToken cancellationToken)
        {
            return (this as ICrmServiceProxy).DeleteAsync(new CrmEntityIdentifier(entityName, entityId), null, cancellationToken);
        }

        // Deletes a CRM entity asynchronously.
        async Task ICrmServiceProxy.DeleteAsync(CrmEntityIdentifier entityIdentifier, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken)
        {
            // Options and plan are built inside the try, so any failure there is logged with the
            // entity identifier and rethrown unchanged.
            try
            {
                // trace the request.
                if (callContext != null && callContext.DiagnosticLoggingLevel > LoggingLevel.None)
                {
                    // Tracing runs only when the call context asks for diagnostics, and the
                    // message is built lazily and written at Verbose level.
                    Log.WriteDiagIf(CallContext.LogLevel.Verbose,
                                       () =>
                                       {
                                           return "Deleting " + entityIdentifier.LogicalName + " (" + entityIdentifier.Id + ")";
                                       });
                }

                // The delete runs as whichever user is current, either the constructor's user or
                // one set by SetCallerId.
                var options = new DeleteOptions(entityIdentifier)
                {
                    ImpersonatedUser = _userId
                };
                var plan = new DeleteExecutionPlan(options);

                // execute
                await deleteAsync(plan, entityIdentifier.LogicalName, cancellationToken);
            }
            catch (Exception ex)
            {
                // Logging is skipped only when a context is given and it turns LogOnError off; the
                // exception is always rethrown.
                if (callContext == null || callContext.LogOnError)
                {
                    CrmLog.LogException(ex, "Failed to delete business entity (" + entityIdentifier + ").");
                }
                throw;
            }
        }

        /// <summary>
        /// The synchronous execute and query-style members from here on all throw; only the async
        /// save, delete and price operations run.
        /// </summary>
        CrmResponse ICrmServiceProxy.Execute(object request)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        CrmResponse ICrmServiceProxy.Execute(object request, CrmServiceProxyCallContext callContext)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        CrmResponse ICrmServiceProxy.ExecuteMultiple(IEnumerable<object> requests, CrmExecuteMultipleSettings settings)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        CrmResponse ICrmServiceProxy.ExecuteMultiple(IEnumerable<object> requests, CrmExecuteMultipleSettings settings, CrmServiceProxyCallContext callContext)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        object ICrmServiceProxy.ExecuteNative(object request)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        object ICrmServiceProxy.ExecuteNative(object request, CrmServiceProxyCallContext callContext)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        CrmResponse ICrmServiceProxy.ExecuteTransaction(IEnumerable<object> requests, CrmServiceProxyCallContext callContext)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        CrmResponse ICrmServiceProxy.ExecuteTransaction(IEnumerable<object> requests)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        bool ICrmServiceProxy.Exists(CrmEntityIdentifier entityIdentifier, out CrmEntity entity)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        bool ICrmServiceProxy.Exists(CrmName entityName, Guid entityId, out CrmEntity entity)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        void ICrmServiceProxy.RecalculatePrice(CrmEntity entity, CrmServiceProxyCallContext callContext)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        async Task ICrmServiceProxy.RecalculatePriceAsync(CrmEntity entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken)
        {
            // The identifier is read before the try, so a failure in GetIdentifier propagates
            // without the failure log.
            var entityIdentifier = entity.GetIdentifier();
            try
            {
                // trace the request.
                if (callContext != null && callContext.DiagnosticLoggingLevel > LoggingLevel.None)
                {
                    // Unlike delete and save, this trace is written at Usage level.
                    Log.WriteDiagIf(CallContext.LogLevel.Usage,
                                       () =>
                                       {
                                           return String.Format("Recalculating price for {0} ({1})", entityIdentifier.LogicalName, entityIdentifier.Id);
                                       });
                }

                // These options set no ImpersonatedUser.
                var recalcOptions = new RecalculatePriceOptions(entityIdentifier);
                var plan = new RecalculatePriceExecutionPlan(recalcOptions);

                // execute
                await recalculatePriceAsync(plan, entityIdentifier.LogicalName, cancellationToken);
            }
            catch (Exception ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    CrmLog.LogException(ex, "Failed to recalculate price for entity (" + entityIdentifier + ").");
                }
                throw;
            }
        }

        /// <summary>
        /// Same pattern as createAsync: the plan is started, then only the wait on its completion
        /// is timed.
        /// </summary>
        private Task recalculatePriceAsync(RecalculatePriceExecutionPlan plan, CrmName entityName, CancellationToken cToken)
        {
            _xrmClient.Execute(plan, cToken);

            return invokeActionAsync(() =>
            {
                return plan.Completion;
            }, entityName);
        }

        CrmEntity[] ICrmServiceProxy.Query(object query)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        string ICrmServiceProxy.QueryFetch(string fetchXml)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        object ICrmServiceProxy.QueryNative(object query)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        CrmEntityPage ICrmServiceProxy.QueryPaged(object query)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        CrmEntityPage ICrmServiceProxy.QueryPaged(SimpleQuery query)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        CrmEntity ICrmServiceProxy.Retrieve(CrmEntityIdentifier entityIdentifier, String[] columns)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        CrmEntity ICrmServiceProxy.Retrieve(CrmEntityIdentifier entityIdentifier, String[] columns, CrmServiceProxyCallContext callContext)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        CrmEntity ICrmServiceProxy.Retrieve(CrmName entityName, Guid entityId, String[] columns)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        CrmEntity ICrmServiceProxy.Retrieve(CrmName entityName, Guid entityId, String[] columns, CrmServiceProxyCallContext callContext)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        /// <summary>
        /// Synchronous saves throw; SaveAsync is the working entry point.
        /// </summary>
        Guid ICrmServiceProxy.Save(CrmEntity entity)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        Guid ICrmServiceProxy.Save(CrmEntity entity, CrmServiceProxyCallContext callContext)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        // Saves a CRM entity asynchronously.
        Task<Guid> ICrmServiceProxy.SaveAsync(CrmEntity entity, CancellationToken cancellationToken)
        {
            // Delegates with a null call context, so no trace is written but failures are logged.
            return (this as ICrmServiceProxy).SaveAsync(entity, null, cancellationToken);
        }

        // Saves a CRM entity asynchronously.
        async Task<Guid> ICrmServiceProxy.SaveAsync(CrmEntity entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken)
        {
            try
            {
                // Read-only entities are rejected inside the try, so this ArgumentException also
                // goes through the failure log.
                if (entity.IsReadOnly)
                    throw new ArgumentException("Unable to save a readonly CrmEntity; a new instance must be created.");

                // trace the request.
                if (callContext != null && callContext.DiagnosticLoggingLevel > LoggingLevel.None)
                {
                    Log.WriteDiagIf(CallContext.LogLevel.Verbose,
                                       () =>
                                       {
                                           return (entity.IsNew ? "Create" : "Update") + "\r\n\r\n"
                                                   + entity.ToDiagString();
                                       });
                }

                // create and configure the SDK request.
                Func<Task<Guid>> saveFn;
                // Any related entities force the eventual path whatever the configured model;
                // otherwise the configured model picks the path. Only Session or an unknown value
                // can reach the throwing case, and only from configuration.
                switch (entity.RelatedEntites.Any() ? ConsistencyModel.Eventual : MSCrmSettings.ApiSettings.ConsistencyModel)
                {
                    case ConsistencyModel.Eventual:
                        saveFn = async () =>
                        {
                            // Eventual path, one request per save. A new entity is created in full
                            // and gets the returned ID. An existing one is upserted with
                            // PreventCreate so that a missing record is not created in its place.
                            if (entity.IsNew)
                            {
                                var options = new CreateOptions(entity)
                                {
                                    ImpersonatedUser = _userId
                                };
                                var plan = new CreateExecutionPlan(options);

                                var id = await createAsync(plan, entity.Name, cancellationToken);
                                entity.UpdateId(id);

                                return id;
                            }
                            else
                            {
                                var options = new UpsertOptions(entity)
                                {
                                    ImpersonatedUser = _userId,
                                    Restriction = UpsertRestriction.PreventCreate
                                };
                                var plan = new UpsertExecutionPlan(options);

                                await upsertAsync(plan, entity.Name, cancellationToken);
                                return entity.Id;
                            }
                        };
                        break;

                    case ConsistencyModel.Strong:
                        saveFn = async () =>
                        {
                            // Strong path for a new entity: an empty record is created first to
                            // get an ID, then the full entity is upserted with no restriction. An
                            // existing entity skips the create and goes straight to the upsert.
                            var assignedId = Guid.Empty;
                            var isNew = entity.IsNew;
                            try
                            {
                                if (isNew)
                                {
                                    // Only an empty copy of the entity is created here; its
                                    // attribute values are written by the upsert below.
                                    var options = new CreateOptions(entity.ToEmptyCrmEntity())
                                    {
                                        ImpersonatedUser = _userId
                                    };
                                    var plan = new CreateExecutionPlan(options);

                                    assignedId = await createAsync(plan, entity.Name, cancellationToken);
                                    entity.UpdateId(assignedId);
                                }

                                // After the create the entity holds its assigned ID, so this
                                // upsert updates that record instead of making another.
                                var upsertOptions = new UpsertOptions(entity)
                                {
                                    ImpersonatedUser = _userId
                                };
                                var upsertPlan = new UpsertExecutionPlan(upsertOptions);

                                await upsertAsync(upsertPlan, entity.Name, cancellationToken);
                                return entity.Id;
                            }
                            catch when (isNew && assignedId != Guid.Empty)
                            {
                                // The filter admits only failures after the create returned an ID.
                                // In that case the record just created is deleted to undo the
                                // partial save. A failure in the create itself leaves assignedId
                                // empty and skips this block.
                                var options = new DeleteOptions(entity.GetIdentifier())
                                {
                                    ImpersonatedUser = _userId
                                };
                                var plan = new DeleteExecutionPlan(options);

                                // The compensating delete is started without being awaited and
                                // cannot be cancelled by the caller's token; its outcome does not
                                // change the exception rethrown below.
                                _ = deleteAsync(plan, entity.Name, CancellationToken.None);

                                throw;
                            }
                        };
                        break;

                    case ConsistencyModel.Session:
                    default:
                        // Thrown inside the try, so the unsupported model is logged like any other
                        // save failure.
                        throw new NotSupportedException($"The consistency model {MSCrmSettings.ApiSettings.ConsistencyModel} is not supported by this integration.");
                }

                // The chosen delegate runs only here, so the options, including the impersonated
                // user, are built at this point.
                return await saveFn.Invoke();
            }
            catch (Exception ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    // The log includes the identifier and the full diagnostic text of the entity.
                    CrmLog.LogException(ex, $"Failed to save business entity ({entity.GetIdentifier()}).\r\n\r\n{entity.ToDiagString()}");
                }
                throw;
            }
        }

        /// <summary>
        /// The synchronous native saves throw; SaveNativeAsync is the working entry point.
        /// </summary>
        Guid ICrmServiceProxy.SaveNative(object entity)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        Guid ICrmServiceProxy.SaveNative(object entity, CrmServiceProxyCallContext callContext)
        {
            throw new InvalidOperationException("This method is not supported.");
        }

        // Saves a CRM entity asynchronously.
        Task<Guid> ICrmServiceProxy.SaveNativeAsync(object entity, CancellationToken cancellationToken)
        {
            // Delegates with a null call context, as SaveAsync does.
            return (this as ICrmServiceProxy).SaveNativeAsync(entity, null, cancellationToken);
        }

        // Saves a CRM entity asynchronously.
        async Task<Guid> ICrmServiceProxy.SaveNativeAsync(object entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken)
        {
            // The cast and the conversion run before the try. A non-Entity argument therefore
            // throws InvalidCastException without the failure log.
            var nativeEntity = (Entity)entity;
            // Each SDK attribute is converted using the entity's formatted values into a read-only
            // CrmEntity, which is then made writable so the save path can change its ID.
            var crmEntity = CrmEntity.CreateReadOnly(new CrmName(nativeEntity.LogicalName), nativeEntity.Id, nativeEntity.Attributes.Select(kvp => kvp.FromProp(nativeEntity.FormattedValues))).MakeWritable(x => x.GetTargetPropType());

            try
            {
                // trace the request.
                if (callContext != null && callContext.DiagnosticLoggingLevel > LoggingLevel.None)
                {
                    Log.WriteDiagIf(CallContext.LogLevel.Verbose,
                                       () =>
                                       {
                                           return (crmEntity.IsNew ? "Create" : "Update") + "\r\n\r\n"
                                                   + "Native Entity";
                                       });
                }

                // create and configure the SDK request.
                Func<Task<Guid>> saveFn;
                // Same selection as SaveAsync, but the related-entity test reads the SDK entity's
                // RelatedEntities.
                switch (nativeEntity.RelatedEntities.Any() ? ConsistencyModel.Eventual : MSCrmSettings.ApiSettings.ConsistencyModel)
                {
                    case ConsistencyModel.Eventual:

                        saveFn = async () =>
                        {
                            if (crmEntity.IsNew)
                            {
                                var options = new CreateOptions(crmEntity)
                                {
                                    ImpersonatedUser = _userId
                                };
                                var plan = new CreateExecutionPlan(options);

                                var id = await createAsync(plan, crmEntity.Name, cancellationToken);
                                // The new ID is written back to the caller's SDK entity, and that
                                // entity's Id is what this save returns.
                                nativeEntity.Id = id;
                                return id;
                            }
                            else
                            {
                                var options = new UpsertOptions(crmEntity)
                                {
                                    ImpersonatedUser = _userId,
                                    Restriction = UpsertRestriction.PreventCreate
                                };
                                var plan = new UpsertExecutionPlan(options);

                                await upsertAsync(plan, crmEntity.Name, cancellationToken);
                                return nativeEntity.Id;
                            }
                        };
                        break;

                    case ConsistencyModel.Strong:
                        saveFn = async () =>
                        {
                            // Create-then-upsert, as in SaveAsync. The ID lands on the SDK entity
                            // first and is then copied into the converted entity so that the
                            // upsert targets the new record.
                            if (crmEntity.IsNew)
                            {
                                var createPlan = new CreateExecutionPlan(new CreateOptions(crmEntity.ToEmptyCrmEntity()) { ImpersonatedUser = _userId });
                                nativeEntity.Id = await createAsync(createPlan, crmEntity.Name, cancellationToken);
                                crmEntity.UpdateId(nativeEntity.Id);
                            }

                            var options = new UpsertOptions(crmEntity)
                            {
                                ImpersonatedUser = _userId
                            };
                            var plan = new UpsertExecutionPlan(options);

                            await upsertAsync(plan, crmEntity.Name, cancellationToken);
                            return nativeEntity.Id;
                        };
                        break;

                    case ConsistencyModel.Session:
                    default:
                        throw new NotSupportedException($"The consistency model {MSCrmSettings.ApiSettings.ConsistencyModel} is not supported by this integration.");
                }

                return await saveFn.Invoke();
            }
            catch (Exception ex)
            {
                if (callContext == null || callContext.LogOnError)
                {
                    // Only the converted entity's ID is logged, with no diagnostic dump of its
                    // attributes.
                    CrmLog.LogException(ex, $"Failed to save business entity ({crmEntity.Id}).");
                }
                throw;
            }
        }

        #region IDisposable Support

        /// <summary>
        /// Sets the flag once; a second call finds it set and does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Updates the token only when the client holds a BearerTokenAuthStrategy. With any other
        /// strategy GetStrategy yields null, and the call does nothing.
        /// </summary>
        public void ApplyOAuthHeaderToken(string oAuthToken)
        {
            _xrmClient.GetStrategy<BearerTokenAuthStrategy>()?.UpdateBearerToken(oAuthToken);
        }

        #endregion IDisposable Support

        #endregion ICrmServiceProxy

        #region ICrmServiceProxyCallerImpersonator

        /// <summary>
        /// An empty caller ID is rejected before any state changes.
        /// </summary>
        void ICrmServiceProxyCallerImpersonator.SetCallerId(Guid callerId)
        {
            if (callerId.IsEmpty())
                throw new ArgumentException("Unable to impersonate user; invalid systemuserid.");

            // Only one level is kept: calling this twice replaces the saved ID with the first
            // impersonated user, so a restore returns to that user, not to the original one.
            _prevUserId = _userId;
            _userId = callerId;
        }

        void ICrmServiceProxyCallerImpersonator.RestoreCallerId()
        {
            // Throws when no impersonation is active, including on a second restore in a row.
            if (_prevUserId.IsEmpty())
                throw new InvalidOperationException("Unable to restore the caller ID on the CrmServiceProxy; not impersonating a user.");

            _userId = _prevUserId;
            // Clearing the saved ID marks impersonation as ended, so the next RestoreCallerId
            // fails until SetCallerId is called again.
            _prevUserId = Guid.Empty;
        }

        #endregion ICrmServiceProxyCallerImpersonator
    }
}
