/*
 * Keeps each recording in its own folder under the root, named by the id's GUID in "N" form:
 * sealed metadata in recording.bin, PCM chunks as numbered .segment files, and encoded audio in
 * audio.opus.bin. Every file is sealed with AES-GCM using a context string as associated data that
 * names the recording and the file's role, so a file moved to another folder or name fails to
 * open. One lock serialises the file operations. Acknowledge marks a recording accepted and
 * deletes its audio while keeping the metadata.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LantaRia.Desktop;

public sealed class EncryptedSpool : IDisposable
{
    public const int SampleRate = 16000;
    /// <summary>
    /// 64,000 bytes are 32,000 two-byte samples, i.e. 2 s at 16 kHz.
    /// </summary>
    public const int ChunkBytes = 64_000;
    private readonly string root; private readonly byte[] key; private readonly object gate=new();

    public EncryptedSpool(string root, byte[] key)
    {
        // The key is copied so that Dispose zeroes only this instance's copy.
        this.root=Path.GetFullPath(root); this.key=key.ToArray();
        Directory.CreateDirectory(root);
    }

    /// <summary>
    /// Any GUID format is accepted and normalised to "N", so each id maps to one folder and no path
    /// separators reach Path.Combine.
    /// </summary>
    private string DirectoryFor(string id)
    {
        if (!Guid.TryParse(id,out var guid)) throw new InvalidDataException("Некорректная запись");
        return Path.Combine(root,guid.ToString("N"));
    }

    private byte[] Seal(byte[] plain, string context)
    {
        var nonce=RandomNumberGenerator.GetBytes(12); var tag=new byte[16]; var cipher=new byte[plain.Length];
        using var gcm=new AesGcm(key,16);
        gcm.Encrypt(nonce,plain,cipher,tag,Encoding.UTF8.GetBytes(context));
        // Layout is a random 12-byte nonce, then the 16-byte tag, then ciphertext; Open reads the
        // same offsets.
        return [..nonce,..tag,..cipher];
    }

    private byte[] Open(byte[] bytes, string context)
    {
        // Fewer than 28 bytes cannot hold nonce and tag; a wrong key, context or altered byte
        // makes Decrypt throw a CryptographicException.
        if (bytes.Length<12+16) throw new InvalidDataException("Повреждённая запись сохранена для проверки");
        var plain=new byte[bytes.Length-28]; using var gcm=new AesGcm(key,16);
        gcm.Decrypt(bytes.AsSpan(0,12),bytes.AsSpan(28),bytes.AsSpan(12,16),plain,Encoding.UTF8.GetBytes(context));
        return plain;
    }

    public void SaveInfo(RecordingInfo info)
    {
        lock(gate)
        {
            var json=JsonSerializer.SerializeToUtf8Bytes(info,DesktopJson.Options);
            // The folder name, the id in "N" form, is the context, since Records reads it from there.
            var directory=DirectoryFor(info.Id);
            try { PrivateStore.Atomic(Path.Combine(directory,"recording.bin"),Seal(json,Path.GetFileName(directory)+":metadata")); }
            finally { CryptographicOperations.ZeroMemory(json); }
        }
    }
    /// <summary>
    /// Unreadable metadata yields a "damaged" entry named by its folder instead of being dropped;
    /// entries are sorted newest first, so damaged ones, dated MinValue, come last.
    /// </summary>
    public IReadOnlyList<RecordingInfo> Records()
    {
        lock(gate)
        {
            var result=new List<RecordingInfo>();
            foreach (var directory in Directory.GetDirectories(root))
            {
                var file=Path.Combine(directory,"recording.bin"); if(!File.Exists(file)) continue;
                var id=Path.GetFileName(directory); byte[]? bytes=null;
                try
                {
                    bytes=Open(File.ReadAllBytes(file),id+":metadata");
                    var value=JsonSerializer.Deserialize<RecordingInfo>(bytes,DesktopJson.Options);
                    // Metadata whose Id does not name its folder is skipped.
                    if (value!=null && Guid.TryParse(value.Id,out var guid) && guid.ToString("N")==id) result.Add(value);
                }
                catch (CryptographicException) { result.Add(new RecordingInfo(id,"",0,0,0,DateTimeOffset.MinValue,DateTimeOffset.MinValue,"damaged",null,null,"Повреждённая запись сохранена для проверки")); }
                catch (InvalidDataException) { result.Add(new RecordingInfo(id,"",0,0,0,DateTimeOffset.MinValue,DateTimeOffset.MinValue,"damaged",null,null,"Файл недоступен для чтения")); }
                finally { if (bytes!=null) CryptographicOperations.ZeroMemory(bytes); }
            }
            return result.OrderByDescending(x=>x.StartedAt).ToList();
        }
    }

    /// <summary>
    /// A chunk must be non-empty, even-sized and at most ChunkBytes, and an existing index is never
    /// overwritten; eight-digit zero-padded names keep ordinal file order equal to index order.
    /// </summary>
    public void Append(string recordingId,int index,ReadOnlySpan<byte> pcm)
    {
        if (pcm.Length==0||pcm.Length>ChunkBytes||pcm.Length%2!=0||index<0) throw new InvalidDataException("Некорректный аудиофрагмент");
        lock(gate)
        {
            var file=Path.Combine(DirectoryFor(recordingId),index.ToString("D8")+".segment");
            if(File.Exists(file)) throw new InvalidOperationException("Фрагмент уже сохранён");
            var bytes=pcm.ToArray();
            try { PrivateStore.Atomic(file,Seal(bytes,recordingId+":"+index)); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
    }

    public byte[] ReadSegment(string id,int index)
    {
        lock(gate)
            return Open(File.ReadAllBytes(Path.Combine(DirectoryFor(id),index.ToString("D8")+".segment")),id+":"+index);
    }

    /// <summary>
    /// Segments are decrypted lazily one at a time; a gap in numbering throws, e.g. files 00000000
    /// and 00000002 fail at index 1.
    /// </summary>
    public IEnumerable<byte[]> ReadPcm(string id)
    {
        var files=Directory.GetFiles(DirectoryFor(id),"*.segment").OrderBy(x=>x,StringComparer.Ordinal).ToArray();
        for(var i=0;i<files.Length;i++)
        {
            if(Path.GetFileName(files[i])!=i.ToString("D8")+".segment") throw new InvalidDataException("В записи отсутствует фрагмент");
            yield return ReadSegment(id,i);
        }
    }

    /// <summary>
    /// Decrypts every segment to count samples, zeroing each buffer afterwards.
    /// </summary>
    public long Samples(string id)
    { long total=0; foreach(var pcm in ReadPcm(id)) { total+=pcm.Length/2; CryptographicOperations.ZeroMemory(pcm); } return total; }
    public byte[]? ReadEncoded(string id)
    {
        lock (gate)
        {
            var p = Path.Combine(DirectoryFor(id), "audio.opus.bin");
            return File.Exists(p) ? Open(File.ReadAllBytes(p), id + ":opus") : null;
        }
    }

    public void SaveEncoded(string id,byte[] bytes)
    {
        lock(gate)
        {
            var file=Path.Combine(DirectoryFor(id),"audio.opus.bin");
            if(File.Exists(file)) throw new InvalidOperationException("Закодированная запись уже сохранена");
            PrivateStore.Atomic(file,Seal(bytes,id+":opus"));
        }
    }

    public void Acknowledge(RecordingInfo info)
    {
        lock(gate)
        {
            // Monitor locks are reentrant, so SaveInfo can take the same gate here.
            SaveInfo(info with{State="accepted",Error=null});
            foreach(var file in Directory.GetFiles(DirectoryFor(info.Id),"*.segment")) File.Delete(file);
            var encoded=Path.Combine(DirectoryFor(info.Id),"audio.opus.bin");
            if(File.Exists(encoded)) File.Delete(encoded);
        }
    }

    public long FreeDiskBytes => new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace;
    public void Dispose() => CryptographicOperations.ZeroMemory(key);
}
