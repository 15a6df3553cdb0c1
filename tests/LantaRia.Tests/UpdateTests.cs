/*
 * Exercises the update path: UpdateService checks for and downloads releases from
 * UpdateServerStandIn, and the launcher from the test build output runs as a separate process over
 * a temporary install root. InstallRoot builds that root with current.json and one versions/<v>
 * folder per version, each holding the Window shell script. The tests then read current.json back
 * through Current to see which version the installer or launcher switched to. Launcher returns the
 * process's exit code and standard error, and Until polls for the marker files that the script
 * writes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using LantaRia.Stubs;
using LantaRia.Update;

namespace LantaRia.Tests;

/// <summary>UpdateService against the update-server stand-in, and the launcher as a process.</summary>
public class UpdateTests : TempFolder
{
    // Stands in for the window in versions/<v>/, which can't run here.
    const string Window = "#!/bin/sh\ncd \"$(dirname \"$0\")\"\ncase \"$1\" in\n--update-preflight) [ -e broken ] && exit 1; printf '{\"healthy\":true,\"spoolFormat\":1}' > \"$2\";;\n--activate) touch activated;;\nesac\n";
    /// <summary>
    /// Every UpdateService in these tests receives this server as its last constructor argument, so
    /// anything published through it is what CheckAsync sees.
    /// </summary>
    readonly UpdateServerStandIn server = new();
    string Root => Path.Combine(Folder, "app");

    /// <summary>An install root: the launcher's real build output, current.json and versions/&lt;v&gt;/.</summary>
    void InstallRoot(long sequence, string version, string? previous, params string[] versions)
    {
        Directory.CreateDirectory(Root);
        // The launcher's assemblies are copied next to it so the executable can start from Root.
        foreach (var file in new[] { "LANTARIA.Launcher.dll", "LANTARIA.Launcher.runtimeconfig.json", "LANTARIA.Launcher.deps.json", "LantaRia.Update.dll", "LantaRia.Core.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Root, file));
        // The apphost from the build output is copied under the name LANTARIA.Launcher.exe, which
        // is the file Launcher starts.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "LANTARIA.Launcher"), Path.Combine(Root, "LANTARIA.Launcher.exe"));
        foreach (var v in versions)
        {
            Directory.CreateDirectory(Path.Combine(Root, "versions", v));
            File.WriteAllText(Path.Combine(Root, "versions", v, "LANTARIA.exe"), Window);
            // Mode 0b111_101_101 is 0755 (rwxr-xr-x), which lets the script run.
            File.SetUnixFileMode(Path.Combine(Root, "versions", v, "LANTARIA.exe"), (UnixFileMode)0b111_101_101);
        }
        // Later assertions compare the sequence and previous version written here. For example,
        // the fallback test starts at sequence 3 with previous 1.0.0 and expects sequence 3 to be
        // kept with previous set to null.
        AtomicFiles.Write(Path.Combine(Root, "current.json"), UpdateJson.Write(new LaunchPointer(1, version, sequence, previous, 1)));
    }

    /// <summary>
    /// Builds a release zip containing the Window script as LANTARIA.exe plus random, uncompressed
    /// payload bytes. Each call therefore gives a different package, and the payload argument sets
    /// its size almost exactly.
    /// </summary>
    static byte[] Package(int payload = 1000)
    {
        using var memory = new MemoryStream();
        // leaveOpen keeps memory usable after the archive is disposed; the archive must be
        // disposed before ToArray so that its central directory gets written.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            var window = zip.CreateEntry("LANTARIA.exe");
            // A zip entry's Unix mode lives in the high 16 bits of its external attributes, so
            // 0755 shifted left by 16 keeps the extracted file executable.
            window.ExternalAttributes = 0b111_101_101 << 16;
            using (var writer = new StreamWriter(window.Open())) writer.Write(Window);
            using var data = zip.CreateEntry("data/payload.bin", CompressionLevel.NoCompression).Open();
            data.Write(RandomNumberGenerator.GetBytes(payload));
        }
        return memory.ToArray();
    }

    (int Code, string Error) Launcher(params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(Root, "LANTARIA.Launcher.exe")) { RedirectStandardError = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Standard error is read to the end before WaitForExit, so a full pipe cannot stall the
        // child process.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error);
    }

    LaunchPointer Current => UpdateJson.Read<LaunchPointer>(File.ReadAllBytes(Path.Combine(Root, "current.json")));

    [Fact]
    public async Task CheckSkipsReleasesNotNewerThanInstalledAndRefusesReplays()
    {
        // The installed state is version 2.0.0 at sequence 5.
        InstallRoot(5, "2.0.0", null, "2.0.0");
        using var service = new UpdateService("2.0.0", Root, Path.Combine(Folder, "state"), null, server);
        Assert.Null(await service.CheckAsync());
        server.Publish("pilot", Package(), "3.0.0", 5);
        // Version 3.0.0 at sequence 5 is not newer than the installed sequence 5, so no release is
        // offered even though the version number is higher.
        Assert.Null(await service.CheckAsync());
        server.Publish("pilot", Package(), "3.0.0", 6);
        Assert.Equal(6, (await service.CheckAsync())!.Manifest.Sequence);
        server.Publish("pilot", Package(), "3.0.0", 5);
        // Publishing sequence 5 after sequence 6 has been seen counts as a replay, and CheckAsync
        // throws instead of returning null.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.CheckAsync());
    }

    [Fact]
    public async Task DownloadResumesAPartialAndDeletesATamperedOne()
    {
        var package = Package(300_000);
        server.Publish("pilot", package, "2.1.0", 2);
        using var service = new UpdateService("2.0.0", Root, Path.Combine(Folder, "state"), null, server);
        var release = (await service.CheckAsync())!;
        // The partial file is named after the manifest's Sha256 under updates/downloads, so the
        // service picks it up on the next DownloadAsync.
        var partial = Path.Combine(Root, "updates", "downloads", release.Manifest.Sha256 + ".zip.partial");
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        File.WriteAllBytes(partial, new byte[package.Length]);
        // A partial of full length but all zeros fails verification with a CryptographicException,
        // and the next assertion shows that the partial is deleted.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => service.DownloadAsync(release));
        Assert.False(File.Exists(partial));
        File.WriteAllBytes(partial, package[..200_000]);
        var progress = new List<long>();
        var downloaded = await service.DownloadAsync(release, new Recorder(progress));
        // With the first 200,000 bytes already present, the first progress report is above
        // 200,000, so the download continued from those bytes.
        Assert.True(progress[0] > 200_000);
        Assert.Equal(package, File.ReadAllBytes(downloaded.PackagePath));
        File.WriteAllBytes(downloaded.PackagePath, new byte[package.Length]);
        // A completed package overwritten with zeros is refused once, and the call after that
        // downloads it again correctly.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => service.DownloadAsync(release));
        Assert.Equal(package, File.ReadAllBytes((await service.DownloadAsync(release)).PackagePath));
    }

    /// <summary>
    /// Records each reported byte count so the resume check can inspect the first report.
    /// </summary>
    sealed class Recorder(List<long> seen) : IProgress<DownloadProgress> { public void Report(DownloadProgress value) => seen.Add(value.Bytes); }

    [Fact]
    public async Task LauncherAppliesAPreparedUpdateAndRemovesOnlyListedFiles()
    {
        InstallRoot(1, "2.0.0", null, "2.0.0");
        server.Publish("pilot", Package(), "2.1.0", 2);
        using var service = new UpdateService("2.0.0", Root, Path.Combine(Folder, "state"), null, server);
        var downloaded = await service.DownloadAsync((await service.CheckAsync())!);
        using (var installer = service.StartInstaller(service.PrepareInstall(downloaded, [])))
        {
            await installer.WaitForExitAsync();
            Assert.Equal(0, installer.ExitCode);
        }
        // The installer rewrites current.json to point at 2.1.0 with sequence 2 and records 2.0.0
        // as the previous version.
        Assert.Equal(new LaunchPointer(1, "2.1.0", 2, "2.0.0", 1), Current);
        // The script writes the activated marker once the launcher has started it, so the test
        // polls for the marker instead of checking once.
        await Until(() => File.Exists(Path.Combine(Root, "versions", "2.1.0", "activated")));
        Assert.Equal((0, ""), Launcher("--remove-versions"));
        // After --remove-versions, the top level of versions/2.1.0 holds only the activated
        // marker, while 2.0.0 keeps its LANTARIA.exe.
        Assert.Equal(["activated"], Directory.GetFiles(Path.Combine(Root, "versions", "2.1.0")).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(Root, "versions", "2.0.0", "LANTARIA.exe")));
    }

    [Fact]
    public async Task LauncherStartsTheCurrentVersionAndFallsBackWhenItFails()
    {
        InstallRoot(3, "2.0.0", "1.0.0", "1.0.0", "2.0.0");
        // --verify-installation exits 0 and does not activate anything.
        Assert.Equal((0, ""), Launcher("--verify-installation"));
        Assert.False(File.Exists(Path.Combine(Root, "versions", "2.0.0", "activated")));
        Assert.Equal((0, ""), Launcher());
        await Until(() => File.Exists(Path.Combine(Root, "versions", "2.0.0", "activated")));
        // The broken file makes preflight exit 1, so the next plain launch falls back to 1.0.0 and
        // rewrites current.json at sequence 3 with no previous version.
        File.WriteAllText(Path.Combine(Root, "versions", "2.0.0", "broken"), "");
        Assert.Equal((0, ""), Launcher());
        await Until(() => File.Exists(Path.Combine(Root, "versions", "1.0.0", "activated")));
        Assert.Equal(new LaunchPointer(1, "1.0.0", 3, null, 1), Current);
        var refused = Launcher("--bogus");
        Assert.Equal(1, refused.Code);
        // "Не удалось запустить или обновить LANTARIA" means "Could not start or update LANTARIA";
        // an unknown argument exits 1 with this text on standard error, and adding --quiet keeps
        // the exit code but leaves standard error empty.
        Assert.Contains("Не удалось запустить или обновить LANTARIA", refused.Error);
        Assert.Equal((1, ""), Launcher("--bogus", "--quiet"));
    }

    static async Task Until(Func<bool> condition)
    {
        // Polls up to 100 times at 100 ms intervals, about ten seconds, then checks once more so
        // that a timeout fails the test.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }
}
