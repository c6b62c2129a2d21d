/*
 * One result page: nullable total, current count, position and last-page values, with Items
 * starting as an empty list.
 */
namespace MelvoVex.Communications.Isds.Models;

public class IsdsFullTextSearchResult
{
    public int? TotalCount { get; set; }
    public int? CurrentCount { get; set; }
    public int? Position { get; set; }
    public bool? LastPage { get; set; }
    public List<IsdsDataBoxInfo> Items { get; set; } = new();
}
