/*
 * Converts legacy XML "text data" to key/value pairs and back. Reading drops a leading byte-order
 * mark, parses the XML, and yields one camel-cased key per non-empty child element. Writing joins
 * the extra properties with an optional related activity id and notes. Each becomes a Pascal-cased
 * child element under a root named by schema prefix, entity type and "TextData". Null is returned
 * when there is nothing to write or the schema is not mapped.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    /// <summary>
    /// Only these schema names can be written. For any other name, GetTextData returns null.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        { ChangeLogSchemas.Application.Type.Name, "Application" },
        { ChangeLogSchemas.Document.Type.Name, "Document" },
        { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
        { ChangeLogSchemas.Tag.Type.Name, "Tag" }
    };

    public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string textData)
    {
        // The byte-order mark is removed so the parsed string starts with the XML markup itself.
        if (!string.IsNullOrEmpty(textData) && textData[0] == '\uFEFF')
        {
            textData = textData.Substring(1);
        }

        var root = string.IsNullOrEmpty(textData)
            ? null
            : XDocument.Parse(textData).Root;
        if (root == null)
        {
            yield break;
        }

        foreach (var element in root.Elements())
        {
            // IsEmpty is true only for self-closing tags such as <Notes/>, so those produce no
            // pair. <Notes></Notes> still yields an empty string.
            if (element.IsEmpty)
            {
                continue;
            }

            if (element.Name.LocalName == "IsOvernightActivity")
            {
                continue;
            }

            // Example: <RelatedActivityId>42</RelatedActivityId> yields ("relatedActivityId", 42)
            // as an int. A value that does not parse stays a string, and every other element
            // yields its text.
            yield return new KeyValuePair<string, object>(
                key: element.Name.LocalName.ToCamelCase(),
                value: element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out var i)
                    ? i
                    : element.Value);
        }
    }

    public static string GetTextDataFromActivity(
        string schemaName,
        string entityTypeName,
        int? relatedActivityId,
        string? activityNotes,
        ExpandoObject? other) =>
        GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);

    public static string GetTextDataFromGroup(
        string schemaName,
        string entityTypeName,
        ExpandoObject? other) =>
        GetTextData(schemaName, entityTypeName, null, null, other);

    private static string GetTextData(
        string schemaName,
        string entityTypeName,
        int? relatedActivityId,
        string? activityNotes,
        ExpandoObject? other)
    {
        // With no extra properties, no related id and no notes, there is nothing to write.
        if (other is not{} otherValues || !otherValues.Any())
        {
            if (relatedActivityId == null && activityNotes == null)
            {
                return null!;
            }
        }

        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
        {
            return null!;
        }

        // An ExpandoObject enumerates its members as string/object pairs. A null one becomes an
        // empty sequence.
        var otherProperties = other as IEnumerable<KeyValuePair<string, object>> ?? Enumerable.Empty<KeyValuePair<string, object>>();

        if (relatedActivityId.HasValue)
        {
            otherProperties = otherProperties.Append(
                new KeyValuePair<string, object>("RelatedActivityId", relatedActivityId.Value));
        }

        if (activityNotes != null)
        {
            otherProperties = otherProperties.Append(
                new KeyValuePair<string, object>("Notes", activityNotes));
        }

        // Camel-cased property keys become Pascal-cased element names, the reverse of the
        // ToCamelCase used when reading.
        var values = otherProperties
            .Select(p => new XElement(p.Key.ToPascalCase(), p.Value))
            .ToArray();
        if (!values.Any())
        {
            return null!;
        }

        var root = GetTextDataRootName(schemaName, entityTypeName);
        // Example: the Application schema with entity type "Activity" gives the root
        // <ApplicationActivityTextData>, written on one line without indentation.
        return new XElement(root, values).ToString(SaveOptions.DisableFormatting);
    }

    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
        if (prefix == null)
        {
            throw new InvalidOperationException($"Unknown text data schema name: {schemaName}");
        }

        return prefix + entityTypeName + "TextData";
    }
}
