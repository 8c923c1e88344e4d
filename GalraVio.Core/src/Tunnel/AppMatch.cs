/*
 * Turns an app match into a case-insensitive regex over full executable paths.
 */
namespace GalraVio.Core.Tunnel;

public sealed record AppMatch(AppMatchKind Kind, string Value)
{
    public string ToGoRegex() => Kind switch
    {
        AppMatchKind.Exe => "(?i)^" + GoRegex.QuoteMeta(Value) + "$",
        AppMatchKind.Folder => "(?i)^" + GoRegex.QuoteMeta(Value.TrimEnd('\\')) + @"\\",
        AppMatchKind.Package => PackageRegex(Value),
        _ => throw new ArgumentOutOfRangeException(nameof(Kind)),
    };

    /// <summary>
    /// A star becomes [^\\]*, which stays inside one path segment, so Name_*_Pub covers any version
    /// folder; a trailing backslash is required.
    /// </summary>
    private static string PackageRegex(string value)
    {
        int star = value.IndexOf('*');
        if (star < 0) return "(?i)^" + GoRegex.QuoteMeta(value) + @"\\";
        return "(?i)^" + GoRegex.QuoteMeta(value[..star]) + @"[^\\]*" + GoRegex.QuoteMeta(value[(star + 1)..]) + @"\\";
    }
}
