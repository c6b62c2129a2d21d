namespace MelvoVex.Communications.Vat.Models;

// ========== MODELS ==========

/// <summary>
/// VIES VAT check result.
/// </summary>
public record ViesVatInfo
{
    /// <summary>Country code (e.g., "DE", "SK").</summary>
    public string CountryCode { get; init; } = "";

    /// <summary>VAT number.</summary>
    public string VatNumber { get; init; } = "";

    /// <summary>Is VAT valid?</summary>
    public bool IsValid { get; init; }

    /// <summary>Registered name.</summary>
    public string? Name { get; init; }

    /// <summary>Registered address.</summary>
    public string? Address { get; init; }

    /// <summary>Request timestamp from VIES.</summary>
    public DateTimeOffset? RequestDate { get; init; }

    /// <summary>Verification was successful (no errors).</summary>
    public bool VerificationSuccessful { get; init; } = true;

    /// <summary>Error message if check failed.</summary>
    public string? Error { get; init; }
}

/// <summary>
/// Combined VAT check result.
/// </summary>
public record VatCheckResult
{
    /// <summary>Original VAT number.</summary>
    public string VatNumber { get; init; } = "";

    /// <summary>Country code derived from VAT.</summary>
    public string CountryCode { get; init; } = "";

    /// <summary>Is this a Czech DIČ?</summary>
    public bool IsCzech { get; init; }

    /// <summary>Is this a VAT payer?</summary>
    public bool IsVatPayer { get; init; }

    /// <summary>Verification reliability (null if unknown).</summary>
    public bool? IsReliable { get; init; }

    /// <summary>Was verification successful (no communication/service errors)?</summary>
    public bool VerificationSuccessful { get; init; } = true;

    /// <summary>Czech details if applicable.</summary>
    public CzVatPayerInfo? CzInfo { get; init; }

    /// <summary>VIES details if applicable.</summary>
    public ViesVatInfo? ViesInfo { get; init; }

    /// <summary>Error message if check failed.</summary>
    public string? Error { get; init; }
}
