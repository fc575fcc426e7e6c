/*
 * Throttling configuration types and the counters that enforce them. Throttling carries the
 * settings and rule lists. Each ThrottlingRule has filters matched on type, method and path, plus
 * optional limits on total, per-user and per-IP concurrency and on queue length.
 * ThrottledRuleRequestCount and ThrottledRulePendingCount hold the live counts for one rule and
 * have no locking of their own; RequestThrottlingState changes them only under its lock.
 * ThrottlingRequestInfo captures the request details these checks read, and StringWildcardPattern
 * matches strings with a leading or trailing star.
 */
using System.Net;
using Oblatix.CyveTor.Server.Controllers.Api;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Server.Security;

namespace Oblatix.CyveTor.Server.RequestThrottling;

public class StringWildcardPattern
{
    /// <summary>
    /// Unless IsAll is set, exactly one of the four pattern fields is non-null, and IsMatch picks
    /// the check by which one it is.
    /// </summary>
    private readonly StringComparison _stringComparison;
    private readonly string _exact;
    private readonly string _contains;
    private readonly string _startsWith;
    private readonly string _endsWith;

    public StringWildcardPattern(string pattern) : this(pattern, StringComparison.OrdinalIgnoreCase) { }

    public StringWildcardPattern(string pattern, StringComparison stringComparison)
    {
        if (pattern == null)
        {
            throw new ArgumentNullException(nameof(pattern));
        }

        _stringComparison = stringComparison;

        // Both forms match any value, including null.
        if (pattern == "*" || pattern == "**")
        {
            IsAll = true;
        }
        else
        {
            bool startsWithWildcard = pattern.StartsWith('*');
            bool endsWithWildcard = pattern.EndsWith('*');

            if (!startsWithWildcard && !endsWithWildcard)
            {
                _exact = pattern;
            }
            else if (startsWithWildcard && endsWithWildcard)
            {
                // Strips both stars, so "*a*" becomes "a".
                _contains = pattern[1..^1];
            }
            else if (endsWithWildcard)
            {
                _startsWith = pattern[..^1];
            }
            else
            {
                _endsWith = pattern[1..];
            }
        }
    }

    public bool IsAll { get; }

    public bool IsMatch(string value)
    {
        if (IsAll)
        {
            return true;
        }
        else if (value == null)
        {
            return false;
        }
        else if (_exact != null)
        {
            return value.Equals(_exact, _stringComparison);
        }
        else if (_contains != null)
        {
            return value.Contains(_contains, _stringComparison);
        }
        else if (_startsWith != null)
        {
            return value.StartsWith(_startsWith, _stringComparison);
        }
        else
        {
            return value.EndsWith(_endsWith, _stringComparison);
        }
    }
}

/// <summary>
/// Raw throttling settings; RequestThrottlingState.Create treats an Enabled value of null as
/// enabled.
/// </summary>
public class Throttling
{
    public Throttling(bool? enabled, int? minRetryAfter, int? maxRetryAfter, ThrottlingRule[] defaultRules,
        ThrottlingRule[] rules)
    {
        Enabled = enabled;
        MinRetryAfter = minRetryAfter;
        MaxRetryAfter = maxRetryAfter;
        DefaultRules = defaultRules;
        Rules = rules;
    }

    public bool? Enabled { get; }
    public int? MinRetryAfter { get; }
    public int? MaxRetryAfter { get; }
    public ThrottlingRule[] DefaultRules { get; }
    public ThrottlingRule[] Rules { get; }
}

/// <summary>
/// An Enabled value of null counts as enabled, and a null limit means no limit of that kind.
/// </summary>
public class ThrottlingRule
{
    public ThrottlingRule(bool? enabled, ThrottlingRuleFilter[] filters, int? maxConcurrency,
        int? maxConcurrencyPerUser, int? maxConcurrencyPerIp, int? maxQueueLength)
    {
        Enabled = enabled;
        Filters = filters;
        MaxConcurrency = maxConcurrency;
        MaxConcurrencyPerUser = maxConcurrencyPerUser;
        MaxConcurrencyPerIp = maxConcurrencyPerIp;
        MaxQueueLength = maxQueueLength;
    }

    public bool? Enabled { get; }
    public ThrottlingRuleFilter[] Filters { get; }
    public int? MaxConcurrency { get; }
    public int? MaxConcurrencyPerUser { get; }
    public int? MaxConcurrencyPerIp { get; }
    public int? MaxQueueLength { get; }

    /// <summary>
    /// Rules are immutable, so changing filters builds a copy with the same limits.
    /// </summary>
    public ThrottlingRule WithFilters(ThrottlingRuleFilter[] filters)
    {
        return new ThrottlingRule(Enabled, filters, MaxConcurrency, MaxConcurrencyPerUser, MaxConcurrencyPerIp,
            MaxQueueLength);
    }

    /// <summary>
    /// True when no limit is set; Create builds no throttling state when this holds for every rule.
    /// </summary>
    public bool HasNoLimits()
    {
        return MaxConcurrency is null && MaxConcurrencyPerUser is null && MaxConcurrencyPerIp is null &&
               MaxQueueLength is null;
    }
}

/// <summary>
/// A null method or path equals only null. The hash uses the same case-insensitive hashing, so
/// equal filters hash alike, as Distinct, GroupBy and Dictionary require.
/// </summary>
public class ThrottlingRuleFilterEquivalentComparer : IEqualityComparer<ThrottlingRuleFilter>
{
    public bool Equals(ThrottlingRuleFilter x, ThrottlingRuleFilter y)
    {
        return ReferenceEquals(x, y) || (x != null && y != null && x.Type == y.Type &&
                                         EqualIgnoringCase(x.Method, y.Method) &&
                                         EqualIgnoringCase(x.Path, y.Path));
    }

    public int GetHashCode(ThrottlingRuleFilter obj)
    {
        return (
                obj.Type,
                obj.Method?.GetHashCode(StringComparison.OrdinalIgnoreCase),
                obj.Path?.GetHashCode(StringComparison.OrdinalIgnoreCase)
            )
            .GetHashCode();
    }

    private static bool EqualIgnoringCase(string first, string second)
    {
        return (first == null && second == null) ||
               (first != null && second != null && first.Equals(second, StringComparison.OrdinalIgnoreCase));
    }
}

public class ThrottlingRuleFilter
{
    public ThrottlingRuleFilter(HttpRequestType? type, string method, string path)
    {
        Type = type;
        Method = method;
        Path = path;
    }

    public HttpRequestType? Type { get; }
    public string Method { get; }
    public string Path { get; }

    /// <summary>
    /// The all-null filter, which matches every request; rules without filters receive it.
    /// </summary>
    public static readonly ThrottlingRuleFilter AllRequests = new ThrottlingRuleFilter(null, null, null);
}

/// <summary>
/// Number of queued requests for one rule, and its cap.
/// </summary>
public class ThrottledRulePendingCount
{
    public ThrottledRulePendingCount(int max)
    {
        Max = max;
    }

    public int Max { get; }
    public int Current { get; set; }

    /// <summary>
    /// Strictly below Max, so Current never passes Max when Add follows a successful CanAdd.
    /// </summary>
    public bool CanAdd()
    {
        return Current < Max;
    }

    public void Add()
    {
        Current++;
    }

    public void Remove()
    {
        Current--;
    }
}

/// <summary>
/// Live concurrency of one rule; the per-user and per-IP maps are only updated when the matching
/// limit is set.
/// </summary>
public class ThrottledRuleRequestCount
{
    public ThrottledRuleRequestCount(ThrottlingRule rule)
    {
        Rule = rule;
        TotalRequestCount = 0;
        RequestCountByUser = new Dictionary<int, int>();
        RequestCountByIp = new Dictionary<IPAddress, int>();
    }

    public ThrottlingRule Rule { get; }
    public int TotalRequestCount { get; set; }
    public Dictionary<int, int> RequestCountByUser { get; }
    public Dictionary<IPAddress, int> RequestCountByIp { get; }

    /// <summary>
    /// A null limit makes the lifted &gt;= comparison false, so it never blocks. For example, with
    /// MaxConcurrencyPerIp 2 and two requests running from that address, this returns false.
    /// </summary>
    public bool CanAdd(ThrottlingRequestInfo request)
    {
        if (TotalRequestCount >= Rule.MaxConcurrency)
        {
            return false;
        }

        if (Rule.MaxConcurrencyPerUser != null &&
            RequestCountByUser.GetValueOrDefault(request.UserId) >= Rule.MaxConcurrencyPerUser)
        {
            return false;
        }

        if (Rule.MaxConcurrencyPerIp != null &&
            RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress) >= Rule.MaxConcurrencyPerIp)
        {
            return false;
        }

        return true;
    }

    public void Add(ThrottlingRequestInfo request)
    {
        TotalRequestCount++;

        if (Rule.MaxConcurrencyPerUser != null)
        {
            RequestCountByUser[request.UserId] = RequestCountByUser.GetValueOrDefault(request.UserId) + 1;
        }

        if (Rule.MaxConcurrencyPerIp != null)
        {
            RequestCountByIp[request.RemoteIpAddress] =
                RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress) + 1;
        }
    }

    /// <summary>
    /// Entries are dropped when their count reaches zero, so the maps hold only users and addresses
    /// with running requests.
    /// </summary>
    public void Remove(ThrottlingRequestInfo request)
    {
        TotalRequestCount--;

        if (Rule.MaxConcurrencyPerUser != null)
        {
            int count = RequestCountByUser.GetValueOrDefault(request.UserId);

            if (count == 1)
            {
                RequestCountByUser.Remove(request.UserId);
            }
            else
            {
                RequestCountByUser[request.UserId] = count - 1;
            }
        }

        if (Rule.MaxConcurrencyPerIp != null)
        {
            int count = RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress);

            if (count == 1)
            {
                RequestCountByIp.Remove(request.RemoteIpAddress);
            }
            else
            {
                RequestCountByIp[request.RemoteIpAddress] = count - 1;
            }
        }
    }
}

public class ThrottlingRequestInfo
{
    public ThrottlingRequestInfo(string method, string path, HttpRequestType type, IPAddress remoteIpAddress,
        int userId)
    {
        Method = method;
        Path = path;
        Type = type;
        RemoteIpAddress = remoteIpAddress;
        UserId = userId;
    }

    public string Method { get; }
    public string Path { get; }
    public HttpRequestType Type { get; }
    public IPAddress RemoteIpAddress { get; }
    public int UserId { get; }

    /// <summary>
    /// The user id is 0 when there is no user, so all such requests share one per-user count under
    /// 0.
    /// </summary>
    public static ThrottlingRequestInfo Create(HttpContext context, IUserAccessor userAccessor)
    {
        return new ThrottlingRequestInfo(context.Request.Method,
            context.Request.Path,
            GetRequestType(context.Request),
            context.Connection.RemoteIpAddress,
            userAccessor.HasValue ? userAccessor.User.UserId : 0);
    }

    /// <summary>
    /// The API check runs first, so a request accepted by both checks counts as Api.
    /// </summary>
    private static HttpRequestType GetRequestType(HttpRequest request)
    {
        if (ApiHelper.IsApiRequest(request))
        {
            return HttpRequestType.Api;
        }

        if (ApiHelper.IsJavascriptRequest(request))
        {
            return HttpRequestType.Js;
        }

        return HttpRequestType.Other;
    }
}
