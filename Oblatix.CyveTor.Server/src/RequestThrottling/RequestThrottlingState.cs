/*
 * Decides, for each incoming request, whether it may run now, must wait in a queue, or is refused,
 * based on a set of throttling rules. WaitAsync finds the enabled rules whose filters match the
 * request. Then, under one lock, it either starts the request by counting it against every matched
 * rule, queues it as a PendingRequest whose task completes later, or returns a refusal with an
 * optional retry delay. Disposing the result of a started request calls StopRequest, which
 * releases its counts and starts the first queued request that now fits. The counters, the queue
 * and the warning stopwatch are shared and are only changed while _syncRoot is held.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Server.Security;
using Newtonsoft.Json;

using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.RequestThrottling;

public class RequestThrottlingState
{
    /// <summary>
    /// One completed task shared by every request that matches no rule, so those requests allocate
    /// nothing.
    /// </summary>
    public static readonly Task<RequestThrottlingWaitResult> NotThrottledTask =
        Task.FromResult(RequestThrottlingWaitResult.NotThrottled);

    /// <summary>
    /// Treats two filters as equal when type, method and path match, with method and path compared
    /// ignoring case; used to merge filters that repeat within or across rules.
    /// </summary>
    private static readonly ThrottlingRuleFilterEquivalentComparer FilterComparer =
        new ThrottlingRuleFilterEquivalentComparer();

    /// <summary>
    /// Queue length above which a log line is written; MinTimeBetweenPendingRequestWarnings limits
    /// how often that happens.
    /// </summary>
    private static readonly int PendingRequestCountWarning = 100;

    private static readonly TimeSpan MinTimeBetweenPendingRequestWarnings =
        TimeSpan.FromMinutes(1);

    /// <summary>
    /// When both bounds are set, a refused request gets a random retry delay drawn from them; if
    /// either is null, no delay is suggested.
    /// </summary>
    private readonly int? _minRetryAfter;
    private readonly int? _maxRetryAfter;
    /// <summary>
    /// Rules after duplicate filters are removed; a rule's index here is also the index of its
    /// counters in _rulePendingCounts and _ruleRequestCounts.
    /// </summary>
    private readonly ThrottlingRule[] _rules;
    private readonly object _syncRoot = new object();
    private readonly ThreadSafeRandom _random = new ThreadSafeRandom();

    private readonly ThrottledRulePendingCount[] _rulePendingCounts;
    /// <summary>
    /// Waiting requests in arrival order; StopRequest scans it from the front.
    /// </summary>
    private readonly LinkedList<PendingRequest> _pendingRequests = new LinkedList<PendingRequest>();
    private readonly ThrottledRuleRequestCount[] _ruleRequestCounts;

    /// <summary>
    /// Path patterns keyed by the filter's path text, ignoring case, so each pattern is built once;
    /// it is concurrent because matching runs outside the lock.
    /// </summary>
    private readonly
        ConcurrentDictionary<string, PathWildcardPattern> _pathPatternCache = new
        ConcurrentDictionary<string, PathWildcardPattern>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null until the first warning; after that it times the gap since the last warning.
    /// </summary>
    private Stopwatch _pendingRequestWarningStopwatch;

    public RequestThrottlingState(ThrottlingRule[] rules, int? minRetryAfter, int? maxRetryAfter)
    {
        _minRetryAfter = minRetryAfter;
        _maxRetryAfter = maxRetryAfter;

        _rules = RemoveDuplicateFilters(rules);
        _rules.Each(r => ApplicationLog.WriteInfo("Request throttling rule added: " + r.ToJson()));

        // A rule without MaxQueueLength gets int.MaxValue, so that rule never refuses for queue
        // length; MaxQueueLength 0 refuses any request that cannot start at once.
        _rulePendingCounts = _rules
            .Select(r => new ThrottledRulePendingCount(r.MaxQueueLength.GetValueOrDefault(int.MaxValue))).ToArray();
        _ruleRequestCounts = _rules.Select(r => new ThrottledRuleRequestCount(r)).ToArray();
    }

    public int PendingRequestCount
    {
        get
        {
            lock (_syncRoot)
            {
                return _pendingRequests.Count;
            }
        }
    }

    public Task<RequestThrottlingWaitResult> WaitAsync(ThrottlingRequestInfo request,
        CancellationToken cancellationToken)
    {
        // Materialised once because the lazy iterator would re-evaluate every rule on each
        // enumeration, and the indexes are used several times.
        var ruleMatchIndexes = GetRuleMatches(request).ToArray();

        Profiler.Info("RuleMatchCount", ruleMatchIndexes.Length.ToString());

        if (!ruleMatchIndexes.Any())
        {
            return NotThrottledTask;
        }

        PendingRequest pendingRequest;

        lock (_syncRoot)
        {
            // The request starts only if every matched rule has room; one full rule sends it to
            // the queue. The check and the count happen under the same lock, so two requests
            // cannot both take the last slot.
            if (ruleMatchIndexes.All(i => _ruleRequestCounts[i].CanAdd(request)))
            {
                return Task.FromResult(StartRequest(request, ruleMatchIndexes));
            }

            // Returns null when any matched rule's queue is already full.
            pendingRequest = AddToPendingRequests(request, ruleMatchIndexes, cancellationToken);
        }

        Profiler.Info("PendingRequest", pendingRequest != null ? "1" : "0");

        // A queued request's task completes when StopRequest starts it or its token cancels it;
        // null means the queue was full, so a refusal is returned.
        return pendingRequest?.TaskCompletionSource.Task ?? QueueFullResult();
    }

    /// <summary>
    /// Refusal: RequestAllowed false and no dispose action, so disposing it releases nothing.
    /// </summary>
    private Task<RequestThrottlingWaitResult> QueueFullResult()
    {
        bool requestAllowed = false;
        int? retryAfter;

        if (_minRetryAfter != null && _maxRetryAfter != null)
        {
            retryAfter = _random.Next(_minRetryAfter.Value, _maxRetryAfter.Value);
        }
        else
        {
            retryAfter = null;
        }

        return Task.FromResult(new RequestThrottlingWaitResult(requestAllowed, retryAfter, null));
    }

    private PendingRequest AddToPendingRequests(ThrottlingRequestInfo request, int[] ruleMatchIndexes,
        CancellationToken cancellationToken)
    {
        // All-or-nothing: queue counts go up only when each matched rule has room, so a refused
        // request leaves no counts behind.
        if (ruleMatchIndexes.All(i => _rulePendingCounts[i].CanAdd()))
        {
            ruleMatchIndexes.Each(i => _rulePendingCounts[i].Add());
        }
        else
        {
            return null;
        }

        // The task is completed inside the lock in StopRequest; asynchronous continuations keep
        // awaiting code from running on that thread while _syncRoot is held.
        var taskCompletionSource =
            new TaskCompletionSource<RequestThrottlingWaitResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        var pendingRequest = new PendingRequest(request, ruleMatchIndexes, taskCompletionSource);
        var pendingRequestNode = _pendingRequests.AddLast(pendingRequest);

        // Capturing the node lets cancellation remove it from the list directly and cancel its
        // task.
        pendingRequest.CancellationTokenRegistration = cancellationToken.Register(
            () =>
            {
                CancelPendingRequest(pendingRequestNode);
            });

        ApplicationLog.WriteDebug($"[Throttling] PendingRequests+: {_pendingRequests.Count}");

        // Warns at most once per minute: the stopwatch is null before the first warning and is
        // restarted after each one.
        if (_pendingRequests.Count > PendingRequestCountWarning)
        {
            if (_pendingRequestWarningStopwatch == null ||
                _pendingRequestWarningStopwatch.Elapsed > MinTimeBetweenPendingRequestWarnings)
            {
                ApplicationLog.WriteInfo($"Large number of pending requests: {_pendingRequests.Count}");

                if (_pendingRequestWarningStopwatch == null)
                {
                    _pendingRequestWarningStopwatch = Stopwatch.StartNew();
                }
                else
                {
                    _pendingRequestWarningStopwatch.Restart();
                }
            }
        }

        return pendingRequest;
    }

    /// <summary>
    /// If the request was already started, its node is out of the list, so nothing is released
    /// twice, and TrySetCanceled leaves the completed task unchanged.
    /// </summary>
    private void CancelPendingRequest(LinkedListNode<PendingRequest> pendingRequest)
    {
        lock (_syncRoot)
        {
            RemovePendingRequest(pendingRequest);
            pendingRequest.Value.TaskCompletionSource.TrySetCanceled();
        }
    }

    /// <summary>
    /// Callers hold _syncRoot. Counts the request against each matched rule; the returned result's
    /// Dispose calls StopRequest to undo this, and each Dispose call decrements again, so a started
    /// result should be disposed once.
    /// </summary>
    private RequestThrottlingWaitResult StartRequest(ThrottlingRequestInfo request,
        int[] ruleMatchIndexes)
    {
        ruleMatchIndexes.Each(i => _ruleRequestCounts[i].Add(request));

        ApplicationLog.WriteDebug(
            $"[Throttling] ThrottledRequests+: {_ruleRequestCounts.Sum(r => r.TotalRequestCount)}");

        return new RequestThrottlingWaitResult(true, null, 
            () => StopRequest(request, ruleMatchIndexes));
    }

    /// <summary>
    /// Runs from Dispose outside any lock, so it takes the lock itself.
    /// </summary>
    private void StopRequest(ThrottlingRequestInfo request, int[] ruleMatchIndexes)
    {
        lock (_syncRoot)
        {
            ruleMatchIndexes.Each(i => _ruleRequestCounts[i].Remove(request));

            ApplicationLog.WriteDebug(
                $"[Throttling] ThrottledRequests-: {_ruleRequestCounts.Sum(r => r.TotalRequestCount)}");

            // Starts at most one waiter per finished request, scanning from the front and skipping
            // waiters whose rules are still full. For example, if user 5 at the front is blocked
            // by a per-user limit of 1 and user 7 behind has room, user 7 starts first.
            var next = _pendingRequests.First;

            while (next != null)
            {
                if (next.Value.RuleMatchIndexes.All(j => _ruleRequestCounts[j].CanAdd(next.Value.Request)))
                {
                    RemovePendingRequest(next);

                    next.Value.TaskCompletionSource.TrySetResult(StartRequest(next.Value.Request,
                        next.Value.RuleMatchIndexes));

                    return;
                }

                next = next.Next;
            }
        }
    }

    /// <summary>
    /// A node whose List is null was already removed by cancellation or start, so a second call
    /// neither unregisters nor decrements again.
    /// </summary>
    private void RemovePendingRequest(LinkedListNode<PendingRequest> pendingRequest)
    {
        if (pendingRequest.List == null)
        {
            return;
        }

        _pendingRequests.Remove(pendingRequest);

        // Unregistering means a later cancellation of the token no longer touches a request that
        // has left the queue.
        pendingRequest.Value.CancellationTokenRegistration.Unregister();

        pendingRequest.Value.RuleMatchIndexes.Each(i => _rulePendingCounts[i].Remove());

        ApplicationLog.WriteDebug($"[Throttling] PendingRequests-: {_pendingRequests.Count}");
    }

    /// <summary>
    /// Yields the indexes of matching rules; an Enabled value of null counts as enabled.
    /// </summary>
    private IEnumerable<int> GetRuleMatches(ThrottlingRequestInfo request)
    {
        for (int i = 0; i < _rules.Length; i++)
        {
            if (_rules[i].Enabled != false)
            {
                if (RequestMatchesRule(request, _rules[i]))
                {
                    yield return i;
                }
            }
        }
    }

    private bool RequestMatchesRule(ThrottlingRequestInfo request, ThrottlingRule rule)
    {
        // A null Filters array matches every request; otherwise any one matching filter is enough.
        return rule.Filters == null || rule.Filters.Any(filter => RequestMatchesFilter(request, filter));
    }

    /// <summary>
    /// Every part a filter sets must match, while a null Type, empty Method or empty Path matches
    /// anything. For example, the filter (Api, "post", null) matches any API POST on any path.
    /// </summary>
    private bool RequestMatchesFilter(ThrottlingRequestInfo request, ThrottlingRuleFilter filter)
    {
        if (filter.Type != null && filter.Type != request.Type)
        {
            return false;
        }

        if (!string.IsNullOrEmpty(filter.Method) && !filter.Method.Equals(request.Method, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrEmpty(filter.Path))
        {
            var pattern = _pathPatternCache.GetOrAdd(filter.Path, path => new PathWildcardPattern(path));
            return pattern.IsMatch(request.Path);
        }

        return true;
    }

    /// <summary>
    /// Returns null when throttling is absent or disabled, or when every rule left after duplicate
    /// removal has no limits; Enabled null counts as enabled. DefaultRules come before Rules, so a
    /// rule in Rules takes over any filter it shares with a default rule.
    /// </summary>
    public static RequestThrottlingState Create(Throttling throttling)
    {
        var allRules = throttling != null && throttling.Enabled != false
            ? (throttling.DefaultRules ?? Enumerable.Empty<ThrottlingRule>()).Concat(
                throttling.Rules ?? Enumerable.Empty<ThrottlingRule>()).ToArray()
            : null;

        if (allRules != null && !RemoveDuplicateFilters(allRules).All(r => r.HasNoLimits()))
        {
            return new RequestThrottlingState(allRules, throttling.MinRetryAfter,
                throttling.MaxRetryAfter);
        }

        return null;
    }

    /// <summary>
    /// Gives rules with null or empty Filters the AllRequests filter and collapses repeated filters
    /// within a rule. Each filter is then kept only in the last rule that has it, and rules left
    /// without filters are dropped. For example, with rules A{Api} and B{Api, Js}, A loses Api,
    /// becomes empty and is dropped, leaving [B{Api, Js}].
    /// </summary>
    private static ThrottlingRule[] RemoveDuplicateFilters(ThrottlingRule[] rules)
    {
        // If no filters are defined, apply for all of them.
        ThrottlingRule[] rulesDefaultFilter = rules.Select(
                r => r.Filters == null || r.Filters.Length == 0
                    ? r.WithFilters([ThrottlingRuleFilter.AllRequests])
                    : r.WithFilters(r.Filters.Distinct(FilterComparer).ToArray()))
            .ToArray();

        // Maps each distinct filter to the index of the last rule containing it.
        Dictionary<ThrottlingRuleFilter, int> ruleIndexByFilter = rulesDefaultFilter.Select((r, i) => (r, i))
            .SelectMany(ri => ri.r.Filters, (ri, f) => (ri.i, f)).GroupBy(x => x.f, x => x.i, FilterComparer)
            .ToDictionary(x => x.Key, x => x.Last(), FilterComparer);

        return rulesDefaultFilter.Select((r, i) => r.WithFilters(r.Filters.Where(f => ruleIndexByFilter[f] == i).ToArray()))
            .Where(r => r.Filters.Any()).ToArray();
    }

    /// <summary>
    /// A queued request, the rule indexes it matched, and the source behind the task WaitAsync
    /// returned for it.
    /// </summary>
    public class PendingRequest
    {
        public PendingRequest(ThrottlingRequestInfo request, int[] ruleMatchIndexes, TaskCompletionSource<RequestThrottlingWaitResult> taskCompletionSource)
        {
            Request = request;
            RuleMatchIndexes = ruleMatchIndexes;
            TaskCompletionSource = taskCompletionSource;
        }

        public ThrottlingRequestInfo Request { get; }
        public TaskCompletionSource<RequestThrottlingWaitResult> TaskCompletionSource { get; }
        public int[] RuleMatchIndexes { get; }

        /// <summary>
        /// Set after the node exists, so removal can unregister the cancellation callback.
        /// </summary>
        public CancellationTokenRegistration CancellationTokenRegistration { get; set; }
    }
}
