/*
 * Converts between legacy entity text data and key/value pairs. The text data is an XML document
 * whose root holds one child element per field. GetValuesFromTextData reads the children into
 * camel-case keys. The two public builders both go through GetTextData, which adds the optional
 * related-activity id and notes after the other fields, writes pascal-case elements, and names the
 * root from a schema prefix plus the entity type name. Schemas missing from the prefix table
 * produce no text data.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.LegacyTimelines
{
    public static class LegacyEntityTextDataHelper
    {
        /// <summary>
        /// Maps a change-log schema name to the root element prefix; a name missing here makes
        /// GetTextData return null and GetTextDataRootName throw.
        /// </summary>
        private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
        {
            { ChangeLogSchemas.Application.Type.Name, "Application" },
            { ChangeLogSchemas.Document.Type.Name, "Document" },
            { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
            { ChangeLogSchemas.Tag.Type.Name, "Tag" },
        };

        public static IEnumerable<KeyValuePair<string, dynamic>> GetValuesFromTextData(string textData)
        {
            // Remove BOM.
            if (!string.IsNullOrEmpty(textData) && textData[0] == '\uFEFF')
                textData = textData[1..];

            // Null or empty input yields no pairs instead of a parse error; malformed XML still
            // throws from XDocument.Parse, but only on first enumeration, because the method is an
            // iterator.
            var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
            if (root == null)
                yield break;

            foreach (var child in root.Elements())
            {
                // Self-closing elements such as <Notes/> are skipped, so they never produce a key.
                if (child.IsEmpty || child.Name.LocalName == "IsOvernightActivity") // IsOvernightActivity is obsolete and not needed.
                    continue;

                // RelatedActivityId becomes an int when it parses, e.g. "42" gives 42; any other
                // element, or an id that does not parse, keeps the element's text as a string.
                var value = child.Name.LocalName == "RelatedActivityId"
                    && int.TryParse(child.Value, out var id)
                    ? id
                    : (dynamic)child.Value;
                yield return KeyValuePair.Create(child.Name.LocalName.ToCamelCase(), value);
            }
        }

        public static string GetTextDataFromActivity(string schemaName, string entityTypeName, int? relactedActivityId, string activityNotes, ExpandoObject other)
        {
            return GetTextData(schemaName, entityTypeName, relactedActivityId, activityNotes, other);
        }

        public static string GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject other)
        {
            return GetTextData(schemaName, entityTypeName, null, null, other);
        }

        private static string GetTextData(string schemaName, string entityTypeName, int? relactedActivityId, string activityNotes, ExpandoObject other)
        {
            // When there is nothing to write, null is returned rather than an empty root element.
            if ((other == null || !other.Any()) && relactedActivityId == null && activityNotes == null)
                return null;
            if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
                return null;

            // The id and notes are appended after the ExpandoObject's members, so they come last
            // in the XML; if other already holds the same key, both elements are written.
            var values = (other ?? Enumerable.Empty<KeyValuePair<string, dynamic>>());
            if (relactedActivityId != null)
                values = values.Append(KeyValuePair.Create<string, dynamic>("RelatedActivityId", relactedActivityId.Value));
            if (activityNotes != null)
                values = values.Append(KeyValuePair.Create<string, dynamic>("Notes", activityNotes));

            var elements = values
                .Select(kv => new XElement(kv.Key.ToPascalCase(), kv.Value))
                .ToArray();

            if (elements.Any() == false)
                return null;

            // DisableFormatting keeps the whole XML on one line without indentation.
            return new XElement(GetTextDataRootName(schemaName, entityTypeName), elements)
                .ToString(SaveOptions.DisableFormatting);
        }

        private static XName GetTextDataRootName(string schemaName, string entityTypeName)
        {
            // For example, schema Document with entity type Activity gives the root name
            // DocumentActivityTextData; GetTextData checks the table first, so this throw is not
            // reached through it.
            var rootPrefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName) ?? throw new InvalidOperationException("Unknown text data schema name: " + schemaName);
            return rootPrefix + entityTypeName + "TextData";
        }
    }
}
