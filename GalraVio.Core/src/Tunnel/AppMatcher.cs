/*
 * Decides how broadly a chosen executable is matched: by the exact file, by a Store package
 * pattern or by its containing folder. ForExe validates the path through NormalizeExePath and
 * checks for WindowsApps first. It then matches only the file inside shared system or user
 * folders, and otherwise widens a version-numbered folder to its parent.
 */
using System.Text.RegularExpressions;

namespace GalraVio.Core.Tunnel;

public static class AppMatcher
{
    /// <summary>
    /// Matches folder names such as 1.2.3, v2.0 or app-1.4.2-beta, but not a bare 2.
    /// </summary>
    private static readonly Regex VersionDir = new(@"^(app-)?v?\d+(\.\d+){1,4}([-_.].*)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex StorePackageDir = new(
        @"^(?<name>[^_\\]+)_(?<ver>\d+(\.\d+){1,3})_(?<arch>[^_\\]*)_(?<res>[^_\\]*)_(?<pub>[a-z0-9]{13})$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string? NormalizeExePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 1024) return null;
        foreach (var c in path)
        {
            if (char.IsControl(c)) return null;
        }

        // Trimming comes before quote stripping, so a pasted quoted path works; relative paths are
        // refused before GetFullPath could resolve them against the current directory.
        var full = path.Trim().Trim('"');
        if (!Path.IsPathFullyQualified(full)) return null;
        try { full = Path.GetFullPath(full); }
        catch { return null; }
        if (!full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
        // UNC and device paths start with two backslashes and are refused, so any result has the
        // form C:\...\x.exe.
        if (full.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        if (full.Length < 4 || full[1] != ':') return null;
        return full;
    }

    public static AppMatch? ForExe(string? exePath, IReadOnlyCollection<string>? sharedFolders = null)
    {
        var exe = NormalizeExePath(exePath);
        if (exe is null) return null;

        string? dir = Path.GetDirectoryName(exe);
        if (string.IsNullOrEmpty(dir)) return new(AppMatchKind.Exe, exe);

        // Store app.
        int wa = exe.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase);
        if (wa > 0)
        {
            // Only the first segment after WindowsApps is tested, and a name the package regex
            // rejects falls back to an exact-exe match.
            var rest = exe[(wa + @"\WindowsApps\".Length)..].Split('\\')[0];
            var m = StorePackageDir.Match(rest);
            if (m.Success)
            {
                var root = exe[..(wa + @"\WindowsApps\".Length)];
                return new(AppMatchKind.Package, $"{root}{m.Groups["name"].Value}_*_{m.Groups["pub"].Value}");
            }
            return new(AppMatchKind.Exe, exe);
        }

        var shared = sharedFolders ?? DefaultSharedFolders();
        // An exe directly in a shared folder, such as C:\Windows\System32\x.exe, matches only
        // itself so that its neighbours are not included.
        if (IsShared(dir, shared)) return new(AppMatchKind.Exe, exe);

        var folder = dir;
        string tail = Path.GetFileName(folder);
        // For C:\Tools\App\2.1.0\app.exe the match widens to C:\Tools\App, unless that parent is
        // shared.
        if (VersionDir.IsMatch(tail))
        {
            var parent = Path.GetDirectoryName(folder);
            if (!string.IsNullOrEmpty(parent) && !IsShared(parent, shared)) folder = parent;
        }
        return new(AppMatchKind.Folder, folder);
    }

    private static bool IsShared(string dir, IReadOnlyCollection<string> shared)
    {
        // Comparison is whole-path and case-insensitive, so C:\Tools\ equals C:\Tools, but
        // subfolders of a shared folder are not shared.
        string normalized = dir.TrimEnd('\\');
        if (normalized.Length <= 3) return true; // a bare drive root
        foreach (var s in shared)
            if (string.Equals(normalized, s.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Parent dirs that typically host many unrelated apps: if an exe lives under here,
    /// we only exempt that exact exe, never its siblings.
    /// </summary>
    public static IReadOnlyCollection<string> DefaultSharedFolders()
    {
        // Special folders that resolve to an empty path are skipped.
        var list = new List<string>();
        void Add(string? p) { if (!string.IsNullOrEmpty(p)) list.Add(p); }
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        Add(win);
        Add(Environment.GetFolderPath(Environment.SpecialFolder.System));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86));
        if (!string.IsNullOrEmpty(win))
        {
            Add(Path.Combine(win, "SysWOW64"));
            Add(Path.Combine(win, "System32", "WindowsPowerShell", "v1.0"));
        }
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\WindowsApps");
        var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roam = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Add(lad); Add(roam); Add(user);
        if (!string.IsNullOrEmpty(lad))
        {
            Add(Path.Combine(lad, "Programs"));
            Add(Path.Combine(lad, "Microsoft", "WindowsApps"));
            Add(Path.Combine(lad, "Temp"));
        }
        if (!string.IsNullOrEmpty(user))
        {
            Add(Path.Combine(user, "Downloads"));
            Add(Path.Combine(user, "Desktop"));
            Add(Path.Combine(user, "Documents"));
        }
        Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        return list;
    }
}
