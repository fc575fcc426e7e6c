using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Time;
using Xunit;

namespace CyveTor.Tests.Foundation;

public class HelperRulesTests
{
    [Fact]
    public void LruCacheDropsTheLeastRecentlyUsedAndExpiredEntries()
    {
        var now = new DateTime(2024, 5, 6, 10, 0, 0, DateTimeKind.Utc);
        var cache = new LruCache<string, int>(capacity: 2, expiration: TimeSpan.FromMinutes(1), utcNow: () => now);
        cache.Add("a", 1);
        cache["b"] = 2;
        Assert.True(cache.TryGetValue("a", out _));

        cache.Add("c", 3);

        Assert.False(cache.TryGetValue("b", out _));
        Assert.True(cache.TryGetValue("a", out var a) && a == 1);
        now = now.AddMinutes(1);
        Assert.False(cache.TryGetValue("c", out _));
        Assert.Equal(4, cache.GetOrAdd("c", _ => 4));
    }

    [Fact]
    public async Task SchedulerRunsTheEarliestRequestOnceAndAgainAfterTheDelayTheTaskReturns()
    {
        var runs = 0;
        var secondRun = new TaskCompletionSource();
        var scheduler = new AsyncTaskScheduler(_ =>
        {
            if (Interlocked.Increment(ref runs) == 2) secondRun.TrySetResult();
            return Task.FromResult<TimeSpan?>(runs == 1 ? TimeSpan.FromMilliseconds(50) : null);
        });

        scheduler.Schedule(TimeSpan.FromHours(1));
        scheduler.Schedule(TimeSpan.Zero);
        await secondRun.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await Task.Delay(200);
        await scheduler.StopAsync();
        scheduler.Schedule(TimeSpan.Zero);
        await Task.Delay(100);

        Assert.Equal(2, runs);
    }

    [Fact]
    public async Task KeyedLockMakesOnlyTheSameKeyWait()
    {
        var locks = new AsyncLockWithKey(true);
        using var held = await locks.LockAsync("1");

        var sameKey = locks.LockAsync("1");
        using var otherKey = await locks.LockAsync("2").WaitAsync(TimeSpan.FromSeconds(5));
        await Task.Delay(50);
        Assert.False(sameKey.IsCompleted);

        held.Dispose();
        (await sameKey.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
    }

    [Theory]
    [InlineData(-5400, TimeSpanFormat.HoursMinutesSign, false, "-1:30")]
    [InlineData(5400, TimeSpanFormat.HoursMinutesSign, false, "+1:30")]
    [InlineData(-5400, TimeSpanFormat.HoursMinutes, true, "1:30")]
    [InlineData(5430, TimeSpanFormat.DecimalHours, false, "1,51")]
    [InlineData(95415, TimeSpanFormat.DaysClassic, false, "1.02:30:15")]
    [InlineData(95415, TimeSpanFormat.Duration, false, "26h 30m 15s")]
    public void DurationsAreWrittenInTheChosenFormat(long seconds, TimeSpanFormat format, bool alwaysPositive, string expected)
    {
        var options = new FormatTimeSpanOptions(",", format, IsAlwaysPositive: alwaysPositive);

        Assert.Equal(expected, TimeSpanSeconds.FromSeconds(seconds).ToTimeSpanString(options));
    }

    [Fact]
    public void VendorMediaTypesCarryTheApiVersion()
    {
        var v3 = ParsedMediaType.Parse("application/vnd.cyvetor.v3+json; charset=utf-8");
        var png = ParsedMediaType.Parse("image/png");

        Assert.True(v3.IsVendorSubType);
        Assert.Equal(3, v3.ApiVersion);
        Assert.Equal("json", v3.Format);
        Assert.Null(png.ApiVersion);
        Assert.Equal("png", png.Format);
    }

    [Fact]
    public void Base32TextGivesOneValueForEachCharacter()
    {
        var getBytes = typeof(Oblatix.CyveTor.Server.Users.UserService).Assembly
            .GetType("Oblatix.CyveTor.Server.Base32Helpers")!.GetMethod("GetBytes")!;

        Assert.Equal(new byte[] { 2, 3, 31 }, (byte[])getBytes.Invoke(null, ["cD7"])!);
    }
}
