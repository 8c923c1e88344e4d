/*
 * Where the update manifest is fetched from: OwConstants.UpdateManifestUrl, unless the
 * UpdateManifestUrl value under Software\GalraVioVPN of the given registry root names another
 * absolute URL.
 */
using Microsoft.Win32;

namespace GalraVio.Core.Updates;

public static class UpdateSource
{
    public static Uri ManifestUrl(RegistryKey registryRoot)
    {
        using var key = registryRoot.OpenSubKey(@"Software\" + OwConstants.ServiceName);
        return key?.GetValue("UpdateManifestUrl") is string s && Uri.TryCreate(s, UriKind.Absolute, out var url)
            ? url
            : new Uri(OwConstants.UpdateManifestUrl);
    }
}
