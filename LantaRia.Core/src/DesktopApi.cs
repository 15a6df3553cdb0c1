/*
 * Splits a stream of 16-bit PCM frames, each flagged as speech or not, into conversations stored
 * through EncryptedSpool, and wraps the portal's desktop HTTPS API with bearer tokens.
 * ConversationSegmenter keeps a short pre-roll until speech starts, then gathers audio into
 * fixed-size chunks written as numbered segments, rewriting the recording's metadata after each
 * one. Trailing silence is held back and is written only when speech resumes or the conversation
 * finishes. DesktopApi reads the account from PrivateStore and refreshes tokens while holding a
 * lock file. It retries an authenticated request once when a 401 comes back after another caller
 * has already replaced the token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LantaRia.Desktop;

/// <summary>
/// Positions are sample counts on the shift timeline at SampleRate per second from shift.StartedAt,
/// and recording times are derived from those counts rather than from the clock.
/// </summary>
public sealed class ConversationSegmenter
{
    private readonly EncryptedSpool spool; private readonly ShiftInfo shift;
    /// <summary>
    /// Each entry is a private copy of a frame tagged with its start sample, kept only while no
    /// conversation is open.
    /// </summary>
    private readonly Queue<(byte[] Samples, long Start)> preRoll = new();
    /// <summary>
    /// pending holds written audio that does not yet fill a chunk; silence holds non-speech frames
    /// inside a conversation, which are kept only if speech follows.
    /// </summary>
    private readonly MemoryStream pending = new(); private readonly MemoryStream silence = new();
    /// <summary>
    /// committedEnd is the end sample of the last finished recording for this shift, so a new
    /// recording never starts before it; audioEnd counts samples written to the current recording.
    /// </summary>
    private RecordingInfo? current; private long sample, lastSpeech, committedEnd, audioEnd;
    private int segmentIndex, sequence;
    public bool HasConversation => current != null;
    public int CompletedCount { get; private set; }
    public long SamplePosition => sample;

    public ConversationSegmenter(EncryptedSpool spool, ShiftInfo shift, long? initialSample = null)
    {
        this.spool=spool; this.shift=shift;
        var old=spool.Records().Where(x=>x.ShiftId==shift.Id).ToArray();
        // Resuming a shift continues after the highest stored sequence and the latest stored end
        // sample; with no stored records both start at 0.
        sequence=old.Select(x=>x.Sequence+1).DefaultIfEmpty(0).Max(); committedEnd=old.Select(x=>x.EndSample).DefaultIfEmpty(0).Max();
        // With no initial sample the position is the time elapsed since the shift started times
        // SampleRate, e.g. 2.5 s gives 40000; it is never allowed below committedEnd, so new audio
        // cannot overlap stored audio.
        sample=Math.Max(committedEnd, initialSample ?? (long)Math.Max(0,(DateTimeOffset.UtcNow-shift.StartedAt).TotalSeconds*EncryptedSpool.SampleRate));
    }
    /// <summary>
    /// A gap in capture closes the open conversation first and drops the pre-roll from before it,
    /// so skipped time is never stored as audio. A negative count is treated as zero.
    /// </summary>
    public void SkipSamples(long count) { Finish(); foreach (var old in preRoll) CryptographicOperations.ZeroMemory(old.Samples); preRoll.Clear(); sample+=Math.Max(0,count); }

    public void Feed(byte[] pcm, bool speech)
    {
        // An odd byte count would split a 16-bit sample.
        if (pcm.Length==0 || pcm.Length%2!=0) throw new InvalidDataException("Некорректный PCM");
        // Each sample is two bytes, so a 3200-byte frame advances the position by 1600.
        var start=sample; sample+=pcm.Length/2;
        if (current==null)
        {
            // ToArray copies the frame so the queue owns the bytes and can zero them when they are
            // dropped.
            preRoll.Enqueue((pcm.ToArray(),start));
            while (preRoll.Count>1 && start-preRoll.Peek().Start>=EncryptedSpool.SampleRate*2L) CryptographicOperations.ZeroMemory(preRoll.Dequeue().Samples);
            // Only a speech frame opens a conversation; silent frames just refill the pre-roll.
            if (!speech) return;
            // The recording starts at the oldest pre-roll frame, clamped to committedEnd. Example:
            // frames starting at 0, 16000 and 40000 leave 16000 as the oldest, because 0 is at
            // least 32000 samples older than the newest frame; with committedEnd 20000 the start
            // becomes 20000.
            var s=Math.Max(committedEnd,preRoll.Peek().Start);
            current=new RecordingInfo(Guid.NewGuid().ToString("N"),shift.Id,sequence++,s,s,shift.StartedAt.AddSeconds(s/(double)EncryptedSpool.SampleRate),shift.StartedAt.AddSeconds(s/(double)EncryptedSpool.SampleRate),"capturing",null,null,null);
            spool.SaveInfo(current); segmentIndex=0; pending.SetLength(0); silence.SetLength(0); audioEnd=s;
            // The offset skips the part of a frame before the start: a frame at 16000 with start
            // 20000 skips 4000 samples, i.e. 8000 bytes, and a frame ending before the start
            // writes nothing.
            foreach (var old in preRoll) { var offset=(int)Math.Max(0,s-old.Start)*2; if (offset<old.Samples.Length) Write(old.Samples.AsSpan(offset)); CryptographicOperations.ZeroMemory(old.Samples); }
            preRoll.Clear();
        }
        else
        {
            if (speech)
            {
                // Silence between two speech frames is written in full, so the stored audio keeps
                // its real timing.
                if (silence.Length>0)
                {
                    var pad = silence.ToArray();
                    Write(pad);
                    CryptographicOperations.ZeroMemory(pad);
                    silence.SetLength(0);
                }
                Write(pcm);
            }
            else silence.Write(pcm);
        }
        // lastSpeech is the end of the latest speech frame.
        if (speech) lastSpeech=sample;
        // The conversation closes after 90 s without speech (1,440,000 samples) or once it is an
        // hour long.
        if (sample-lastSpeech>=EncryptedSpool.SampleRate*90L || sample-current!.StartSample>=EncryptedSpool.SampleRate*3600L) Finish();
    }

    /// <summary>
    /// Every time pending reaches ChunkBytes (2 s of audio), one full chunk becomes the next
    /// segment and the metadata is saved, so a crash leaves metadata that covers only stored
    /// segments.
    /// </summary>
    private void Write(ReadOnlySpan<byte> pcm)
    {
        pending.Write(pcm); audioEnd+=pcm.Length/2;
        while (pending.Length>=EncryptedSpool.ChunkBytes)
        {
            var all=pending.ToArray();
            spool.Append(current!.Id,segmentIndex++,all.AsSpan(0,EncryptedSpool.ChunkBytes));
            pending.SetLength(0); pending.Write(all.AsSpan(EncryptedSpool.ChunkBytes)); CryptographicOperations.ZeroMemory(all);
            // EndSample excludes samples still in pending: with audioEnd 50000 and 2000 bytes left
            // over it becomes 49000.
            current=current! with { EndSample=audioEnd-pending.Length/2,EndedAt=shift.StartedAt.AddSeconds((audioEnd-pending.Length/2)/(double)EncryptedSpool.SampleRate)};
            spool.SaveInfo(current);
        }
    }

    /// <summary>
    /// Closing writes at most one chunk of trailing silence, stores any remainder as a shorter last
    /// segment, and marks the recording "pending"; it does nothing when no conversation is open.
    /// </summary>
    public void Finish()
    {
        if (current==null) return;
        // After 90 s of silence only the first 64,000 bytes (2 s) are kept, and EndSample reflects
        // just that.
        if (silence.Length>0) { var pad=silence.ToArray(); Write(pad.AsSpan(0,Math.Min(pad.Length,EncryptedSpool.ChunkBytes))); CryptographicOperations.ZeroMemory(pad); silence.SetLength(0); }
        if (pending.Length>0) { var all=pending.ToArray(); spool.Append(current.Id,segmentIndex++,all); CryptographicOperations.ZeroMemory(all); pending.SetLength(0); }
        current=current with {State="pending",EndSample=audioEnd,EndedAt=shift.StartedAt.AddSeconds(audioEnd/(double)EncryptedSpool.SampleRate)};
        // Updating committedEnd here keeps the next conversation from starting inside this one.
        spool.SaveInfo(current); committedEnd=audioEnd; current=null; CompletedCount++;
    }
}

/// <summary>
/// Carries the HTTP status with the message to be shown to the user.
/// </summary>
public sealed class DesktopApiException(int status,string message):IOException(message) { public int StatusCode { get; } = status; }

public sealed class DesktopApi : IDisposable
{
    private readonly PrivateStore store;
    private readonly HttpClient client;

    /// <summary>
    /// Saved settings are used only if their base address is https on portal.example at the root
    /// path with no user info; any other address throws instead of falling back.
    /// </summary>
    public DesktopApi(PrivateStore store)
    {
        this.store = store;
        var settings = store.Read<DesktopSettings>("settings") ?? new DesktopSettings("https://portal.example","light",null,false,"stable",null);
        var url = new Uri(settings.BaseUrl);
        if (url.Scheme!="https" || url.Host!="portal.example" || url.AbsolutePath!="/" || url.UserInfo!="") throw new InvalidDataException("Нужен защищённый адрес LANTARIA");
        client=new HttpClient(new Microphone.CurlTransport(null)) { BaseAddress=url, Timeout=TimeSpan.FromSeconds(95) };
    }

    public Account? Account => store.Read<Account>("account");

    /// <summary>
    /// PublicPost sends no token; Get and Post obtain one through Access.
    /// </summary>
    public Task<JsonObject> PublicPost(string path, object value, CancellationToken ct=default) => Request(HttpMethod.Post,path,value,false,ct);
    public Task<JsonObject> Get(string path, CancellationToken ct=default) => Request(HttpMethod.Get,path,null,true,ct);
    public Task<JsonObject> Post(string path, object value, CancellationToken ct=default) => Request(HttpMethod.Post,path,value,true,ct);

    /// <summary>
    /// The lease makes concurrent callers wait, so after one refresh the others find a fresh token
    /// instead of sending the same refresh token again. A token is reused while more than a minute
    /// of validity is left. The refresh goes through PublicPost, which does not call Access, so it
    /// cannot wait on the lease it already holds.
    /// </summary>
    private async Task<string?> Access(CancellationToken ct)
    {
        await using var lease=await ExclusiveFileLease.Acquire(Path.Combine(store.Root,"account.lock"),ct);
        var account=Account ?? throw new InvalidOperationException("Войдите в свою учётную запись");
        if (account.ExpiresAt>DateTimeOffset.UtcNow.AddMinutes(1)) return account.AccessToken;
        var result=await PublicPost("/api/desktop/auth/refresh",new { refreshToken=account.RefreshToken },ct);
        PersistAccount(result); return Account!.AccessToken;
    }

    public async Task SaveAccountAsync(JsonObject result, CancellationToken ct=default)
    {
        await using var lease=await ExclusiveFileLease.Acquire(Path.Combine(store.Root,"account.lock"),ct);
        PersistAccount(result);
    }

    /// <summary>
    /// Local account and bootstrap data are cleared even when revocation fails, but only if the
    /// same user is still stored after the lease is taken.
    /// </summary>
    public async Task SignOutAsync(CancellationToken ct=default)
    {
        var id=Account?.User.Id;
        try { await Post("/api/desktop/auth/revoke",new { },ct); }
        finally
        {
            await using var lease=await ExclusiveFileLease.Acquire(Path.Combine(store.Root,"account.lock"),ct);
            if (Account?.User.Id==id) { store.Write<Account>("account",null); store.Write<JsonObject>("bootstrap",null); }
        }
    }

    private void PersistAccount(JsonObject result)
    {
        var next=result.Deserialize<Account>(DesktopJson.Options) ?? throw new InvalidDataException("Вход не подтверждён");
        if (string.IsNullOrEmpty(next.AccessToken) || string.IsNullOrEmpty(next.RefreshToken) || next.User==null) throw new InvalidDataException("Вход не подтверждён");
        // A login result for a different user is refused while another account is stored.
        var current=Account; if (current!=null && current.User.Id!=next.User.Id) throw new InvalidOperationException("Перед сменой аккаунта завершите смену и отправьте все записи");
        store.Write("account",next);
    }

    private async Task<JsonObject> Request(HttpMethod method, string path, object? value, bool authenticated, CancellationToken ct)
    {
        // At most two attempts; a token is fetched for each, so the second one sees a token saved
        // by another caller in the meantime.
        for (var attempt=0;attempt<2;attempt++)
        {
            using var request=new HttpRequestMessage(method,path);
            if (value!=null) request.Content=JsonContent.Create(value,options:DesktopJson.Options);
            var token=authenticated ? await Access(ct) : null;
            if (token!=null) request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
            using var response=await client.SendAsync(request,ct);
            var text=await response.Content.ReadAsStringAsync(ct);
            // Retries only a first 401 whose stored token no longer matches the one sent; a 401 on
            // an unchanged token falls through and throws with status 401.
            if (response.StatusCode==HttpStatusCode.Unauthorized && authenticated && attempt==0 && Account?.AccessToken!=token) continue;
            if (!response.IsSuccessStatusCode)
            {
                var message="Нет подтверждения сервера. Записи сохранены на компьютере.";
                // A JSON "error" string in the body replaces the default message; a body that
                // fails to parse keeps the default.
                try { message=JsonNode.Parse(text)?["error"]?.GetValue<string>() ?? message; } catch {}
                throw new DesktopApiException((int)response.StatusCode,message);
            }
            // A JSON body that is not an object yields an empty object.
            return JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        }
        throw new DesktopApiException(401,"Войдите снова. Записи сохранены.");
    }

    /// <summary>
    /// Uploads raw bytes with their lowercase hex SHA-256 in a header; unlike Request, a 401 is not
    /// retried.
    /// </summary>
    public async Task PutChunk(string recordingId,int index,byte[] bytes,CancellationToken ct)
    {
        using var request=new HttpRequestMessage(HttpMethod.Put,$"/api/desktop/recordings/{Uri.EscapeDataString(recordingId)}/chunks/{index}");
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",await Access(ct));
        request.Headers.Add("X-Chunk-Sha256",Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
        request.Content=new ByteArrayContent(bytes); request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");
        using var response=await client.SendAsync(request,ct);
        if (!response.IsSuccessStatusCode) throw new DesktopApiException((int)response.StatusCode,"Не удалось передать фрагмент. Он сохранён и будет отправлен повторно.");
    }

    /// <summary>
    /// Returns the raw response body; a failure status throws HttpRequestException from
    /// EnsureSuccessStatusCode.
    /// </summary>
    public async Task<byte[]> Export(string id,string format,CancellationToken ct)
    {
        using var request=new HttpRequestMessage(HttpMethod.Get,"/api/desktop/reports/"+Uri.EscapeDataString(id)+"/export?format="+format);
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",await Access(ct));
        using var response=await client.SendAsync(request,ct); response.EnsureSuccessStatusCode(); return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public void Dispose() => client.Dispose();
}
