/*
 * Request bodies for four calls that each carry a Token. Dates and formats stay plain strings,
 * FileFormat defaults to "xml" and the other strings default to empty.
 */
namespace FComm.Fio;

public class FioImportRequest
{
    public string FilePath { get; set; } = "";
    public string FileFormat { get; set; } = "xml";
    public string Token { get; set; } = "";
}

public class FioTransactionsRequest
{
    public string Token { get; set; } = "";
    /// <summary>
    /// Dates are not parsed or checked by these classes.
    /// </summary>
    public string DateFrom { get; set; } = "";
    public string DateTo { get; set; } = "";
    public string FileFormat { get; set; } = "xml";
}

public class FioLastRequest
{
    public string Token { get; set; } = "";
    public string FileFormat { get; set; } = "xml";
}

public class FioSetLastDateRequest
{
    public string Token { get; set; } = "";
    public string Date { get; set; } = "";
}
