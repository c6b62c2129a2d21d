using MelvoVex.Communications.Xml.Models;

namespace MelvoVex.Communications.Xml.Services;

public interface IXmlValidationService
{
    /// <summary>Validates <paramref name="xml"/> against <paramref name="xsd"/>. Optional <paramref name="additionalSchemas"/> map filename → xsd content for xsd:include/import.</summary>
    XmlValidationResult Validate(string xml, string xsd, Dictionary<string, string>? additionalSchemas = null);
}
