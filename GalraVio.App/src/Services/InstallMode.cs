/*
 * Which kind of install is running. A per-user install lives under the user's local application
 * data folder and runs the tunnel in-process as a system proxy; a machine-wide install lives
 * elsewhere (Program Files) and drives the tunnel through the service. Each kind has its own
 * installer bundle, told apart by product name.
 */
using System.IO;
using GalraVio.Core;

namespace GalraVio.App.Services;

public static class InstallMode
{
    public static bool PerUser { get; } = AppContext.BaseDirectory.StartsWith(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar,
        StringComparison.OrdinalIgnoreCase);

    public static string Name => PerUser ? "perUser" : "machine";

    public static string BundleName => PerUser ? OwConstants.UserBundleName : OwConstants.MachineBundleName;
}
