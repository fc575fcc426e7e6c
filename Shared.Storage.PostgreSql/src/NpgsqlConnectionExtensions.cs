/*
 * Streams rows into a PostgreSQL table through the text-format COPY FROM STDIN protocol. The
 * public method builds the COPY command from the table's column names. It then writes each row as
 * one tab-separated, newline-ended line, with each value rendered by the private converter into
 * COPY's text escaping.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Helpers;
using Npgsql;

namespace Shared.Storage.PostgreSql;

public static class NpgsqlConnectionExtensions
{
    public static async Task InsertRowsUsingBulkCopyAsync(
        this NpgsqlConnection connection,
        DbTable table,
        DbRow[] rows,
        CancellationToken cancellationToken)
    {
        // An empty array returns before any COPY is started.
        if (!rows.Any())
            return;

        var boundary = $"copy {table.Name}({string.Join(",", table.Columns.Select(c => c.Name))}) from stdin";
        using (var writer = connection.BeginTextImport(boundary))
        {
            foreach (var row in rows)
            {
                await writer.WriteAsync(string.Join("\t", row.Select(CreateTextValue)) + "\n").ConfigureAwait(false);
            }

            // Closing the writer ends the COPY stream; the using block then disposes it.
            writer.Close();
        }
    }

    private static string CreateTextValue(object value)
    {
        // \N is COPY's text marker for NULL, so both null and DBNull become it.
        if (value == null || value == DBNull.Value)
            return @"\N";
        if (value is byte || value is int || value is long)
            return value.ToString();
        if (value is DateTime)
            return ((DateTime)value).ToString("o");
        if (value is string)
            return ((string)value)
                .Replace(@"\", @"\\")
                .Replace("\b", "\\b")
                .Replace("\f", "\\f")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\t", "\\t")
                .Replace("\v", "\\v");
        if (value is bool)
            return (bool)value ? "t" : "f";
        // COPY text turns the doubled backslash into one, so the server reads bytea hex input \x
        // followed by the digits.
        if (value is byte[])
            return @"\\x" + ((byte[])value).ToHexString();
        // Any other type, such as decimal or Guid, stops the import with this exception.
        throw new InvalidOperationException($"Unsupported type: {value.GetType().Name}");
    }
}
