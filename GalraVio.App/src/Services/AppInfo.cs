/*
 * An immutable value record holding an installed application's path, name and icon.
 */
namespace GalraVio.App.Services;

public sealed record AppInfo(string Path, string Name, string Icon);
