using System.Runtime.CompilerServices;
using Autofac;
using Oblatix.CyveTor.Shared.CyveTorGrammar;
using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

namespace Oblatix.CyveTor.Shared.Searching;

/// <summary>
/// A search of activities: the timelines, the time from <see cref="From"/> up to <see cref="To"/>,
/// the query (see <see cref="QueryParser"/>; empty finds all), the order (default: newest
/// first), and whether only untagged activities (without tag text) count.
/// </summary>
public record ActivitySearcherQuery(
    IReadOnlyCollection<string> TimelineKeys,
    DateTime From,
    DateTime To,
    string? Filter,
    EnumerateActivitiesOrder? Order = null,
    bool OnlyUntagged = false);

/// <summary>
/// Searches the activities of timelines with a query, one day at a time in the order asked for,
/// telling which day it is at.
/// </summary>
public class ActivitySearcher
{
    private static readonly EnumerateActivitiesOrder NewestFirst = new(EnumerateActivitiesOrderField.StartTime, EnumerateActivitiesOrderDirection.Descending);

    private readonly IActivityReader _activityReader;
    private readonly MTGrammarWrapper _parser;

    public ActivitySearcher(IActivityReader activityReader, MTGrammarWrapper parser)
    {
        _activityReader = activityReader;
        _parser = parser;
    }

    /// <summary>The matching activities, in the order of the query.</summary>
    public async IAsyncEnumerable<ActivityReportActivity> SearchAsync(ActivitySearcherQuery query, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var progress in SearchWithProgressAsync(query, cancellationToken).ConfigureAwait(false))
        {
            if (progress is ActivitySearchProgress.MatchedActivityActivitySearchProgress matched)
            {
                yield return matched.Activity;
            }
        }
    }

    /// <summary>
    /// For each day searched (in the order of the query), the day, then the activities of that day
    /// that match. An invalid query throws <see cref="QueryParseException"/> before anything is read.
    /// </summary>
    public async IAsyncEnumerable<ActivitySearchProgress> SearchWithProgressAsync(ActivitySearcherQuery query, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var filter = _parser.Parse(query.Filter);
        var order = query.Order ?? NewestFirst;
        if (query.TimelineKeys.Count == 0 || query.To <= query.From)
        {
            yield break;
        }

        foreach (var (dayStart, dayEnd) in Days(query.From, query.To, order.Direction))
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return new ActivitySearchProgress.DateActivitySearchProgress(DateOnly.FromDateTime(dayStart));

            var dayQuery = new GetActivitiesQuery.General(query.TimelineKeys, dayStart, dayEnd) { Order = order };
            var options = new GetActivitiesOptions.NoFill(a => IsMatch(a, filter, query.OnlyUntagged));
            await foreach (var activity in _activityReader.GetAsync(dayQuery, options, cancellationToken).ConfigureAwait(false))
            {
                // An activity running over midnight is given once, on the day it starts.
                if (activity.StartTime.DateTime < dayStart && dayStart > query.From)
                {
                    continue;
                }

                if (IsMatch(activity, filter, query.OnlyUntagged))
                {
                    yield return new ActivitySearchProgress.MatchedActivityActivitySearchProgress(activity);
                }
            }
        }
    }

    private static bool IsMatch(ActivityReportActivity activity, QueryNode filter, bool onlyUntagged) =>
        (!onlyUntagged || string.IsNullOrWhiteSpace(activity.Name))
        && QueryEvaluator.IsSatisfiedBy(
            filter,
            field => field switch
            {
                QueryField.Tags => [activity.Name],
                QueryField.Notes => [activity.Notes],
                QueryField.Group => [activity.Group?.Key, activity.Group?.Name, activity.GroupList?.Name],
                QueryField.Folder => [activity.GroupList?.Name],
                _ => [activity.Name, activity.Notes, activity.Group?.Key, activity.Group?.Name, activity.GroupList?.Name],
            },
            () => activity.IsBillable,
            DefaultNodeBehavior.MatchAll);

    /// <summary>The calendar days from <paramref name="from"/> to <paramref name="to"/>, cut to them, in the given direction.</summary>
    private static IEnumerable<(DateTime Start, DateTime End)> Days(DateTime from, DateTime to, EnumerateActivitiesOrderDirection direction)
    {
        var days = new List<(DateTime, DateTime)>();
        for (var start = from; start < to;)
        {
            var next = start.Date.AddDays(1);
            var end = next < to ? next : to;
            days.Add((start, end));
            start = end;
        }

        if (direction == EnumerateActivitiesOrderDirection.Descending)
        {
            days.Reverse();
        }

        return days;
    }
}

public class SearchingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ActivitySearcher>().AsSelf();
    }
}
