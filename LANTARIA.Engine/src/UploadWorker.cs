/*
 * Moves recordings held in the encrypted spool to the desktop API in a background loop. While an
 * account is stored, Run first reports finished shifts through FinishPendingShifts. It then takes
 * each spool record in a retryable state through shift registration, Opus encoding, recording
 * creation, chunked upload and finalize. Progress is written back to the spool once the server
 * confirms it, so a later pass can resume with the saved server id and skip chunks already
 * received. Message holds the latest status text, and audio buffers are zeroed after use.
 */
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using LantaRia.Core;

namespace LantaRia.Desktop;

sealed class UploadWorker(PrivateStore store, EncryptedSpool spool)
{
    /// <summary>
    /// Status text for callers; it is replaced after each record that succeeds or fails.
    /// </summary>
    public string Message { get; private set; } = "Записи сохраняются на компьютере";

    static byte[] Wav(EncryptedSpool spool, string id)
    {
        using var memory = new MemoryStream();
        memory.SetLength(44);
        memory.Position = 44;
        foreach (var chunk in spool.ReadPcm(id))
        {
            memory.Write(chunk);
            CryptographicOperations.ZeroMemory(chunk);
        }
        var dataSize = (int)memory.Length - 44;
        memory.Position = 0;
        using var writer = new BinaryWriter(memory, System.Text.Encoding.ASCII, true);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(dataSize + 36);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(EncryptedSpool.SampleRate);
        writer.Write(32000);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);
        return memory.ToArray();
    }

    public async Task Run(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Without a stored account nothing is sent, so the pass waits 20 seconds; the account
            // is read again after the shift pass.
            if (store.Read<Account>("account") is null) { await Task.Delay(20_000, ct); continue; }
            await FinishPendingShifts(store, ct);
            if (store.Read<Account>("account") is null) { await Task.Delay(20_000, ct); continue; }
            // Records in these states, including earlier failures, are retried on every pass;
            // records in any other state are left alone.
            foreach (var record in spool.Records().Where(x => x.State is "pending" or "uploading" or "waiting_minutes" or "waiting_processing" or "error"))
            {
                byte[]? opus = null;
                var updated = record;
                try
                {
                    var shift = store.Read<ShiftInfo>("shift-" + record.ShiftId);
                    // A record whose shift file is missing is skipped and keeps its state.
                    if (shift is null) continue;
                    using var api = new DesktopApi(store);
                    // When an earlier attempt already saved a server id, the server is asked first
                    // for a conversation; if one exists the record is acknowledged with it and
                    // nothing is sent again.
                    if (record.ServerId is not null)
                    {
                        var existing = await api.Get("/api/desktop/recordings/" + record.ServerId, ct);
                        var id = existing["conversationId"]?.GetValue<string>();
                        if (!string.IsNullOrWhiteSpace(id))
                        { spool.Acknowledge(record with { ConversationId = id }); continue; }
                    }
                    // The shift is posted on every attempt, and the returned id is written to the
                    // shift file when it differs so later finish calls can use it.
                    var created = await api.Post("/api/desktop/shifts", new { clientShiftId = shift.Id, startedAt = shift.StartedAt, employeeId = shift.EmployeeId, deviceName = "upload" }, ct);
                    var serverShift = created["id"]!.GetValue<string>();
                    if (shift.ServerId != serverShift) { shift = shift with { ServerId = serverShift }; store.Write("shift-" + shift.Id, shift); }
                    opus = await OpusEncoder.Encode(spool, record.Id, ct);
                    // totalChunks is a ceiling division by 1 MiB: 2,621,440 bytes gives 3 chunks.
                    // The hash is lowercase hex of the whole Opus file.
                    created = await api.Post("/api/desktop/recordings", new
                    {
                        clientShiftId = serverShift,
                        clientRecordingId = record.Id,
                        sequence = record.Sequence,
                        startSample = record.StartSample,
                        endSample = record.EndSample,
                        sampleRate = EncryptedSpool.SampleRate,
                        startedAt = record.StartedAt,
                        endedAt = record.EndedAt,
                        contentType = "audio/ogg",
                        totalBytes = opus.Length,
                        totalChunks = (opus.Length + 1_048_576 - 1) / 1_048_576,
                        sha256 = Convert.ToHexString(SHA256.HashData(opus)).ToLowerInvariant(),
                    }, ct);
                    var serverId = created["id"]!.GetValue<string>();
                    // The server id is saved with state uploading before any chunk goes out, so an
                    // interrupted upload resumes under the same id.
                    updated = record with { ServerId = serverId, State = "uploading", Error = null };
                    spool.SaveInfo(updated);
                    var progress = await api.Get("/api/desktop/recordings/" + serverId, ct);
                    // Chunks the server lists as received are skipped; a missing list counts as
                    // none.
                    var received = new HashSet<int>(progress["receivedChunks"]?.AsArray().Select(x => x!.GetValue<int>()) ?? []);
                    for (var chunk = 0; chunk * 1_048_576 < opus.Length; chunk++)
                    {
                        if (received.Contains(chunk)) continue;
                        // Each slice is at most 1 MiB: for 2,621,440 bytes, chunks 0 and 1 are
                        // full and chunk 2 holds 524,288 bytes. The copy is zeroed even if the PUT
                        // throws.
                        var bytes = opus.AsSpan(chunk * 1_048_576, Math.Min(1_048_576, opus.Length - chunk * 1_048_576)).ToArray();
                        try { await api.PutChunk(serverId, chunk, bytes, ct); } finally { CryptographicOperations.ZeroMemory(bytes); }
                    }
                    var finalized = await api.Post($"/api/desktop/recordings/{serverId}/finalize", new { }, ct);
                    // A missing status counts as waiting_minutes; any other status without a
                    // conversation id is stored as waiting_processing.
                    var status = finalized["status"]?.GetValue<string>() ?? "waiting_minutes";
                    var conversation = finalized["conversationId"]?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(conversation)) spool.Acknowledge(updated with { ConversationId = conversation });
                    else spool.SaveInfo(updated with { State = status == "waiting_minutes" ? "waiting_minutes" : "waiting_processing", ConversationId = conversation });
                    Message = status == "waiting_minutes" ? "Запись передана. Анализ начнётся после пополнения минут."
                        : conversation is null ? "Запись передана. Продолжим обработку после восстановления сервиса." : "Разговор передан. Отчёт появится после анализа.";
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    // Server-side errors carry their own message, and any other failure gets a
                    // generic retry notice; a server id already saved is kept for the resume.
                    // OutOfMemoryException is not caught.
                    spool.SaveInfo(updated with { State = "error", Error = error is DesktopApiException ? error.Message : "Не удалось отправить запись. Она сохранена; повторим автоматически." });
                    Message = error is DesktopApiException ? error.Message : "Нет связи с сайтом. Записи сохранены на компьютере.";
                }
                finally { if (opus is not null) CryptographicOperations.ZeroMemory(opus); }
            }
            await Task.Delay(20_000, ct);
        }
    }
    /// <summary>
    /// Reports the end time of locally finished shifts to the server.
    /// </summary>
    public static async Task FinishPendingShifts(PrivateStore store, CancellationToken ct)
    {
        foreach (var file in Directory.GetFiles(store.Root, "shift-*.bin"))
        {
            // Failures other than cancellation are swallowed so one bad file does not block the
            // rest; that shift stays unreported and is tried again on the next call.
            try
            {
                var name = Path.GetFileNameWithoutExtension(file);
                var shift = store.Read<ShiftInfo>(name);
                // A shift is sent only if it is finished locally, has a server id and an end time,
                // and is not yet marked; marking it after the post stops it from being sent twice.
                if (shift?.State != "finished" || shift.ServerFinished || shift.ServerId is null || shift.EndedAt is null) continue;
                using var api = new DesktopApi(store);
                await api.Post($"/api/desktop/shifts/{shift.ServerId}/finish", new { endedAt = shift.EndedAt }, ct);
                store.Write(name, shift with { ServerFinished = true });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
        }
    }
}
