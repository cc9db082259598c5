// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) in Linux test runs, where
// the real assembly does not exist. On Windows the program keeps the real DPAPI. It holds only
// what SecureStorageHelper calls.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

/// <summary>
/// AES-GCM under a key derived from the user's and machine's names, so a blob reads back only for
/// the same scope, user and machine; the random nonce is kept at the front of the blob and the tag
/// after it, so a changed blob throws as DPAPI does.
/// </summary>
public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(DeriveKey(scope), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not a protected blob.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveKey(scope), TagSize);
        // A wrong key or a changed byte fails the tag check with a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] DeriveKey(DataProtectionScope scope)
    {
        var owner = scope == DataProtectionScope.CurrentUser
            ? $"{Environment.UserName}@{Environment.MachineName}"
            : Environment.MachineName;
        return SHA256.HashData(Encoding.UTF8.GetBytes($"{scope}:{owner}"));
    }
}
