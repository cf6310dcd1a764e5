// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), for the Linux build
// only. It encrypts for real with AES-GCM under a random key for each scope, kept in a file of its
// own: CurrentUser under the user's home, LocalMachine in a machine-wide folder. The scope and the
// entropy are bound in as associated data, so the wrong entropy, the other scope or one changed
// byte throws CryptographicException, as DPAPI does.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize),
            Associated(scope, optionalEntropy));
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not a protected blob.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        // A wrong key, entropy or byte fails the tag check, which throws a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, Associated(scope, optionalEntropy));
        return plain;
    }

    private static byte[] Associated(DataProtectionScope scope, byte[]? entropy) =>
        [(byte)scope, .. entropy ?? []];

    private static byte[] Key(DataProtectionScope scope)
    {
        var path = scope == DataProtectionScope.CurrentUser
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi-stand-in", "current-user.key")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dpapi-stand-in", "local-machine.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            // CreateNew, so two first uses at once keep one key: the loser reads the winner's.
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            file.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }
    }
}
