namespace Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;

public static class NotesUtil
{
    /// <summary>The non-empty notes joined by <paramref name="separator"/>, each once when <paramref name="distinct"/> (ignoring case).</summary>
    public static string CombineNotes(IEnumerable<string?> notes, string separator = "; ", bool distinct = true)
    {
        var present = notes.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!.Trim());
        if (distinct)
        {
            present = present.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        return string.Join(separator, present);
    }
}
