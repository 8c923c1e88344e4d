/*
 * Checks a downloaded installer's version resource before it is run: the product name must be
 * the expected one, the product version the manifest's version name, and the file version's last
 * part the manifest's version code (builds stamp FileVersion as Version.VersionCode).
 */
using System.Diagnostics;

namespace GalraVio.Core.Updates;

public static class InstallerCheck
{
    /// <returns>null when the file passes, else the reason it was rejected.</returns>
    public static string? Verify(string file, string productName, string versionName, int versionCode)
    {
        var info = FileVersionInfo.GetVersionInfo(file);
        if (info.ProductName != productName) return $"product '{info.ProductName}'";
        if (info.ProductVersion?.Split('+')[0] != versionName) return $"version '{info.ProductVersion}'";
        if (info.FilePrivatePart != versionCode) return $"version code {info.FilePrivatePart}";
        return null;
    }
}
