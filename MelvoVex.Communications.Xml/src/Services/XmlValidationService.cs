/*
 * Checks an XML string against an XSD string. It first compiles a schema set, with any xsd:include
 * or xsd:import served from the supplied dictionary by the nested resolver. It then reads the XML
 * once through a validating reader, and an event handler collects every warning and error. The
 * result is valid when no entry has Error severity.
 */
using System.Xml;
using System.Xml.Schema;
using MelvoVex.Communications.Xml.Models;

namespace MelvoVex.Communications.Xml.Services;

public class XmlValidationService : IXmlValidationService
{
    public XmlValidationResult Validate(string xml, string xsd, Dictionary<string, string>? additionalSchemas = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(xml);
        ArgumentException.ThrowIfNullOrEmpty(xsd);

        var errors = new List<XmlValidationError>();

        var schemaSet = new XmlSchemaSet();
        // With no dictionary the resolver is empty, so any referenced schema file makes GetEntity
        // throw XmlException.
        schemaSet.XmlResolver = new InMemoryXmlResolver(additionalSchemas ?? new Dictionary<string, string>());

        // A null target namespace makes the set take the namespace declared inside the schema
        // itself.
        using (var xsdReader = XmlReader.Create(new StringReader(xsd)))
            schemaSet.Add(null!, xsdReader);
        schemaSet.Compile();

        var settings = new XmlReaderSettings
        {
            ValidationType = ValidationType.Schema,
            Schemas = schemaSet
        };

        // With a handler attached, validation problems are recorded instead of thrown, but
        // malformed XML still throws from Read.
        settings.ValidationEventHandler += (_, e) => errors.Add(XmlValidationError.FromArgs(e));

        using var xmlReader = XmlReader.Create(new StringReader(xml), settings);
        // The loop body is empty because reading every node to the end is what drives validation.
        while (xmlReader.Read()) { }

        return new XmlValidationResult
        {
            Valid  = errors.All(e => e.Severity != "Error"),
            Errors = errors.AsReadOnly()
        };
    }

    /// <summary>
    /// Schemas are matched by bare file name only, so "a/common.xsd" and "b/common.xsd" both
    /// resolve to the key "common.xsd".
    /// </summary>
    private sealed class InMemoryXmlResolver(Dictionary<string, string> schemas) : XmlResolver
    {
        public override object? GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn)
        {
            var filename = Path.GetFileName(absoluteUri.LocalPath);
            return schemas.TryGetValue(filename, out var content)
                ? new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content))
                : throw new XmlException($"Schema '{filename}' was not supplied.");
        }

        public override Uri ResolveUri(Uri? baseUri, string? relativeUri)
        {
            if (relativeUri != null && schemas.ContainsKey(Path.GetFileName(relativeUri)))
                return new Uri("mem:///" + relativeUri);

            return base.ResolveUri(baseUri, relativeUri) ?? new Uri(relativeUri ?? string.Empty, UriKind.RelativeOrAbsolute);
        }
    }
}
