/*
 * Escapes regex metacharacters in a string by putting a backslash before each one, building the
 * result in a single pass.
 */
using System.Text;

namespace GalraVio.Core.Tunnel;

/// <summary>
/// Go's regexp.QuoteMeta(): escapes every regex-special character
/// (\ . + * ? ( ) | [ ] { } ^ $) with a backslash.
/// </summary>
public static class GoRegex
{
    public static string QuoteMeta(string s)
    {
        // Doubled capacity fits the worst case, where every character is escaped.
        var sb = new StringBuilder(s.Length * 2);
        foreach (var ch in s)
        {
            if ("\\.+*?()|[]{}^$".IndexOf(ch) >= 0)
            {
                sb.Append('\\');
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }
}
