/*
 * Runs a timed acceptance check of one Windows capture endpoint. NativeCapture turns each WASAPI
 * block into mono 16-bit PCM at EncryptedSpool.SampleRate and passes 1024-byte chunks to storePcm,
 * which writes them under one lock to an encrypted raw journal and a conversation segmenter. Run
 * polls once a second for elapsed time, a stop file, Ctrl+C, free disk space and the capture's
 * Active flag, and replaces the capture after a fault or unplug. At the end the journal is read
 * back and must hold exactly the bytes delivered. A JSON report and exit code 0, 1 or 2 give the
 * outcome.
 */
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LantaRia.Desktop;

/// <summary>
/// Physical microphone acceptance mode.  The selected Windows microphone is
/// recorded locally into encrypted storage; no external upload or minute
/// reservation is performed.
/// </summary>
internal static class HardwareSoak
{
    public static async Task<int> Run(string[] args)
    {
        // Returns the value that follows the named flag. A missing flag, or a flag given last,
        // throws ArgumentException; every call sits before the try block, so these errors escape
        // Run uncaught.
        string Option(string name)
        {
            var index = Array.IndexOf(args, name);
            if (index < 0 || index + 1 >= args.Length) throw new ArgumentException($"Не указан параметр {name}");
            return args[index + 1];
        }
        var endpoint = Option("--endpoint");
        var seconds = int.Parse(Option("--seconds"));
        // The accepted range is 10 to 86400 seconds. An int.Parse failure above also escapes
        // before any storage is created.
        if (seconds is < 10 or > 86400) throw new ArgumentException("Длительность проверки: 10 секунд — 24 часа");
        var report = Path.GetFullPath(Option("--report"));
        var stopFile = Path.GetFullPath(Option("--stop-file"));
        // A fresh GUID gives every run its own directory, so earlier runs' files are never mixed
        // in.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LantaRia", "HardwareAcceptance", Guid.NewGuid().ToString("N"));
        var store = new PrivateStore(directory);
        using var spool = new EncryptedSpool(Path.Combine(directory, "dialogs"), store.QueueKey);
        var shift = new ShiftInfo(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, "active", "physical-acceptance", "local-only", null, null, null, false, null);
        var dialogs = new ConversationSegmenter(spool, shift);
        using var raw = new ShiftAudioJournal(Path.Combine(directory, "raw"), store.QueueKey, shift.Id);
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, eventArgs) => { eventArgs.Cancel = true; stop.Cancel(); };
        var clock = Stopwatch.StartNew();
        // The capture worker thread calls storePcm while Run flushes and skips samples, so both go
        // through this lock to keep the journal and the segmenter positions in step.
        var guard = new object();
        NativeCapture? capture = null;
        long frames = 0, bytes = 0, dropped = 0, peakMemory = 0;
        int gaps = 0, reconnects = 0;
        string? failure = null;
        // The journal entry is tagged with the segmenter's sample position read before Feed. The
        // chunk is wiped once both have taken it, so after this returns the buffer holds only
        // zeros.
        void storePcm(byte[] pcm, bool speech, double level)
        {
            lock (guard)
            {
                raw.Append(pcm, dialogs.SamplePosition);
                dialogs.Feed(pcm, speech);
                frames++;
                bytes += pcm.Length;
            }
            CryptographicOperations.ZeroMemory(pcm);
        }
        // While a capture is live, its own count is added to dropped; Run folds that count into
        // dropped only as it nulls the capture, so no block is counted twice. pcmSeconds treats
        // 32000 bytes as one second, e.g. 96000 bytes reports 3.0.
        void writeStatus(string state) => PrivateStore.Atomic(report, JsonSerializer.SerializeToUtf8Bytes(new
        {
            state,
            shiftStartedAt = shift.StartedAt,
            targetSeconds = seconds,
            elapsedSeconds = Math.Round(clock.Elapsed.TotalSeconds, 2),
            nativeCaptureActive = true,
            endpoint = capture?.Name ?? NativeCapture.Devices().FirstOrDefault(d => d.Id == endpoint)?.Name,
            frames,
            pcmBytes = bytes,
            pcmSeconds = bytes / 32000.0,
            droppedBlocks = dropped + (capture?.DroppedBlocks ?? 0),
            deviceGaps = gaps,
            reconnects,
            peakManagedWorkingSetBytes = peakMemory,
            encryptedUtteranceRecords = spool.Records().Count,
            exactAudioReplayExported = false,
            externalUploadAttempted = false,
            reservedMinutes = 0,
            failure,
            buildVersion = BuildVersion.Current
        }, DesktopJson.Options));
        // Starting 30 s in the past makes the first pass, about 1 s in, already meet the 30-second
        // test. A progress line therefore appears at once and then every 30 s.
        var lastStatus = -TimeSpan.FromSeconds(30);
        Console.WriteLine("LANTARIA — аппаратная проверка микрофона");
        Console.WriteLine("Идёт локальная зашифрованная запись. Передачи в интернет и списания минут нет.");
        Console.WriteLine("Для остановки нажмите Ctrl+C или закройте это окно.");
        try
        {
            capture = new NativeCapture(endpoint, storePcm);
            capture.Fault += text => Console.WriteLine(text);
            writeStatus("running");
            // A Ctrl+C during Task.Delay throws into the OperationCanceledException handler. One
            // noticed only by this condition exits normally and still runs the read-back check.
            while (clock.Elapsed.TotalSeconds < seconds && !stop.IsCancellationRequested && !File.Exists(stopFile))
            {
                await Task.Delay(1000, stop.Token);
                using (var self = Process.GetCurrentProcess()) peakMemory = Math.Max(peakMemory, self.WorkingSet64);
                // Below 512 MiB free, the IOException goes to the general handler and the report
                // says "failed".
                if (spool.FreeDiskBytes < 512L * 1024 * 1024)
                    throw new IOException("Недостаточно места. Сохранённые фрагменты остаются на диске.");
                // This also matches a null capture, which stays null when time ran out while the
                // device was missing.
                if (capture is not { Active: true })
                {
                    dropped += capture?.DroppedBlocks ?? 0;
                    if (capture is not null) await capture.DisposeAsync();
                    capture = null;
                    // Realigns the segmenter with wall-clock time. The skip is elapsed seconds
                    // times SampleRate minus samples already counted, clamped at zero. For
                    // example, at 120 s elapsed with 117 s recorded, 3 s of samples are skipped.
                    lock (guard) { raw.Flush(); dialogs.SkipSamples(Math.Max(0, (long)(clock.Elapsed.TotalSeconds * EncryptedSpool.SampleRate) - dialogs.SamplePosition)); }
                    gaps++;
                    // Waits until the endpoint id reappears among active capture devices, matched
                    // case-insensitively, and writes "microphone_missing" every 2 s.
                    while (!NativeCapture.Devices().Any(d => d.Id.Equals(endpoint, StringComparison.OrdinalIgnoreCase))
                           && !stop.IsCancellationRequested && clock.Elapsed.TotalSeconds < seconds)
                    {
                        await Task.Delay(2000, stop.Token);
                        writeStatus("microphone_missing");
                    }
                    if (clock.Elapsed.TotalSeconds < seconds && !stop.IsCancellationRequested)
                    {
                        // A second skip covers the time spent waiting, so the new capture's audio
                        // lands at its wall-clock position.
                        lock (guard) { dialogs.SkipSamples(Math.Max(0, (long)(clock.Elapsed.TotalSeconds * EncryptedSpool.SampleRate) - dialogs.SamplePosition)); }
                        // If opening the device fails here, the exception goes to the general
                        // handler.
                        capture = new NativeCapture(endpoint, storePcm);
                        reconnects++;
                    }
                }
                if (clock.Elapsed - lastStatus >= TimeSpan.FromSeconds(30))
                {
                    lastStatus = clock.Elapsed;
                    writeStatus("running");
                    Console.WriteLine($"Проверка: {clock.Elapsed:hh\\:mm\\:ss}; сохранено {bytes / 32000.0:F1} секунд; разрывов {gaps}.");
                }
            }
            // DisposeAsync awaits the worker, so every queued block has reached storePcm before
            // the flush below.
            if (capture is not null)
            {
                dropped += capture.DroppedBlocks;
                await capture.DisposeAsync();
                capture = null;
            }
            lock (guard) { raw.Flush(); dialogs.Finish(); }
            long verifiedRawPcmBytes = 0;
            // Each item is counted and then wiped, so the decrypted audio read back does not stay
            // in memory.
            foreach (var item in raw.Read())
            {
                verifiedRawPcmBytes += item.Pcm.Length;
                CryptographicOperations.ZeroMemory(item.Pcm);
            }
            if (verifiedRawPcmBytes != bytes)
                throw new InvalidDataException("Не совпало число сохранённых аудиосэмплов");
            // Only a full run with no dropped blocks returns 0. A stop file, Ctrl+C or drops
            // return 2, and a count mismatch goes to the general handler with 1.
            var completed = clock.Elapsed.TotalSeconds >= seconds;
            if (dropped > 0) failure = "Во время проверки обнаружены пропущенные блоки аудио";
            writeStatus(completed && failure is null ? "passed" : "stopped");
            Console.WriteLine(completed && failure is null ? "Проверка завершена. Целостность всей записи подтверждена." : "Проверка остановлена. Все целые сохранённые фрагменты остаются зашифрованными.");
            return completed && failure is null ? 0 : 2;
        }
        catch (OperationCanceledException)
        {
            // A cancelled run skips the read-back check and always reports "stopped".
            if (capture is not null)
            {
                dropped += capture.DroppedBlocks;
                await capture.DisposeAsync();
                capture = null;
            }
            lock (guard) { raw.Flush(); dialogs.Finish(); }
            writeStatus("stopped");
            return 2;
        }
        catch (Exception error)
        {
            failure = error.Message;
            // As on a stop, capture ends and the open conversation is finished, so the fragments
            // saved so far stay on disk as the message says.
            if (capture is not null)
            {
                dropped += capture.DroppedBlocks;
                await capture.DisposeAsync();
                capture = null;
            }
            lock (guard) { raw.Flush(); dialogs.Finish(); }
            writeStatus("failed");
            Console.WriteLine("Ошибка проверки: " + error.Message);
            return 1;
        }
        finally
        {
            // Every path above nulls capture after disposing it, so one is left here only if an
            // earlier DisposeAsync call threw.
            if (capture is not null) await capture.DisposeAsync();
        }
    }
}

internal sealed class NativeCapture : IAsyncDisposable
{
    private readonly WasapiCapture capture;
    /// <summary>
    /// TryWrite never waits, whatever FullMode is set. With 128 blocks queued, OnData's write fails
    /// and the block is counted as dropped.
    /// </summary>
    private readonly Channel<byte[]> channel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(128) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
    private readonly Task worker;
    private bool stopping;
    private long droppedBlocks;
    public string Name { get; }
    public bool Active { get; private set; } = true;
    public long DroppedBlocks => Interlocked.Read(ref droppedBlocks);
    public event Action<string>? Fault;
    public NativeCapture(string endpointId, Action<byte[], bool, double> receive)
    {
        using var enumerator = new MMDeviceEnumerator();
        var device = enumerator.GetDevice(endpointId);
        Name = device.FriendlyName;
        // This opens shared-mode capture with polling rather than event sync and a 100 ms buffer.
        capture = new WasapiCapture(device, false, 100);
        // The single reader drains the channel, converts each block, and emits fixed 1024-byte
        // chunks with a voice-activity verdict.
        worker = Task.Run(async () =>
        {
            using var vad = new VoiceActivity();
            // With ReadFully false, Read returns only what is buffered, so the inner loop ends
            // once the block is consumed.
            var buffered = new BufferedWaveProvider(capture.WaveFormat) { ReadFully = false, BufferDuration = TimeSpan.FromSeconds(5) };
            ISampleProvider samples = buffered.ToSampleProvider();
            if (samples.WaveFormat.Channels != 1) samples = new AverageChannels(samples);
            samples = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(samples, EncryptedSpool.SampleRate);
            var floats = new float[512];
            var accumulated = new MemoryStream();
            try
            {
                await foreach (var block in channel.Reader.ReadAllAsync())
                {
                    buffered.AddSamples(block, 0, block.Length);
                    CryptographicOperations.ZeroMemory(block);
                    int read;
                    while ((read = samples.Read(floats, 0, floats.Length)) > 0)
                    {
                        for (var index = 0; index < read; index++)
                        {
                            // Floats are clamped, scaled and written low byte first. For example,
                            // 0.5 gives 16383, written as 0xFF then 0x3F; 1.5 is clamped and gives
                            // 32767.
                            var sample = (short)(Math.Clamp(floats[index], -1f, 1f) * short.MaxValue);
                            accumulated.WriteByte((byte)(sample & 0xff));
                            accumulated.WriteByte((byte)(sample >> 8 & 0xff));
                        }
                        // 1024 bytes are 512 samples. When the channel completes, bytes left in
                        // accumulated that are short of a full chunk are not delivered.
                        while (accumulated.Length >= 1024)
                        {
                            // Splits off the first chunk and writes the rest back. For example,
                            // 1500 buffered bytes yield a 1024-byte pcm and 476 carried bytes.
                            var all = accumulated.ToArray();
                            var pcm = all[..1024];
                            accumulated.SetLength(0);
                            accumulated.Write(all.AsSpan(1024));
                            var (speech, level) = vad.Detect(pcm);
                            receive(pcm, speech, level);
                            // Only the temporary copy is wiped here; receive wipes pcm.
                            CryptographicOperations.ZeroMemory(all);
                        }
                    }
                }
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Run's poll sees this within about a second and replaces the capture. Until then
                // OnData keeps queuing until the channel fills.
                Active = false;
                // The block that failed is lost; DisposeAsync counts the ones left queued.
                Interlocked.Increment(ref droppedBlocks);
                Fault?.Invoke("Запись приостановлена. Сохранённые разговоры остаются в очереди.");
            }
            finally { accumulated.Dispose(); }
        });
        // Subscribing after the worker task exists ensures queued blocks always have a reader.
        capture.DataAvailable += OnData;
        capture.RecordingStopped += (_, _) =>
        {
            Active = false;
            // A stop caused by DisposeAsync stays silent; any other stop, such as an unplug, is
            // reported.
            if (!stopping) Fault?.Invoke("Микрофон отключён. Ждём его подключения; записанные разговоры сохранены.");
        };
        capture.StartRecording();
    }
    private void OnData(object? sender, WaveInEventArgs e)
    {
        // Copied so the queued block does not depend on the capture's event buffer.
        var copy = e.Buffer.AsSpan(0, e.BytesRecorded).ToArray();
        if (!channel.Writer.TryWrite(copy))
        {
            Interlocked.Increment(ref droppedBlocks);
            Active = false;
            Fault?.Invoke("Не хватает ресурсов для записи. Завершите лишние программы.");
            CryptographicOperations.ZeroMemory(copy);
        }
    }
    public async ValueTask DisposeAsync()
    {
        // Set before StopRecording so the RecordingStopped it raises is not reported as a fault.
        stopping = true;
        capture.DataAvailable -= OnData;
        try { capture.StopRecording(); }
        finally
        {
            capture.Dispose();
            // Completing the writer lets ReadAllAsync finish after the queued blocks. An
            // OutOfMemoryException that escaped the worker's filter is rethrown by the await.
            channel.Writer.TryComplete();
            await worker;
            // Blocks still queued after the worker stopped on an error were never stored.
            while (channel.Reader.TryRead(out var lost)) { Interlocked.Increment(ref droppedBlocks); CryptographicOperations.ZeroMemory(lost); }
            Active = false;
        }
    }
    public static AudioEndpoint[] Devices()
    {
        using var enumerator = new MMDeviceEnumerator();
        string? defaultId = null;
        // With no default capture device the exception is swallowed and no endpoint is marked
        // default.
        try { using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia); defaultId = device.ID; } catch { }
        return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(d => new AudioEndpoint(d.ID, d.FriendlyName, d.ID == defaultId)).ToArray();
    }
    private sealed class AverageChannels(ISampleProvider source) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
        /// <summary>
        /// Reads count frames of interleaved samples and averages each frame. For example, stereo
        /// (0.2, 0.4) becomes 0.3, and 1024 floats read yield 512 outputs.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            var channels = source.WaveFormat.Channels;
            var all = new float[count * channels];
            var read = source.Read(all, 0, all.Length);
            for (var i = 0; i < read / channels; i++)
            {
                float sum = 0;
                for (var c = 0; c < channels; c++) sum += all[i * channels + c];
                buffer[offset + i] = sum / channels;
            }
            // A trailing partial frame is dropped by the integer division.
            return read / channels;
        }
    }
}
