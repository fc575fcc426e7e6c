/*
 * Writes an async sequence to a stream as newline-delimited JSON, one serialized item per line,
 * flushing after each line so a reader gets items as they are produced.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
    private static readonly byte[] NewLine = "\n"u8.ToArray();

    public static async Task WriteToNdJsonStreamAsync<T>(
        this IAsyncEnumerable<T> items,
        Stream stream,
        CancellationToken cancellationToken = default
    )
    {
        await foreach (var item in items.WithCancellation(cancellationToken))
        {
            // Serializes by the declared type T, not by each item's runtime type.
            await JsonSerializer.SerializeAsync(stream, item, typeof(T), UiRequestJsonOptions.DefaultNotIndented);
            await stream.WriteAsync(NewLine, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
    }
}
