/*
 * Writes an async sequence to a stream as newline-delimited JSON, one compact document per item,
 * and flushes after each item so a reader gets every item as soon as it is produced.
 */
using Oblatix.CyveTor.Shared.Ui;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Ui
{
    public static class AsyncEnumerableUiRequestExtensions
    {
        private static readonly byte[] NewLine = Encoding.UTF8.GetBytes("\n");

        public static async Task WriteToNdJsonStreamAsync<T>(
            this IAsyncEnumerable<T> items,
            Stream stream,
            CancellationToken cancellationToken = default)
        {
            await foreach (var item in items.WithCancellation(cancellationToken))
            {
                // Serialization gets CancellationToken.None, so cancellation is only noticed
                // between items and during the newline write and flush, never partway through one
                // item's JSON.
                await JsonSerializer.SerializeAsync(stream, item, typeof(T), UiRequestJsonOptions.DefaultNotIndented, CancellationToken.None);
                await stream.WriteAsync(NewLine, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
        }
    }
}
