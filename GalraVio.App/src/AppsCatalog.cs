/*
 * Programs the user can add to the split list: those running with a window right now, one row
 * per executable, and any executable picked by path. Names come from the file's description;
 * icons are PNG data URLs, read separately because they are slow.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using GalraVio.App.Services;

namespace GalraVio.App;

internal sealed class AppsCatalog
{
    public Task<List<AppInfo>> ListAsync() => Task.Run(() =>
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.MainWindowHandle != IntPtr.Zero && process.MainModule?.FileName is { } path) paths.Add(path);
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            }
        }
        return paths.Select(p => new AppInfo(p, Name(p), "")).OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    });

    public AppInfo Describe(string path) => new(path, Name(path), Icon(path));

    public string Icon(string path)
    {
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is null) return "";
            using var bitmap = icon.ToBitmap();
            using var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return ""; }
    }

    private static string Name(string path)
    {
        try
        {
            if (FileVersionInfo.GetVersionInfo(path).FileDescription is { Length: > 0 } description) return description;
        }
        catch (FileNotFoundException) { }
        return Path.GetFileNameWithoutExtension(path);
    }
}
