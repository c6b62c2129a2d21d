/*
 * Describes one data box as string fields plus two nullable flags, so a value that was not
 * reported stays null rather than false; IsdsFullTextSearchResult gathers a page of these in
 * Items.
 */
namespace MelvoVex.Communications.Isds.Models;

public class IsdsDataBoxInfo
{
    public string DbID { get; set; }
    public string DbType { get; set; }
    public string DbName { get; set; }
    public string DbAddress { get; set; }
    public string DbBiDate { get; set; }
    public string DbICO { get; set; }
    public string DbIdOVM { get; set; }
    public string DbState { get; set; }
    public bool? DbOpenAddressing { get; set; }
    public bool? DbEffectiveOVM { get; set; }
    public string DbSendOptions { get; set; }
}
