/*
 * Holds the result of an attachment upload: its ID, two hashes with their algorithm names, a file
 * meta type defaulting to "main", and a description, all non-null strings.
 */
namespace MelvoVex.Communications.Isds.Services;

/// <summary>
/// Výsledek uploadu přílohy na ISDS VoDZ.
/// </summary>
public class IsdsVodzUploadResult
{
    public string DmAttID { get; set; } = "";
    public string DmAttHash1 { get; set; } = "";
    public string DmAttHash1Alg { get; set; } = "";
    public string DmAttHash2 { get; set; } = "";
    public string DmAttHash2Alg { get; set; } = "";
    public string FileMetaType { get; set; } = "main";
    public string FileDescr { get; set; } = "";
}
