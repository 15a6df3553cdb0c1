// STAND-IN for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only where the
// build is not on Windows. It seals to the current OS user: AES-GCM under a random key kept in a
// file that only this user can read, so data sealed by another user does not open. Not DPAPI.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private static string KeyFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lantaria-dpapi", "user.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12); var tag = new byte[16]; var cipher = new byte[userData.Length];
        using var gcm = new AesGcm(Key(), 16);
        gcm.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is not sealed for this user.");
        var plain = new byte[encryptedData.Length - 28];
        using var gcm = new AesGcm(Key(), 16);
        gcm.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }

    private static byte[] Key()
    {
        if (File.Exists(KeyFile)) return File.ReadAllBytes(KeyFile);
        Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The first process to move its key into place wins; a racing one reads the winner's key.
        var temp = KeyFile + "." + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(temp, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            stream.Write(RandomNumberGenerator.GetBytes(32));
        try { File.Move(temp, KeyFile, false); } catch (IOException) { File.Delete(temp); }
        return File.ReadAllBytes(KeyFile);
    }
}
