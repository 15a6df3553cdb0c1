/*
 * Resolves its install root, refuses to work through linked paths, and dispatches on the command
 * line to install an update request, remove version folders, verify the installation, or start the
 * current version. Launching reads current.json and runs the pointed-to version with
 * --update-preflight. If that check fails, it falls back to the previous version and rewrites
 * current.json. Installing waits for the listed app processes to exit and takes the install and
 * update mutexes. It then verifies the envelope and package, extracts to a staging folder,
 * preflights it, moves it under versions/ and rewrites current.json. Every failure reaches Main,
 * which warns unless --quiet is given and returns 1.
 */
using System.Diagnostics;
using LantaRia.Update;

namespace LantaRia.Launcher;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The trailing separator is trimmed so that later prefix checks, which append exactly one
        // separator, match; for example "C:\App\" becomes "C:\App".
        var root = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        // --quiet may appear anywhere and is stripped, so the argument-count checks below see only
        // the command itself.
        var quiet = args.Contains("--quiet");
        args = args.Where(arg => arg != "--quiet").ToArray();
        try
        {
            // Checked before any command runs, so no command works through a linked root.
            AtomicFiles.RequireNoLinks(root);
            if (args.Length == 2 && args[0] == "--apply")
                return Install(root, args[1]);
            if (args.Length == 1 && args[0] == "--remove-versions")
                return RemoveVersions(root);
            if (args.Length == 1 && args[0] == "--verify-installation")
                return Launch(root, false);
            // Any other argument shape is rejected instead of falling through to a plain launch.
            if (args.Length != 0) throw new InvalidDataException("Недопустимая команда запуска.");
            return Launch(root);
        }
        catch
        {
            if (!quiet) MessageBox.Show("Не удалось запустить или обновить LANTARIA. Сохранённые записи не удалены. Попробуйте ещё раз или обратитесь в поддержку.", "LANTARIA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }

    /// <summary>
    /// For each version folder, deletes only the files listed in its release-files.json plus the
    /// two manifest files. It then removes subfolders only if they are empty, so unlisted files
    /// survive. Folders with no manifest, or with one over 2,000,000 bytes, are skipped untouched.
    /// </summary>
    private static int RemoveVersions(string root)
    {
        var versions = AtomicFiles.Child(root, "versions");
        if (!Directory.Exists(versions)) return 0;
        foreach (var directory in Directory.EnumerateDirectories(versions))
        {
            var version = Path.GetFileName(directory);
            // Names that are not purely ASCII digits and dots, such as ".staging-" folders, are
            // skipped here rather than rejected.
            if (!Version.TryParse(version, out _) || version.Any(c => !char.IsAsciiDigit(c) && c != '.')) continue;
            AtomicFiles.RequireNoLinks(directory);
            var manifestPath = AtomicFiles.Child(directory, "release-files.json");
            if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 2_000_000) continue;
            var paths = UpdateJson.Read<string[]>(File.ReadAllBytes(manifestPath));
            if (paths.Length > 10_000) throw new InvalidDataException("Неверный перечень файлов.");
            foreach (var relative in paths.Append("release-files.json").Append("installed-manifest.json"))
            {
                // Entries must be forward-slash relative paths with no empty, "." or ".." segment;
                // "a//b" or "../x" aborts the whole removal.
                if (relative.Contains('\\') || relative.Split('/').Any(p =>
                    p is "." or ".." || p.Length == 0)) throw new InvalidDataException("Небезопасный перечень файлов.");
                var file = AtomicFiles.Child(directory, relative); AtomicFiles.RequireNoLinks(file);
                if (File.Exists(file)) File.Delete(file);
            }
            // Sorting by descending path length visits deeper folders before their parents, so a
            // parent emptied by the removal of its children can be deleted in the same pass.
            foreach (var child in Directory.EnumerateDirectories(
                directory, "*", SearchOption.AllDirectories).OrderByDescending(p => p.Length))
            { AtomicFiles.RequireNoLinks(child); if (!Directory.EnumerateFileSystemEntries(child).Any())
                Directory.Delete(child); }
            if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
        }
        if (!Directory.EnumerateFileSystemEntries(versions).Any()) Directory.Delete(versions);
        return 0;
    }

    /// <summary>
    /// Applies the same name rule as RemoveVersions but throws instead of skipping. It also checks
    /// the resolved folder for links. ReadPointer calls it only to validate.
    /// </summary>
    private static string VersionPath(string root, string version)
    {
        if (!Version.TryParse(version, out _) || version.Any(c => !char.IsAsciiDigit(c) && c != '.'))
            throw new InvalidDataException("Некорректная версия приложения.");
        var path = AtomicFiles.Child(root, "versions/" + version); AtomicFiles.RequireNoLinks(path); return path;
    }
    private static LaunchPointer ReadPointer(string root)
    {
        var pointer = UpdateJson.Read<LaunchPointer>(File.ReadAllBytes(AtomicFiles.Child(root, "current.json")));
        // A pointer is accepted only with format 1, spool format 1 and a positive sequence, and
        // both named versions must be dotted-digit folders under versions.
        if (pointer.Format != 1 || pointer.SpoolFormat != 1 || pointer.Sequence <= 0)
            throw new InvalidDataException("Некорректное состояние приложения.");
        VersionPath(root, pointer.Version);
        if (pointer.PreviousVersion != null) VersionPath(root, pointer.PreviousVersion);
        return pointer;
    }

    private static int Launch(string root, bool startApplication = true)
    {
        // Same mutex name as Install's first gate, so a launch cannot read or roll back
        // current.json while an install rewrites it. An abandoned mutex still passes ownership to
        // this thread, so it counts as acquired.
        using var gate = new Mutex(false, @"Local\LantaRia-InstallGate");
        var owned = false;
        try
        {
            try { owned = gate.WaitOne(TimeSpan.FromSeconds(2)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new IOException("Выполняется обновление.");
            var pointer = ReadPointer(root);
            var directory = VersionPath(root, pointer.Version);
            if (!Preflight(root, directory, pointer.SpoolFormat))
            {
                // The previous version is tried only once. The rewritten pointer clears
                // PreviousVersion and keeps Sequence, so a later failure has nothing left to fall
                // back to.
                if (pointer.PreviousVersion == null) throw new IOException("Запуск приложения не прошёл проверку.");
                var previous = VersionPath(root, pointer.PreviousVersion);
                if (!Preflight(root, previous, pointer.SpoolFormat)) throw new IOException("Предыдущая версия несовместима.");
                AtomicFiles.Write(AtomicFiles.Child(root, "current.json"),
                    UpdateJson.Write(pointer with { Version = pointer.PreviousVersion, PreviousVersion = null }));
                directory = previous;
            }
            // --verify-installation runs the same checks and rollback but starts nothing.
            if (startApplication) StartApp(directory);
            return 0;
        }
        finally { if (owned) gate.ReleaseMutex(); }
    }

    private static void StartApp(string directory)
    {
        var info = new ProcessStartInfo(AtomicFiles.Child(directory, "LANTARIA.exe"))
        {
            WorkingDirectory = directory, UseShellExecute = false
        };
        info.ArgumentList.Add("--activate");
        // The handle is disposed at once; the launcher does not wait for the app.
        using var process = Process.Start(info) ?? throw new IOException("Не удалось запустить приложение.");
    }

    private static bool Preflight(string root, string directory, int expectedSpoolFormat)
    {
        // A fresh GUID name keeps concurrent checks from sharing a result file, which is deleted
        // in finally whatever the outcome.
        var result = AtomicFiles.Child(root,
            "updates/health/" + Guid.NewGuid().ToString("N") + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(result)!);
        var info = new ProcessStartInfo(AtomicFiles.Child(
                directory, "LANTARIA.exe"))
        {
            WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true
        };
        info.ArgumentList.Add("--update-preflight");
        info.ArgumentList.Add(result);
        try
        {
            using var process = Process.Start(info);
            if (process == null) return false;
            if (!process.WaitForExit(15_000))
            {
                // After 15 seconds the whole process tree is killed and the check fails.
                process.Kill(true);
                return false;
            }
            // Healthy requires exit code 0, a result file of at most 1024 bytes, the Healthy flag,
            // and a matching spool format. Any exception also counts as unhealthy.
            if (process.ExitCode != 0 || !File.Exists(result) ||
                new FileInfo(result).Length > 1024) return false;
            var health = UpdateJson.Read<PreflightResult>(File.ReadAllBytes(result));
            return health.Healthy && health.SpoolFormat == expectedSpoolFormat;
        }
        catch { return false; }
        finally { if (File.Exists(result)) File.Delete(result); }
    }

    private static int Install(string root, string requestPath)
    {
        var requests = AtomicFiles.Child(root, "updates/requests");
        var request = Path.GetFullPath(requestPath);
        if (!request.StartsWith(requests + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) ||
            Path.GetExtension(request) != ".json" ||
            new FileInfo(request).Length > 8192)
            throw new InvalidDataException("Недопустимый запрос установки.");
        AtomicFiles.RequireNoLinks(request);
        var install = UpdateJson.Read<InstallRequest>(File.ReadAllBytes(request));
        if (install.Format != 1 || install.WaitForProcesses.Length > 3)
            throw new InvalidDataException("Некорректный запрос установки.");
        var downloadRoot = AtomicFiles.Child(root, "updates/downloads") +
            Path.DirectorySeparatorChar;
        // Package and envelope must both resolve inside updates/downloads.
        foreach (var path in new[] { install.PackagePath, install.EnvelopePath })
            if (!Path.GetFullPath(path).StartsWith(downloadRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Пакет находится за пределами приложения.");
        foreach (var expected in install.WaitForProcesses)
        {
            Process? process = null;
            try
            {
                // An ArgumentException here means no process has that pid, so it has already
                // exited and the catch below ignores it.
                process = Process.GetProcessById(expected.Pid);
                if (process.StartTime.ToUniversalTime().Ticks != expected.StartTimeUtcTicks)
                    continue; // Pid reuse only proves process death.
                // A live process with the expected start time must run from inside the root before
                // the installer waits up to 30 seconds for it.
                var path = process.MainModule?.FileName;
                if (path == null || !Path.GetFullPath(path)
                    .StartsWith(root + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Неизвестный процесс приложения.");
                if (!process.WaitForExit(30_000))
                    throw new IOException("Приложение ещё не завершило сохранение записи.");
            }
            catch (ArgumentException) { }
            finally { process?.Dispose(); }
        }
        // The install gate is taken first and the update gate second, and finally releases them in
        // reverse order.
        using var gate = new Mutex(false, @"Local\LantaRia-InstallGate");
        bool gated;
        try { gated = gate.WaitOne(TimeSpan.FromSeconds(2)); }
        catch (AbandonedMutexException) { gated = true; }
        if (!gated) throw new IOException("Другая установка уже выполняется.");
        using var updateGate = new Mutex(false, @"Local\LantaRia-UpdateGate");
        var updateGated = false; string? staging = null;
        try
        {
            try { updateGated = updateGate.WaitOne(TimeSpan.FromSeconds(2)); }
            catch (AbandonedMutexException) { updateGated = true; }
            if (!updateGated) throw new IOException("Сначала завершите смену.");
            var current = ReadPointer(root);
            var verifier = ManifestVerifier.Embedded();
            var envelope = File.ReadAllBytes(install.EnvelopePath);
            // The verifier receives the next expected sequence and the OS build number; when
            // current.json holds sequence 7, it is given 8.
            var release = verifier.Verify(envelope, null, current.Sequence + 1,
                Environment.OSVersion.Version.Build);
            // The release must be strictly newer, and Version compares numerically, so 1.10 is
            // newer than 1.9.
            if (Version.Parse(release.Manifest.Version) <= Version.Parse(current.Version))
                throw new IOException("Версия обновления устарела.");
            PackageVerifier.VerifyAsync(install.PackagePath, release.Manifest).GetAwaiter().GetResult();
            staging = AtomicFiles.Child(root, "versions/.staging-" + Guid.NewGuid().ToString("N"));
            PackageVerifier.Extract(install.PackagePath, staging, release.Manifest.UnpackedBytes);
            // Storing the envelope as installed-manifest.json lets RemoveVersions delete it later
            // along with the listed files.
            AtomicFiles.Write(AtomicFiles.Child(staging, "installed-manifest.json"), envelope);
            // The staged copy is preflighted before it appears under its version name, so Launch
            // never sees an unchecked version.
            if (!Preflight(root, staging, release.Manifest.SpoolFormat))
                throw new IOException("Обновление не прошло проверку запуска.");
            var target = VersionPath(root, release.Manifest.Version);
            if (Directory.Exists(target)) throw new IOException("Версия уже установлена.");
            // Clearing staging stops finally from deleting the folder that now holds the installed
            // version.
            Directory.Move(staging, target); staging = null;
            // The new pointer records the old version as PreviousVersion, which lets Launch roll
            // back to it.
            AtomicFiles.Write(AtomicFiles.Child(root, "current.json"), UpdateJson.Write(new LaunchPointer(
                1, release.Manifest.Version, release.Manifest.Sequence,
                current.Version, release.Manifest.SpoolFormat)));
            // The request is deleted only after the pointer is written, so an earlier failure
            // leaves it available for a retry.
            File.Delete(request);
            try
            {
                if (install.RelaunchAfterInstall)
                    StartApp(target);
            }
            catch
            {
                // If relaunch fails, the pointer goes back to the old version but keeps the new
                // release's sequence, so the next install expects a higher one; the installed
                // folder stays in versions.
                AtomicFiles.Write(AtomicFiles.Child(root, "current.json"),
                    UpdateJson.Write(current with { Sequence = release.Manifest.Sequence }));
                throw;
            }
            return 0;
        }
        finally
        {
            // Runs only when install failed before the move; the folder is checked for links
            // before the recursive delete.
            if (staging != null && Directory.Exists(staging))
            {
                AtomicFiles.RequireNoLinks(staging); Directory.Delete(staging, true); }
            if (updateGated) updateGate.ReleaseMutex();
            if (gated) gate.ReleaseMutex();
        }
    }
}
