// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) off Windows.
// Real AES-GCM encryption with a machine key file created on first use; the entropy is
// bound as associated data. Only the members GarviTro calls.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "garvitro-machine.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] cipher = new byte[userData.Length];
        byte[] tag = new byte[TagSize];
        using (var aes = new AesGcm(GetMachineKey(), TagSize))
            aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("Datos protegidos no válidos.");
        var nonce = encryptedData.AsSpan(0, NonceSize);
        var tag = encryptedData.AsSpan(NonceSize, TagSize);
        var cipher = encryptedData.AsSpan(NonceSize + TagSize);
        byte[] plain = new byte[cipher.Length];
        using (var aes = new AesGcm(GetMachineKey(), TagSize))
            aes.Decrypt(nonce, cipher, tag, plain, optionalEntropy);
        return plain;
    }

    private static byte[] GetMachineKey()
    {
        if (File.Exists(KeyPath)) return File.ReadAllBytes(KeyPath);
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        byte[] key = RandomNumberGenerator.GetBytes(32);
        try
        {
            using var fs = new FileStream(KeyPath, FileMode.CreateNew, FileAccess.Write);
            fs.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(KeyPath))
        {
            // Otro proceso creó la llave al mismo tiempo: se usa la suya.
            return File.ReadAllBytes(KeyPath);
        }
    }
}
