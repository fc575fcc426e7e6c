using System.Text.Json;

namespace Oblatix.CyveTor.Shared.Ui;

/// <summary>
/// JSON options of the UI requests and their answers: web defaults (camelCase names read without
/// regard to case, numbers also from strings).
/// </summary>
public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions Default = Create(indented: true);

    /// <summary>
    /// For streams of one JSON object a line.
    /// </summary>
    public static readonly JsonSerializerOptions DefaultNotIndented = Create(indented: false);

    private static JsonSerializerOptions Create(bool indented)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = indented };
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
