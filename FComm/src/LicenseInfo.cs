/*
 * Reads LicenseNumber from the FComm section of the given INI file, with an empty default.
 */
using FComm.Session;

namespace FComm
{
    public static class LicenseInfo
    {
        public static string ReadLicenseNumber(string clientIniPath) =>
            FCommInstance.ReadIniString(clientIniPath, "FComm", "LicenseNumber", "");
    }
}
