using System.Collections;

namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// The values of one row, in the column order of its DbTable.
/// </summary>
public sealed class DbRow : IReadOnlyList<object?>
{
    private readonly object?[] _values;

    public DbRow(params object?[] values)
    {
        _values = values;
    }

    public static DbRow Create(params object?[] values) => new(values);

    public int Count => _values.Length;

    public object? this[int index] => _values[index];

    public IEnumerator<object?> GetEnumerator() => ((IEnumerable<object?>)_values).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _values.GetEnumerator();
}
