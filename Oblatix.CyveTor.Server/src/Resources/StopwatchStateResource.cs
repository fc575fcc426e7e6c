/*
 * Holds a running stopwatch's start time plus optional tags and notes text.
 */
using System;

namespace Oblatix.CyveTor.Server.Resources;

public class StopwatchStateResource
{
    public DateTimeOffset StartTime { get; set; }
    public string? Tags { get; set; }
    public string? Notes { get; set; }
}
