using MelvoVex.Communications.Cssz.Models;

namespace MelvoVex.Communications.Cssz;

/// <summary>
/// Contract for validating and processing XML files for ASIS and CSSZ.
/// </summary>
public interface ICsszValidationService
{
    /// <summary>
    /// Validates and processes the provided XML content.
    /// </summary>
    /// <param name="xmlContent">XML content to be validated.</param>
    /// <param name="useProduction">Determines if production certificates should be used.</param>
    /// <returns>Result of the validation process.</returns>
    Task<ValidationResult> ValidateAsync(String xmlContent, Boolean useProduction = false);

    /// <summary>
    /// Validates and processes an XML file located at the given file path.
    /// </summary>
    /// <param name="xmlFilePath">Path to the XML file.</param>
    /// <param name="useProduction">Determines if production certificates should be used.</param>
    /// <returns>Result of the validation process.</returns>
    Task<ValidationResult> ValidateFileAsync(String xmlFilePath, Boolean useProduction = false);
}
