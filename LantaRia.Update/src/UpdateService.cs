/*
 * Checks a signed release manifest for a channel, downloads and verifies the package it names, and
 * hands installation to a separate launcher process. CheckAsync and DownloadAsync share one
 * semaphore, so a check and a download never run at the same time on one instance. Both pass the
 * manifest through ManifestVerifier with a minimum sequence taken from update-state.json and the
 * installed current.json, so an older manifest cannot be accepted after a newer one. The normal
 * order is CheckAsync, DownloadAsync, PrepareInstall, then StartInstaller, while
 * RunBackgroundAsync repeats the first two steps on a timer.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LantaRia.Update;

public sealed class UpdateService : IDisposable
{
    private readonly HttpClient http;
    private readonly string appRoot;
    private readonly string stateRoot;
    private readonly Version currentVersion;
    private readonly ManifestVerifier verifier;
    /// <summary>
    /// Allows one holder at a time and is taken by both CheckAsync and DownloadAsync, so their
    /// reads and writes of the state file and download folder do not interleave.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1, 1);
    public DateTimeOffset? LastCheckedAt { get; private set; }
    public UpdateService(string currentVersion, string appRoot, string stateRoot,
        ManifestVerifier? verifier = null, HttpMessageHandler? testTransport = null)
    {
        this.currentVersion = Version.Parse(currentVersion);
        this.appRoot = Path.GetFullPath(appRoot);
        this.stateRoot = Path.GetFullPath(stateRoot);
        this.verifier = verifier ?? ManifestVerifier.Embedded();
        // A supplied test handler replaces the real one, and redirects are turned off on the real
        // handler, so every request goes only to the URI that was built or validated here.
        HttpMessageHandler handler = testTransport
            ?? new HttpClientHandler { AllowAutoRedirect = false };
        http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"LantaRia-Windows/{currentVersion}");
    }
    public async Task<VerifiedRelease?> CheckAsync(string channel = "pilot",
        CancellationToken cancellationToken = default)
    {
        // Only these two channel names are accepted; any other value throws before the lock is
        // taken or any request is made.
        if (channel is not ("pilot" or "stable"))
            throw new ArgumentException("Неизвестный канал обновлений.", nameof(channel));
        await operation.WaitAsync(cancellationToken);
        try
        {
            UpdateState previous = ReadState();
            LaunchPointer? installed = ReadInstalledPointer();
            using HttpResponseMessage response = await http.GetAsync(
                $"https://updates.example/downloads/desktop/channels/{channel}.json",
                HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A missing channel file counts as a successful check with no update: the timestamp
            // moves, but update-state.json is not rewritten.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                LastCheckedAt = DateTimeOffset.UtcNow;
                return null;
            }
            _ = response.EnsureSuccessStatusCode();
            // The announced length is only a first check, because it may be absent or wrong; the
            // loop below enforces the same 65536-byte limit on the bytes actually received.
            if (response.Content.Headers.ContentLength > 65536)
                throw new InvalidDataException("Описание обновления слишком большое.");
            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using MemoryStream memory = new();
            byte[] buffer = new byte[8192];
            int count;
            while ((count = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                memory.Write(buffer, 0, count);
                if (memory.Length > 65536)
                    throw new InvalidDataException("Описание обновления слишком большое.");
            }
            // The floor passed to Verify is the larger of the stored highest sequence and the
            // installed sequence, so with state 7 and installed 5 the floor is 7.
            VerifiedRelease release = verifier.Verify(
                memory.ToArray(), channel,
                Math.Max(previous.HighestSequence, installed?.Sequence ?? 0),
                Environment.OSVersion.Version.Build);
            LastCheckedAt = DateTimeOffset.UtcNow;
            // The highest sequence seen is saved even when no update is returned, so a later check
            // will not accept a lower-numbered manifest.
            AtomicFiles.Write(AtomicFiles.Child(stateRoot, "update-state.json"),
                UpdateJson.Write(new UpdateState(
                    Math.Max(previous.HighestSequence, release.Manifest.Sequence),
                    LastCheckedAt.Value, channel)));
            // A release is offered only if its sequence is above the installed one and its version
            // is above the running one; for example, manifest 2.1.0 against current 2.0.5 is
            // returned.
            if (installed is not null && release.Manifest.Sequence <= installed.Sequence)
                return null;
            return Version.Parse(release.Manifest.Version) > currentVersion ? release : null;
        }
        finally { _ = operation.Release(); }
    }
    private UpdateState ReadState()
    {
        string path = AtomicFiles.Child(stateRoot, "update-state.json");
        // With no state file, the defaults act as a first run: sequence floor 0, the earliest
        // timestamp and the pilot channel.
        return File.Exists(path)
            ? UpdateJson.Read<UpdateState>(File.ReadAllBytes(path))
            : new UpdateState(0, DateTimeOffset.MinValue, "pilot");
    }
    private LaunchPointer? ReadInstalledPointer()
    {
        string path = AtomicFiles.Child(appRoot, "current.json");
        if (!File.Exists(path)) return null;
        LaunchPointer pointer = UpdateJson.Read<LaunchPointer>(File.ReadAllBytes(path));
        // A pointer with an unexpected format, a non-positive sequence or an unexpected spool
        // format throws instead of being ignored, so CheckAsync fails rather than comparing
        // against bad data.
        if (pointer.Format != 1 || pointer.Sequence <= 0 || pointer.SpoolFormat != 1)
            throw new InvalidDataException("Некорректное состояние установленной версии.");
        return pointer;
    }
    public async Task<DownloadedRelease> DownloadAsync(
        VerifiedRelease release,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await operation.WaitAsync(cancellationToken);
        try
        {
            // The envelope bytes are verified again instead of trusting the passed object. The
            // floor here is the stored highest sequence, which CheckAsync already raised to the
            // release's own sequence.
            VerifiedRelease verified = verifier.Verify(
                release.EnvelopeBytes, release.Manifest.Channel,
                ReadState().HighestSequence, Environment.OSVersion.Version.Build);
            ReleaseManifest manifest = verified.Manifest;
            string downloads = AtomicFiles.Child(appRoot, "updates/downloads");
            AtomicFiles.RequireNoLinks(downloads);
            _ = Directory.CreateDirectory(downloads);
            // The file is named by the package hash, so a partial file left by one release is
            // never resumed as another.
            string packagePath = AtomicFiles.Child(downloads, $"{manifest.Sha256}.zip");
            string partial = packagePath + ".partial";
            if (!File.Exists(packagePath))
            {
                // A partial file longer than the expected size is thrown away. One exactly equal
                // to it skips the request and goes straight to verification.
                long existing = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                if (existing > manifest.Bytes)
                {
                    File.Delete(partial);
                    existing = 0;
                }
                if (existing < manifest.Bytes)
                {
                    using var request = new HttpRequestMessage(
                        HttpMethod.Get,
                        ManifestVerifier.ValidatePackageUri(manifest.PackageUrl));
                    // For example, with 400 of 1000 bytes on disk, the request asks for bytes from
                    // 400 on and expects a 206 reply starting at 400 with total length 1000.
                    if (existing > 0)
                        request.Headers.Range = new RangeHeaderValue(existing, null);
                    using HttpResponseMessage response = await http.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    _ = response.EnsureSuccessStatusCode();
                    // A 200 reply to a range request means the server sent the whole file, so the
                    // count is reset and the output is opened with Create, which truncates the old
                    // partial data.
                    if (existing > 0 && response.StatusCode == HttpStatusCode.OK)
                        existing = 0;
                    else if (existing > 0
                        && (response.StatusCode != HttpStatusCode.PartialContent
                            || response.Content.Headers.ContentRange?.From != existing
                            || response.Content.Headers.ContentRange.Length != manifest.Bytes))
                    {
                        throw new InvalidDataException(
                            "Сервер не подтвердил продолжение скачивания.");
                    }
                    // For the example above, the body must announce 600 bytes, which is the
                    // expected size minus the bytes already held.
                    if (response.Content.Headers.ContentLength is long announced
                        && announced != manifest.Bytes - existing)
                    {
                        throw new InvalidDataException(
                            "Сервер сообщил неверный размер обновления.");
                    }
                    DriveInfo drive = new(Path.GetPathRoot(downloads)!);
                    // Room is needed for the remaining download, the unpacked size and a further
                    // 100,000,000 bytes of margin.
                    if (drive.AvailableFreeSpace
                        < manifest.Bytes - existing + manifest.UnpackedBytes + 100_000_000)
                        throw new IOException("Недостаточно свободного места для обновления.");
                    await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
                    await using (FileStream output = new(partial,
                        existing > 0 ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.None, 65536, useAsync: true))
                    {
                        byte[] buffer = new byte[65536];
                        int count;
                        while ((count = await input.ReadAsync(buffer, cancellationToken)) > 0)
                        {
                            // The size is checked before each write, so the partial file never
                            // grows past the expected size.
                            if (existing + count > manifest.Bytes)
                                throw new InvalidDataException("Сервер прислал слишком большой пакет.");
                            await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                            existing += count;
                            progress?.Report(new DownloadProgress(existing, manifest.Bytes));
                        }
                        await output.FlushAsync(cancellationToken);
                        // The file is forced to disk before it is verified and renamed, so the
                        // renamed package is not left with data still held in memory.
                        output.Flush(flushToDisk: true);
                    }
                }
                // Only a CryptographicException deletes the partial file. Any other failure keeps
                // it so the next call can resume.
                try { await PackageVerifier.VerifyAsync(partial, manifest, cancellationToken); }
                catch (CryptographicException)
                {
                    File.Delete(partial);
                    throw;
                }
                // Overwrite is off, so if a complete package with this hash appeared in the
                // meantime, the move throws instead of replacing it.
                File.Move(partial, packagePath, overwrite: false);
            }
            // An existing completed package is verified on every call too, since it may have been
            // changed after it was first checked; one that fails is deleted so the next call
            // downloads it again.
            try { await PackageVerifier.VerifyAsync(packagePath, manifest, cancellationToken); }
            catch (CryptographicException)
            {
                File.Delete(packagePath);
                throw;
            }
            string localEnvelope = packagePath + ".manifest.json";
            // The verified envelope is stored beside the package, and the install request points
            // the launcher to this copy.
            AtomicFiles.Write(localEnvelope, verified.EnvelopeBytes);
            return new DownloadedRelease(verified, packagePath, localEnvelope);
        }
        finally { _ = operation.Release(); }
    }
    public string PrepareInstall(DownloadedRelease downloaded,
        IEnumerable<Process>? waitForProcesses = null)
    {
        string requestPath = AtomicFiles.Child(
            AtomicFiles.Child(appRoot, "updates/requests"),
            $"{Guid.NewGuid():N}.json");
        using Process current = Process.GetCurrentProcess();
        // Each process is recorded by id and UTC start ticks, so a later process that reuses the
        // same id is not mistaken for it. The default is the current process only.
        ProcessIdentity[] processes = (waitForProcesses ?? [current])
            .Select(p => new ProcessIdentity(p.Id, p.StartTime.ToUniversalTime().Ticks)).ToArray();
        // The request file gets a random GUID name under updates/requests, and the returned path
        // is the argument StartInstaller expects.
        AtomicFiles.Write(requestPath, UpdateJson.Write(new InstallRequest(
            1, downloaded.PackagePath, downloaded.EnvelopePath, processes,
            RelaunchAfterInstall: true)));
        return requestPath;
    }
    public Process StartInstaller(string requestPath)
    {
        ProcessStartInfo startInfo = new()
        {
            FileName = AtomicFiles.Child(appRoot, "LANTARIA.Launcher.exe"),
            UseShellExecute = false, WorkingDirectory = appRoot
        };
        // ArgumentList passes each argument separately, so a request path that contains spaces
        // reaches the launcher as a single argument.
        startInfo.ArgumentList.Add("--apply");
        startInfo.ArgumentList.Add(requestPath);
        return Process.Start(startInfo)
            ?? throw new IOException("Не удалось запустить установку обновления.");
    }
    public async Task RunBackgroundAsync(Func<bool> isMetered,
        Func<VerifiedRelease, Task> onAvailable, Action<string> onSafeError,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Background checks always use the default pilot channel.
                VerifiedRelease? release = await CheckAsync(cancellationToken: cancellationToken);
                if (release is not null)
                {
                    // On a metered connection the download is skipped, but onAvailable is still
                    // called with the release.
                    if (!isMetered()) await DownloadAsync(release, cancellationToken: cancellationToken);
                    await onAvailable(release);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch { onSafeError("Не удалось проверить обновление. Запись продолжает работать."); }
            // The wait is six hours plus 0 to 299 seconds, because the upper bound of Next is
            // exclusive.
            await Task.Delay(TimeSpan.FromHours(6)
                + TimeSpan.FromSeconds(Random.Shared.Next(0, 300)), cancellationToken);
        }
    }
    public void Dispose()
    {
        // The client was built over the handler, so disposing it also disposes that handler,
        // including a supplied test transport.
        http.Dispose();
        operation.Dispose();
    }
}
