/*
 * One small value kept as JSON in a file under UserDataDir, encrypted with DPAPI for the current
 * Windows user, the purpose serving as extra entropy. The stored format version must match, or
 * the file reads as empty. Reading never throws, and neither does a failing save: the value then
 * simply does not survive a restart.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalraVio.Core;

namespace GalraVio.App.Services;

public sealed class SecureFile<T>(string fileName, string purpose, int version) where T : class
{
    private sealed record Envelope(int Version, T Value);

    private readonly byte[] _entropy = Encoding.UTF8.GetBytes("GalraVio." + purpose);

    private string FilePath => Path.Combine(OwConstants.UserDataDir, fileName);

    public T? Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var json = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), _entropy, DataProtectionScope.CurrentUser);
            var envelope = JsonSerializer.Deserialize<Envelope>(json);
            return envelope?.Version == version ? envelope.Value : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Saves the value; null deletes the file.</summary>
    public void Write(T? value)
    {
        if (value is null) { Delete(); return; }
        try
        {
            Directory.CreateDirectory(OwConstants.UserDataDir);
            var data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(new Envelope(version, value)), _entropy,
                DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FilePath + ".tmp", data);
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }
        catch (Exception) { }
    }

    public void Delete()
    {
        try { File.Delete(FilePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
