/*
 * Holds the build version as constants. Version and ParsedVersion give Major.Minor.Patch, and
 * VersionFull adds the settable Build, which starts at 1.
 */
namespace FComm;

public static class AppVersion
{
    public const int Major = 5;
    public const int Minor = 2;
    public const int Patch = 4;

    public static string Version => $"{Major}.{Minor}.{Patch}";
    public static Version ParsedVersion => new(Major, Minor, Patch);
    public static int Build { get; set; } = 1;
    public static string VersionFull => $"{Major}.{Minor}.{Patch}.{Build}";

    public static class Requirements
    {
        /// <summary>
        /// Version strings in Major.Minor.Patch form, each tied to a feature name.
        /// </summary>
        public const string BasicSigning = "1.0.0";
        public const string WithTimestamping = "1.1.0";
        public const string DetachedSignatures = "1.2.0";
        public const string EpoSubmission = "2.0.0";
        public const string IsdsSupport = "3.0.0";
        public const string BankingSupport = "4.0.0";
    }
}
