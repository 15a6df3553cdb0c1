using System.Security.Cryptography;
using System.Text.Json;
using LantaRia.Desktop;

// Tests move the user's data folder and start services on the user's pipe, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LantaRia.Tests;

/// <summary>A temporary folder for each test, which is also the user's local application data.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("lantaria-").FullName;
    protected TempFolder() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    /// <summary>Writes the previous window's binding, queue key and records (name → recording id).</summary>
    protected static void WriteLegacyQueue(string baseUrl, string token, params (string File, string RecordingId)[] records)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Path.Combine(LegacyQueueReader.Root, "queue"));
        File.WriteAllBytes(Path.Combine(LegacyQueueReader.Root, "device.bin"), ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(new { baseUrl, deviceId = "device-1", token }), null, DataProtectionScope.CurrentUser));
        File.WriteAllBytes(Path.Combine(LegacyQueueReader.Root, "queue-key.bin"), ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
        foreach (var (file, recordingId) in records)
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(new { metadata = new { recordingId, startedAt = "2026-01-01T09:00:00Z", endedAt = "2026-01-01T09:00:06Z" }, audio = File.ReadAllBytes(Data("speech.wav")) });
            var nonce = RandomNumberGenerator.GetBytes(12); var tag = new byte[16]; var cipher = new byte[plain.Length];
            using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, plain, cipher, tag);
            File.WriteAllBytes(Path.Combine(LegacyQueueReader.Root, file), [.. nonce, .. tag, .. cipher]);
        }
    }
}
