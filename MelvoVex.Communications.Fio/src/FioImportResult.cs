/*
 * Holds one import's outcome: success flag, response text, error and HTTP status as text.
 */
namespace MelvoVex.Communications.Fio;

public class FioImportResult
{
    public bool FioOk { get; init; }
    public string ResponseText { get; init; } = "";
    public string Error { get; init; }
    public string StatusCode { get; init; } = "";
}
