using System.Security.Cryptography;
using LantaRia.Desktop;
using LantaRia.Microphone;

namespace LantaRia.Core;

public static class OpusEncoder
{
    /// <summary>
    /// Encodes a recording once and keeps the result sealed in the spool. Later passes read those
    /// bytes back, so a resumed upload sends exactly the bytes whose SHA-256 it declared.
    /// </summary>
    public static async Task<byte[]> Encode(EncryptedSpool spool, string recordingId, CancellationToken ct)
    {
        if (spool.ReadEncoded(recordingId) is { } saved) return saved;
        using var memory = new MemoryStream();
        foreach (var chunk in spool.ReadPcm(recordingId)) { memory.Write(chunk); CryptographicOperations.ZeroMemory(chunk); }
        var pcm = memory.ToArray(); var wav = WaveAudio.FromPcm(pcm);
        try
        {
            var opus = await AudioCodec.EncodeOpus(wav, ct);
            spool.SaveEncoded(recordingId, opus);
            return opus;
        }
        finally { CryptographicOperations.ZeroMemory(pcm); CryptographicOperations.ZeroMemory(wav); }
    }
}
