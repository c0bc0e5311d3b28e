/*
 * Sends CRM Web API requests described as execution plans and completes each plan's task with its
 * result or its failure. WebApiClient.Execute waits for the authentication strategy to initialize,
 * then for a slot of the concurrency semaphore shared through the options. It runs sendAsync under
 * the options' Polly policy, checks the final status against the plan's expected codes and hands
 * the response to the plan. Any exception goes to the plan's Fail instead of to the caller. Each
 * attempt in sendAsync builds a new request, lets the strategy add headers for that attempt only,
 * turns a CrmEntity body into Web API JSON and reports a 401 to the strategy before returning the
 * response to the policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Polly;
using Renlerio.Common.Threading;
using Renlerio.MSCrm.Core;

namespace Renlerio.MPC.Common.Network.WebClients
{
    public enum UpsertRestriction
    {
        None,
        PreventCreate,
        PreventUpdate
    }

    public interface IDuplicateDetectionOption
    {
        bool EnableDuplicateDetection { get; set; }
    }

    /// <summary>How a client signs its requests in.</summary>
    public interface IAuthenticationStrategy
    {
        /// <summary>
        /// Execute awaits AuthInitialization before every plan. OnExecuteAsync runs once per
        /// attempt inside the policy, and OnUnauthorizedAsync runs after each 401.
        /// GetHttpClientHandler may return null, in which case a default handler is used.
        /// </summary>
        AsyncLazy<bool> AuthInitialization { get; }
        Task OnExecuteAsync(ExecutionPlanBase plan);
        Task OnUnauthorizedAsync();
        HttpClientHandler GetHttpClientHandler();
    }

    /// <summary>A request address relative to the client's root.</summary>
    public sealed class FluentUri
    {
        private readonly string _path;

        public FluentUri(string path)
        {
            _path = path;
        }

        public override string ToString() => _path;
    }

    /// <summary>One request to send, and the completion of its result.</summary>
    public abstract class ExecutionPlanBase
    {
        protected ExecutionPlanBase(HttpMethod method, FluentUri uri, object content)
        {
            Method = method;
            Uri = uri;
            Content = content;
        }

        /// <summary>
        /// This is a new value per plan and becomes the operation key of the Polly context.
        /// </summary>
        public Guid CorrelationId { get; } = Guid.NewGuid();
        public HttpMethod Method { get; }
        public FluentUri Uri { get; }
        public object Content { get; }
        /// <summary>
        /// Headers added by the strategy during an attempt are removed once they are copied, so
        /// this list keeps only the plan's own headers.
        /// </summary>
        public List<(string Name, string Value)> Headers { get; } = new List<(string Name, string Value)>();
        /// <summary>
        /// Any other final status fails the plan in Execute.
        /// </summary>
        public HttpStatusCode[] ExpectedCodes { get; protected set; } = { HttpStatusCode.OK, HttpStatusCode.NoContent };

        /// <summary>Completes the plan from a response with an expected status.</summary>
        public abstract Task HandleResponseAsync(HttpResponseMessage response);

        internal abstract void Fail(Exception exception);
    }

    public abstract class ExecutionPlan : ExecutionPlanBase
    {
        protected ExecutionPlan(HttpMethod method, FluentUri uri, object content = null) : base(method, uri, content)
        {
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps an awaiting caller's continuation from running
        /// inline on the thread that completes the plan, which is still inside Execute and holding
        /// a throttle slot.
        /// </summary>
        protected TaskCompletionSource<bool> PlanCompletion { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task Completion => PlanCompletion.Task;

        public override Task HandleResponseAsync(HttpResponseMessage response)
        {
            // TrySetResult does nothing if the plan already finished. The returned task is already
            // complete, so awaiting it does not wait.
            PlanCompletion.TrySetResult(true);
            return Completion;
        }

        /// <summary>
        /// TrySetException is ignored when the plan already has a result.
        /// </summary>
        internal override void Fail(Exception exception) => PlanCompletion.TrySetException(exception);
    }

    /// <summary>
    /// Subclasses must set PlanCompletion's result in their own HandleResponseAsync, since this
    /// class does not.
    /// </summary>
    public abstract class ExecutionPlan<TResult> : ExecutionPlanBase
    {
        protected ExecutionPlan(HttpMethod method, FluentUri uri, object content = null) : base(method, uri, content)
        {
        }

        protected TaskCompletionSource<TResult> PlanCompletion { get; } = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task<TResult> Completion => PlanCompletion.Task;

        internal override void Fail(Exception exception) => PlanCompletion.TrySetException(exception);
    }

    public sealed class WebApiClientOptions
    {
        public WebApiClientOptions(Uri rootApiUri, IAsyncPolicy<HttpResponseMessage> policy, int concurrencyLimit)
        {
            RootApiUri = rootApiUri;
            Policy = policy;
            // A limit of 0 or less means no practical limit; 4 allows four requests in flight
            // across every client that shares these options.
            Throttle = new SemaphoreSlim(concurrencyLimit > 0 ? concurrencyLimit : int.MaxValue);
        }

        public Uri RootApiUri { get; }
        public IAsyncPolicy<HttpResponseMessage> Policy { get; }
        internal SemaphoreSlim Throttle { get; }
    }

    /// <summary>Sends execution plans to a Web API, through the options' policy, and completes them.</summary>
    public sealed class WebApiClient
    {
        private readonly WebApiClientOptions _options;
        private readonly IAuthenticationStrategy _authStrategy;
        private readonly HttpClient _httpClient;

        public WebApiClient(WebApiClientOptions options, IAuthenticationStrategy authStrategy)
        {
            _options = options;
            _authStrategy = authStrategy;
            _httpClient = new HttpClient(authStrategy.GetHttpClientHandler() ?? new HttpClientHandler());
        }

        /// <summary>
        /// Returns null when the strategy is of another type.
        /// </summary>
        public T GetStrategy<T>() where T : class, IAuthenticationStrategy => _authStrategy as T;

        /// <summary>
        /// Exceptions never leave this task, which completes even when the plan fails. Callers read
        /// the outcome from the plan's Completion.
        /// </summary>
        public Task Execute(ExecutionPlanBase plan, CancellationToken cancellationToken) => Task.Run(async () =>
        {
            try
            {
                // Initialization is awaited before a slot is taken, so a slow sign-in holds no
                // slot.
                await _authStrategy.AuthInitialization;
                // WaitAsync sits outside the inner try, so a cancelled wait, which fails the plan
                // through the catch, releases no slot it never took.
                await _options.Throttle.WaitAsync(cancellationToken);
                try
                {
                    // The plan is stored in the context data so that policy handlers can reach it.
                    var context = new Context(plan.CorrelationId.ToString(), new Dictionary<string, object> { ["@@ExecutionPlan"] = plan });
                    // The response is disposed when this block ends, so the plan must read its
                    // content inside HandleResponseAsync.
                    using var response = await _options.Policy.ExecuteAsync((ctx, token) => sendAsync(plan, token), context, cancellationToken);
                    // For example, a final 404 becomes an HttpRequestException that carries the
                    // response body text.
                    if (!plan.ExpectedCodes.Contains(response.StatusCode))
                    {
                        throw new HttpRequestException($"{plan.Method} {plan.Uri} answered {(int)response.StatusCode} {response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
                    }
                    await plan.HandleResponseAsync(response);
                }
                finally
                {
                    _options.Throttle.Release();
                }
            }
            catch (Exception ex)
            {
                plan.Fail(ex);
            }
        });

        private async Task<HttpResponseMessage> sendAsync(ExecutionPlanBase plan, CancellationToken cancellationToken)
        {
            // Recording the count lets RemoveRange below drop only what OnExecuteAsync adds. With
            // two plan headers and an added Authorization header, RemoveRange(2, 1) leaves the
            // two, so a retry does not repeat the header.
            var planHeaders = plan.Headers.Count;
            await _authStrategy.OnExecuteAsync(plan);
            var request = new HttpRequestMessage(plan.Method, new Uri(_options.RootApiUri, plan.Uri.ToString()));
            foreach (var (name, value) in plan.Headers)
            {
                // Values are not validated. A content header name such as Content-Type is refused
                // by request headers, and TryAddWithoutValidation then returns false.
                request.Headers.TryAddWithoutValidation(name, value);
            }
            plan.Headers.RemoveRange(planHeaders, plan.Headers.Count - planHeaders);
            if (plan.Content != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(toJson(plan.Content)), Encoding.UTF8, "application/json");
            }

            var response = await _httpClient.SendAsync(request, cancellationToken);
            // A 401 is not thrown here. The strategy is told first, and the policy then decides
            // whether to retry.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                await _authStrategy.OnUnauthorizedAsync();
            }
            return response;
        }

        /// <summary>A record as the Web API takes it: lookups bound by "name@odata.bind".</summary>
        private static object toJson(object content)
        {
            // Content that is not a CrmEntity is serialized as it is.
            if (!(content is CrmEntity entity)) return content;

            // Property names are already unique ignoring case in the entity, so no two entries
            // collide here.
            var json = new Dictionary<string, object>();
            foreach (var prop in entity.EnumProperties())
            {
                switch (prop.Value)
                {
                    case CrmEntityIdentifier reference when reference.HasId:
                        json[prop.Name + "@odata.bind"] = $"/{reference.LogicalName.PluralValue}({reference.Id})";
                        break;
                    case CrmEntityIdentifier _:
                        // A reference without an Id is sent as null under the plain name.
                        json[prop.Name] = null;
                        break;
                    case CrmNamedValue option:
                        // An option set without a value is sent as null.
                        json[prop.Name] = option.HasValue ? option.Value : (int?)null;
                        break;
                    case CrmMultiSelect options:
                        // This sends the comma-joined string, such as "1,3".
                        json[prop.Name] = options.ToString();
                        break;
                    case CrmBooleanManagedProperty managed:
                        // Only Value is sent; CanBeChanged is dropped.
                        json[prop.Name] = managed.Value;
                        break;
                    default:
                        // All other values go to Json.NET's default serialization.
                        json[prop.Name] = prop.Value;
                        break;
                }
            }
            return json;
        }
    }
}
