using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CustomVKBw.Services;

/// <summary>
/// Wraps small secrets with Windows DPAPI, scoped to the current Windows
/// user account. The resulting blob is only readable from this same user
/// on this same machine, so credentials never live as plaintext in our
/// data dir.
/// </summary>
public static class SecureStorageHelper
{
    private static readonly string StorageDir =
        Path.Combine(AppStorage.DataDir, "secure");

    /// <summary>
    /// Overwrites any existing blob for the key. Unlike most of the app's storage, errors here
    /// reach the caller.
    /// </summary>
    public static void Save(string key, string value)
    {
        Directory.CreateDirectory(StorageDir);
        var plain = Encoding.UTF8.GetBytes(value);
        // No extra entropy is used, so Read must also pass null for Unprotect to succeed.
        var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(GetPath(key), encrypted);
    }

    /// <summary>
    /// Returns null both for a missing key and for a blob that cannot be decrypted, such as one
    /// written by another Windows user, so callers cannot tell the two apart.
    /// </summary>
    public static string? Read(string key)
    {
        var path = GetPath(key);
        if (!File.Exists(path)) return null;
        try
        {
            var encrypted = File.ReadAllBytes(path);
            var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    public static void Delete(string key)
    {
        var path = GetPath(key);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// The key is used as the file name unchanged, so it must contain only characters valid in a
    /// file name.
    /// </summary>
    private static string GetPath(string key) => Path.Combine(StorageDir, key + ".dat");
}
