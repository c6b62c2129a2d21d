/*
 * Plain request bodies for submit, delivery-state, offline-state and receipt calls, made only of
 * settable properties with defaults. Mode is a free string defaulting to "TestServer" in three of
 * them.
 */
namespace FComm.Epmf;

public class EpmfSubmitApiRequest
{
    public string Mode { get; set; } = "TestServer"; // Production | TestServer
    public string? XmlContent { get; set; }
    /// <summary>
    /// Both XML sources are optional, and nothing here requires that one of them be set.
    /// </summary>
    public string? XmlFilePath { get; set; }
    public string? Thumbprint { get; set; }
    public bool TestSubmit { get; set; }
    public string? Email { get; set; }
    public string? TargetPath { get; set; }
    /// <summary>
    /// Povolení ostrého podání pro Mode=Production.
    /// </summary>
    public bool AllowProductionSubmit { get; set; }
}

public class EpmfDeliveryStateApiRequest
{
    public string Mode { get; set; } = "TestServer";
    public string ReceiptNumber { get; set; } = "";
    public string ReceiptPassword { get; set; } = "";
}

public class EpmfOfflineStateApiRequest
{
    public string Mode { get; set; } = "TestServer";
    public string OfflineId { get; set; } = "";
    public string OfflinePassword { get; set; } = "";
    public string? TargetPath { get; set; }
}

public class EpmfReceiptApiRequest
{
    public string ReceiptFilePath { get; set; } = "";
}
