namespace FComm.Session;

/// <summary>
/// Jednorázový úklid staré per-uživatelské složky (roamingová ApplicationData\VELRONIX software\fcomm),
/// kterou nahradila složka v LocalApplicationData.
/// </summary>
public static class ProfileCleanup
{
    public static string OldProfileDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "VELRONIX software", "fcomm");

    /// <summary>0 = hotovo nebo nebylo co mazat, 1 = složku nelze smazat.</summary>
    public static int Run(TextWriter output)
    {
        var dir = OldProfileDir;
        if (!Directory.Exists(dir))
        {
            output.WriteLine($"Stará složka profilu neexistuje: {dir}");
            return 0;
        }
        try
        {
            Directory.Delete(dir, recursive: true);
            output.WriteLine($"Stará složka profilu smazána: {dir}");
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            output.WriteLine($"Starou složku profilu nelze smazat ({dir}): {ex.Message}");
            return 1;
        }
    }
}
