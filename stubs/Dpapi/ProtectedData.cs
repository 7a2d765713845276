// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) on machines without
// Windows. Data is encrypted with AES-GCM under a random 256-bit key that is created once per user
// in a file under that user's profile, readable only by that user. The entropy is bound in as
// associated data, so other entropy, another key or damaged data fail to decrypt.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(LoadOrCreateUserKey(), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is too short to be protected data.");
        }

        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(LoadOrCreateUserKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadOrCreateUserKey()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        var keyPath = Path.Combine(appData, "SideLink", "protected-data.key");
        if (File.Exists(keyPath))
        {
            return File.ReadAllBytes(keyPath);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
        var key = RandomNumberGenerator.GetBytes(32);
        using var stream = new FileStream(keyPath, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
        });
        stream.Write(key);
        return key;
    }
}
