namespace MelvoVex.Communications.Cssz.Models;

/// <summary>Request for validation</summary>
public class ValidateRequest
{
    /// <summary>Path to local XML file</summary>
    public string? XmlFilePath { get; set; }
    
    /// <summary>XML file content as string</summary>
    public string? XmlContent { get; set; }
    
    /// <summary>True = Production, False = Preprodukce</summary>
    public bool UseProduction { get; set; }
}

/// <summary>Single validation error from CSSZ response.</summary>
public class ValidationError
{
    public required string Category { get; init; }
    public string? Code { get; init; }
    public required string Message { get; init; }
    public string? FormularId { get; init; }
    /// <summary>
    /// Optional; null when the response gives no form position.
    /// </summary>
    public int? FormularOrder { get; init; }
    public string? XPath { get; init; }
}

/// <summary>Validation response from CSSZ validation service.</summary>
public class ValidationResult
{
    public required string RequestId { get; init; }
    public required DateTime ProcessedAt { get; init; }
    /// <summary>
    /// Errors may be non-empty even when IsValid is true; the two are set independently.
    /// </summary>
    public required bool IsValid { get; init; }
    public List<ValidationError> Errors { get; init; } = new();
    /// <summary>
    /// The null check guards against Errors being set to null through init.
    /// </summary>
    public int ErrorCount => Errors?.Count ?? 0;
    public required string Status { get; init; }
}
