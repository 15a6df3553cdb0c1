using System.Security.Cryptography;
using System.Text;

namespace LantaRia.Desktop;

/// <summary>
/// Keeps the whole shift's audio, silence included, in sealed checkpoints of ChunkBytes (two
/// seconds) under root/&lt;shiftId&gt;, one *.raw file each, named by its first sample. Only whole
/// checkpoints reach the disk, so a journal opened after a crash reads every one of them.
/// </summary>
public sealed class ShiftAudioJournal : IDisposable
{
    private readonly string directory, shiftId; private readonly byte[] key;
    private readonly MemoryStream buffer = new(); private long bufferStart;

    public ShiftAudioJournal(string root, byte[] key, string shiftId)
    {
        if (!Guid.TryParseExact(shiftId, "N", out _)) throw new InvalidDataException("Некорректная смена");
        this.shiftId = shiftId; this.key = key.ToArray();
        directory = Path.Combine(Path.GetFullPath(root), shiftId);
        Directory.CreateDirectory(directory);
    }

    public void Append(byte[] pcm, long startSample)
    {
        // Audio that does not follow the buffered samples begins a checkpoint of its own, so a gap
        // stays visible in the start samples.
        if (buffer.Length > 0 && startSample != bufferStart + buffer.Length / 2) Flush();
        if (buffer.Length == 0) bufferStart = startSample;
        buffer.Write(pcm);
        while (buffer.Length >= EncryptedSpool.ChunkBytes)
        {
            var all = buffer.ToArray();
            Save(bufferStart, all.AsSpan(0, EncryptedSpool.ChunkBytes));
            buffer.SetLength(0); buffer.Write(all.AsSpan(EncryptedSpool.ChunkBytes)); CryptographicOperations.ZeroMemory(all);
            bufferStart += EncryptedSpool.ChunkBytes / 2;
        }
    }

    /// <summary>Seals what is buffered as a shorter checkpoint.</summary>
    public void Flush()
    {
        if (buffer.Length == 0) return;
        var all = buffer.ToArray();
        try { Save(bufferStart, all); } finally { CryptographicOperations.ZeroMemory(all); buffer.SetLength(0); }
    }

    /// <summary>
    /// The file's layout is that of EncryptedSpool; the shift and start sample are the associated
    /// data, so a checkpoint moved to another shift or position fails to open.
    /// </summary>
    private void Save(long start, ReadOnlySpan<byte> pcm)
    {
        var nonce = RandomNumberGenerator.GetBytes(12); var tag = new byte[16]; var cipher = new byte[pcm.Length];
        using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, pcm, cipher, tag, Encoding.UTF8.GetBytes(shiftId + ":" + start));
        PrivateStore.Atomic(Path.Combine(directory, start.ToString("D16") + ".raw"), [.. nonce, .. tag, .. cipher]);
    }

    /// <summary>Reads the sealed checkpoints in sample order; buffered audio is not among them.</summary>
    public IEnumerable<(long StartSample, byte[] Pcm)> Read()
    {
        foreach (var file in Directory.GetFiles(directory, "*.raw").OrderBy(x => x, StringComparer.Ordinal))
        {
            var start = long.Parse(Path.GetFileNameWithoutExtension(file));
            var bytes = File.ReadAllBytes(file);
            if (bytes.Length < 28) throw new InvalidDataException("Повреждённая запись сохранена для проверки");
            var plain = new byte[bytes.Length - 28];
            using (var gcm = new AesGcm(key, 16)) gcm.Decrypt(bytes.AsSpan(0, 12), bytes.AsSpan(28), bytes.AsSpan(12, 16), plain, Encoding.UTF8.GetBytes(shiftId + ":" + start));
            yield return (start, plain);
        }
    }

    public void Dispose() { Flush(); CryptographicOperations.ZeroMemory(key); }
}
