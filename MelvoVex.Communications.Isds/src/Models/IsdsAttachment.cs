/*
 * Carries one attachment's description, MIME and meta types, optional Base64 content and GUID,
 * plus SavedPath, where a downloaded copy was written on disk.
 */
namespace MelvoVex.Communications.Isds.Models;

public class IsdsAttachment
{
    public string DmFileDescr { get; set; }
    public string DmMimeType { get; set; }
    public string DmFileMetaType { get; set; }
    public string DmEncodedContent { get; set; } // Base64 — prázdné pro velké VoDZ přílohy
    public string DmFileGuid { get; set; }
    public string SavedPath { get; set; }
}
