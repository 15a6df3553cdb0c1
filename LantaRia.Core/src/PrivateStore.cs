/*
 * Keeps small per-user values as JSON encrypted with Windows DPAPI (CurrentUser scope), one
 * name.bin file per name under Root. Read returns default when the file is absent. Write
 * serializes the value, protects it and replaces the file through Atomic. The installation id, IPC
 * secret and queue key are each generated and written on first access, then read back on later
 * calls.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace LantaRia.Desktop;

public sealed class PrivateStore
{
    public string Root { get; }
    public PrivateStore(string? root = null)
    {
        Root = Path.GetFullPath(root ?? DefaultRoot);
        Directory.CreateDirectory(Root);
    }
    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LantaRia", "Desktop");
    /// <summary>
    /// Hashes the current user's SID with SHA-256 and keeps the first 20 hex characters (80 bits),
    /// so each account gets a stable pipe name that does not contain the SID itself.
    /// </summary>
    public static string PipeName => "lantaria-engine-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(WindowsIdentity.GetCurrent().User!.Value)))[..20];
    public T? Read<T>(string name)
    {
        var file = Path.Combine(Root, name + ".bin");
        if (!File.Exists(file)) return default;
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
        // The decrypted plaintext is zeroed even when deserialization throws.
        try { return JsonSerializer.Deserialize<T>(plain, DesktopJson.Options); } finally { CryptographicOperations.ZeroMemory(plain); }
    }
    public void Write<T>(string name, T value)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(value, DesktopJson.Options);
        try { Atomic(Path.Combine(Root, name + ".bin"), ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    /// <summary>
    /// Not cached: each access reads and decrypts the file again, and only a missing file triggers
    /// creation.
    /// </summary>
    public string InstallationId => Read<string>("installation") ?? CreateInstallation();
    private string CreateInstallation() { var value = Guid.NewGuid().ToString("N"); Write("installation", value); return value; }
    public string IpcSecret => Read<string>("ipc") ?? CreateSecret();
    private string CreateSecret() { var value = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)); Write("ipc", value); return value; }
    public byte[] QueueKey => Read<byte[]>("spool-key") ?? CreateQueueKey();
    private byte[] CreateQueueKey() { var value = RandomNumberGenerator.GetBytes(32); Write("spool-key", value); return value; }
    public static void Atomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        // The unique temp name with CreateNew never opens an existing file. Flush(true) forces the
        // bytes to disk before the overwriting move, so the target holds either its old or its new
        // complete contents.
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
        File.Move(temp, path, true);
    }
}
