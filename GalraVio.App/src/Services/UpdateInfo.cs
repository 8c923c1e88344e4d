/*
 * A newer release found in the manifest, with the installer this kind of install takes, and how
 * an install request ended up being carried out.
 */
using GalraVio.Core.Updates;

namespace GalraVio.App.Services;

public sealed record UpdateInfo(
    string Version, int VersionCode, string? Notes, bool Mandatory, long Size, UpdateArtifact? Artifact, bool IsExe);

public enum UpdateHow
{
    /// <summary>An update was already being downloaded or installed.</summary>
    InProgress,
    /// <summary>The service installs it.</summary>
    Service,
    /// <summary>This program runs the installer itself and exits.</summary>
    Installer,
}
