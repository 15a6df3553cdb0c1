using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LantaRia.Desktop;

/// <summary>
/// The recording service, one per user: the open shift's capture into the raw journal and the
/// conversation spool, the upload worker, and the IPC server on PrivateStore.PipeName. Requests
/// are served one at a time on the thread that started the service, which also owns the update
/// gate while a shift is open.
/// </summary>
internal sealed class EngineService
{
    private readonly PrivateStore store;
    private readonly EncryptedSpool spool;
    private readonly UploadWorker uploads;
    private readonly object shiftLock = new(), guard = new();
    // The launcher refuses to install while this is held.
    private readonly Mutex updateGate = new(false, @"Local\LantaRia-UpdateGate");
    private ShiftInfo? shift; private ShiftAudioJournal? journal; private ConversationSegmenter? segmenter; private NativeCapture? capture;
    private double level;

    private EngineService(PrivateStore store, EncryptedSpool spool) { this.store = store; this.spool = spool; uploads = new UploadWorker(store, spool); }

    public static int Run()
    {
        using var single = new Mutex(false, @"Local\" + PrivateStore.PipeName);
        try { if (!single.WaitOne(0)) return 0; } catch (AbandonedMutexException) { }
        var store = new PrivateStore();
        RawJournalRetention.Cleanup(store, DateTimeOffset.UtcNow);
        using var spool = new EncryptedSpool(Path.Combine(store.Root, "spool"), store.QueueKey);
        var service = new EngineService(store, spool);
        _ = Task.Run(() => service.uploads.Run(CancellationToken.None));
        // A shift still active in the store was cut off by a restart and goes on.
        foreach (var file in Directory.GetFiles(store.Root, "shift-*.bin"))
            if (service.shift is null && store.Read<ShiftInfo>(Path.GetFileNameWithoutExtension(file)) is { State: "active" } active) service.Open(active);
        using var watch = new Timer(_ => service.Watch(), null, 1000, 1000);
        static NamedPipeServerStream Listen() => new(PrivateStore.PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
        for (var next = Listen(); ;)
        {
            using var pipe = next;
            pipe.WaitForConnection();
            // The next instance listens before this one closes, so a client that connects meanwhile
            // is not dropped with it.
            next = Listen();
            try
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, -1, true);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), -1, true) { AutoFlush = true };
                writer.WriteLine(JsonSerializer.Serialize(service.Handle(reader.ReadLine()), DesktopJson.Options));
            }
            catch (IOException) { }
        }
    }

    private IpcResponse Handle(string? line)
    {
        try
        {
            var request = JsonSerializer.Deserialize<IpcRequest>(line ?? "", DesktopJson.Options);
            if (request?.Secret is null || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(request.Secret), Encoding.UTF8.GetBytes(store.IpcSecret)))
                return new IpcResponse(false, null, "Доступ к службе записи запрещён");
            switch (request.Command)
            {
                case "status": break;
                case "start-shift": Start(); break;
                case "finish-shift": Finish(); break;
                default: return new IpcResponse(false, null, "Неизвестная команда службы записи");
            }
            return new IpcResponse(true, DesktopJson.Element(Status()));
        }
        catch (Exception error) when (error is InvalidOperationException or IOException) { return new IpcResponse(false, null, error.Message); }
        catch (Exception error) when (error is not OutOfMemoryException) { return new IpcResponse(false, null, "Не удалось выполнить действие. Записи сохранены."); }
    }

    private void Start()
    {
        lock (shiftLock)
        {
            if (shift != null) return;
            var user = (store.Read<Account>("account") ?? throw new InvalidOperationException("Войдите в свою учётную запись")).User;
            var next = new ShiftInfo(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, "active", user.EmployeeId ?? user.Id, user.OrganizationId);
            Open(next);
            store.Write("shift-" + next.Id, next);
        }
    }

    private void Open(ShiftInfo next)
    {
        try { if (!updateGate.WaitOne(TimeSpan.FromSeconds(5))) throw new IOException("Выполняется обновление. Повторите через минуту."); }
        catch (AbandonedMutexException) { }
        shift = next;
        segmenter = new ConversationSegmenter(spool, next);
        journal = new ShiftAudioJournal(Path.Combine(store.Root, "raw-shifts"), store.QueueKey, next.Id);
        Connect();
    }

    private string? Endpoint(AudioEndpoint[] devices) =>
        store.Read<DesktopSettings>("settings")?.EndpointId ?? devices.FirstOrDefault(device => device.IsDefault)?.Id;

    /// <summary>
    /// The timeline follows the clock, so time without a microphone is skipped rather than
    /// compressed, as in HardwareSoak.
    /// </summary>
    private void Align() => segmenter!.SkipSamples(Math.Max(0, (long)((DateTimeOffset.UtcNow - shift!.StartedAt).TotalSeconds * EncryptedSpool.SampleRate) - segmenter.SamplePosition));

    private void Connect()
    {
        var devices = NativeCapture.Devices();
        var endpoint = Endpoint(devices);
        if (!devices.Any(device => device.Id.Equals(endpoint, StringComparison.OrdinalIgnoreCase))) return;
        lock (guard) Align();
        capture = new NativeCapture(endpoint!, Receive);
    }

    private void Receive(byte[] pcm, bool speech, double value)
    {
        lock (guard)
        {
            journal!.Append(pcm, segmenter!.SamplePosition);
            segmenter.Feed(pcm, speech);
            level = value;
        }
        CryptographicOperations.ZeroMemory(pcm);
    }

    /// <summary>
    /// Once a second: a microphone that went away is released, the journal flushed and the open
    /// conversation closed; capture resumes when the microphone is back.
    /// </summary>
    private void Watch()
    {
        lock (shiftLock)
        {
            if (shift is null || capture is { Active: true }) return;
            try
            {
                if (capture is not null)
                {
                    capture.DisposeAsync().AsTask().Wait(); capture = null;
                    lock (guard) { journal!.Flush(); Align(); level = 0; }
                }
                Connect();
            }
            catch (Exception error) when (error is not OutOfMemoryException) { capture = null; }
        }
    }

    private void Finish()
    {
        lock (shiftLock)
        {
            if (shift is null) return;
            capture?.DisposeAsync().AsTask().Wait(); capture = null;
            lock (guard) { journal!.Flush(); segmenter!.Finish(); level = 0; }
            journal.Dispose();
            // The upload worker may have stored the shift's server id meanwhile.
            var stored = store.Read<ShiftInfo>("shift-" + shift.Id) ?? shift;
            store.Write("shift-" + shift.Id, stored with { State = "finished", EndedAt = DateTimeOffset.UtcNow });
            shift = null; journal = null; segmenter = null;
            updateGate.ReleaseMutex();
        }
    }

    private EngineStatus Status()
    {
        lock (shiftLock)
        {
            var devices = NativeCapture.Devices();
            var records = spool.Records();
            var state = shift is null ? "idle" : capture is { Active: true } ? "recording" : "microphone_missing";
            var microphone = capture?.Name ?? devices.FirstOrDefault(device => device.Id == Endpoint(devices))?.Name ?? "";
            return new EngineStatus(state, shift != null, shift?.Id, microphone, level, records.Count(record => record.State != "accepted"),
                spool.FreeDiskBytes, uploads.Message, segmenter?.CompletedCount ?? 0, devices, records, BuildVersion.Current);
        }
    }
}
