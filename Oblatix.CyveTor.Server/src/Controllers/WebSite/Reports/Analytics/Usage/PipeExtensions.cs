namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

public static class PipeExtensions
{
    /// <summary>
    /// Passes the value to the function and gives its result, so a further step can be written at
    /// the end of a chain.
    /// </summary>
    public static TResult Pipe<T, TResult>(this T value, Func<T, TResult> function) => function(value);
}
