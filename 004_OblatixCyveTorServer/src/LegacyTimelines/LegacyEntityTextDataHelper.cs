/*
 * Converts between the flat XML "text data" stored on legacy entities and key/value pairs. Reading
 * parses the XML and yields one camel-cased pair per child element. Writing goes the other way:
 * both public builders funnel into GetTextData. It adds the related activity id and notes to the
 * extra values, turns keys into Pascal-case element names and wraps them in a root named from a
 * schema prefix. Only schemas listed in TextDataRootPrefixBySchemaName produce text data.
 */
using System.Dynamic;
using System.Xml.Linq;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    public static IEnumerable<KeyValuePair<string, object?>> GetValuesFromTextData(string? textData)
    {
        // A leading byte-order mark character is dropped so that parsing starts at the XML itself.
        if (!string.IsNullOrEmpty(textData) && textData[0] == '\uFEFF') {
            textData = textData.Substring(1);
        }


        // Because this is an iterator, parsing runs on the first MoveNext. Malformed XML therefore
        // throws from the caller's enumeration, not from this call. Null or empty text yields no
        // pairs.
        var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;

        if (root == null)
        {
            yield break;
        }

        foreach (var element in root.Elements())
        {
            // Self-closing elements such as <Notes/> are skipped, but <Notes></Notes> is not empty
            // and yields an empty string.
            if (element.IsEmpty)
            {
                continue;
            }

            if (element.Name.LocalName == "IsOvernightActivity")
            {
                continue;
            }

            object value;
            // For example, <RelatedActivityId>42</RelatedActivityId> yields ("relatedActivityId",
            // 42). A non-numeric value falls through and stays a string.
            if (element.Name.LocalName =="RelatedActivityId" &&
                int.TryParse(element.Value, out var related_activity_id))
            {
                value = related_activity_id;
            }
            else
            {
                value = element.Value;
            }

            yield return new(element.Name.LocalName.ToCamelCase(), value);
        }
    }


    public static string? GetTextDataFromActivity(string schemaName, string entityTypeName, int? relactedActivityId, string? activityNotes, ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, relactedActivityId, activityNotes, other);
    }

    public static string? GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, null, null, other);
    }

    private static string? GetTextData(string schemaName, string entityTypeName, int? relatedActivityId, string? notes, ExpandoObject? other)
    {
        // Returns null early only when there are no extra values, no related id and no notes.
        if (other == null || !other.Any())
        {
            if (!relatedActivityId.HasValue && notes == null)
            {
                return null;
            }
        }

        // An unknown schema returns null here, so the exception in GetTextDataRootName is not
        // reached from this path.
        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
        {
            return null;
        }

        // ExpandoObject enumerates its members as string/object pairs, so it can seed the sequence
        // directly.
        IEnumerable<KeyValuePair<string, object?>> values = other ?? Enumerable.Empty<KeyValuePair<string, object?>>();

        if (relatedActivityId.HasValue)
        {
            values = values.Append(new("RelatedActivityId", relatedActivityId.Value));
        }

        if (notes != null)
        {
            values = values.Append(new("Notes", notes));
        }

        var elements = values.Select(
                                 static (a) => new XElement(a.Key.ToPascalCase(), a.Value)).ToArray();

        if (!elements.Any())
        {
            return null;
        }

        var root_name = GetTextDataRootName(schemaName, entityTypeName);
        // DisableFormatting writes the XML on one line with no indentation.
        return new XElement(root_name, elements).ToString(SaveOptions.DisableFormatting);
    }

    private static XName GetTextDataRootName(string schemaName, string eventTypeName)
    {
        if (TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName) is not { } prefix)
        {
            throw new InvalidOperationException("Unknown text data schema name: " + schemaName);
        }

        // For example, the Tag schema with entity type "Group" gives the root name
        // "TagGroupTextData".
        return prefix + eventTypeName + "TextData";
    }

    static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        [ChangeLogSchemas.Application.Type.Name] = "Application",
        [ChangeLogSchemas.Document.Type.Name] = "Document",
        [ChangeLogSchemas.ComputerUsage.Type.Name] = "ComputerUsage",
        [ChangeLogSchemas.Tag.Type.Name] = "Tag",
    };
}
