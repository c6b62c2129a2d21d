/*
 * Search parameters with defaults of empty text, GENERAL type, OVM scope, page 0 and 100 results
 * per page.
 */
namespace MelvoVex.Communications.Isds.Models;

public class IsdsFullTextSearchRequest
{
    public string SearchText { get; set; } = "";
    public string SearchType { get; set; } = "GENERAL";
    public string SearchScope { get; set; } = "OVM";
    public int Page { get; set; }
    public int PageSize { get; set; } = 100;
}
