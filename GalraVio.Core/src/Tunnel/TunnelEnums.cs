/*
 * Tunnel option enums; with SplitMode.Off, SplitKey.Of returns "off" whatever apps are given.
 */
namespace GalraVio.Core.Tunnel;

public enum AppMatchKind
{
    Folder,
    Exe,
    Package,
}

public enum CoreInbound
{
    Tun,
    SystemProxy,
}

public enum SplitMode
{
    Off,
    Include,
    Exclude,
}
