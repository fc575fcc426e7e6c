using System.Reactive.Concurrency;

namespace Oblatix.CyveTor.Shared.Teams;

/// <summary>
/// The Rx schedulers the observers of saved teams and users run on.
/// </summary>
public static class Schedulers
{
    /// <summary>Runs each notification on the task pool, off the thread that saved.</summary>
    public static IScheduler TaskPool => TaskPoolScheduler.Default;
}
