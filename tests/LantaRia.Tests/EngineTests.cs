/*
 * Runs the built LANTARIA.Engine executable as a child process whose LANTARIA_WAV_DEVICES points
 * at a devices folder holding speech.wav, so that file acts as a microphone whose id is its file
 * name. EngineFolder prepares the folder and starts processes, and Eventually polls until a result
 * is ready. The tests cover the preflight, a hardware soak across a removed device, option errors,
 * the service over EngineClient, and VoiceActivity.
 */
using System.Diagnostics;
using System.Text.Json;
using LantaRia.Desktop;
using NAudio.Wave;

namespace LantaRia.Tests;

/// <summary>Starts LANTARIA.Engine as a process, with the WAV-folder microphones.</summary>
public abstract class EngineFolder : TempFolder
{
    protected readonly string Devices;
    protected EngineFolder()
    {
        Devices = Directory.CreateDirectory(Path.Combine(Folder, "devices")).FullName;
        File.Copy(Data("speech.wav"), Path.Combine(Devices, "speech.wav"));
    }

    protected Process Engine(params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LANTARIA.Engine")) { RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["LANTARIA_WAV_DEVICES"] = Devices;
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    /// <summary>
    /// Polls read every 250 ms until it yields a non-null value that done accepts. Exceptions from
    /// read are swallowed only before the deadline; after it they propagate, and a null or
    /// unfinished value fails with "timed out".
    /// </summary>
    protected static async Task<T> Eventually<T>(Func<Task<T?>> read, Func<T, bool> done, int seconds = 30)
    {
        for (var clock = Stopwatch.StartNew(); ; await Task.Delay(250))
        {
            try { if (await read() is { } value && done(value)) return value; }
            catch (Exception) when (clock.Elapsed.TotalSeconds < seconds) { }
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
        }
    }

}

public class EngineTests : EngineFolder
{
    [Fact]
    public async Task PreflightWritesAHealthyResult()
    {
        // The preflight writes its JSON to the given path and must exit with code 0.
        using var engine = Engine("--update-preflight", Path.Combine(Folder, "health.json"));
        await engine.WaitForExitAsync();
        Assert.Equal(0, engine.ExitCode);
        Assert.Equal("{\"healthy\":true,\"spoolFormat\":1}", File.ReadAllText(Path.Combine(Folder, "health.json")));
    }

    [Fact]
    public async Task HardwareSoakPassesAcrossAnUnpluggedMicrophone()
    {
        var report = Path.Combine(Folder, "soak.json");
        // A ten-second soak on the speech.wav device that reports to soak.json; the stop file is
        // passed but never created.
        using var soak = Engine("--hardware-soak", "--endpoint", "speech.wav", "--seconds", "10", "--report", report, "--stop-file", Path.Combine(Folder, "stop"));
        await Task.Delay(3000);
        // Moving the file away for about three seconds makes the device vanish, and then it is
        // moved back.
        File.Move(Path.Combine(Devices, "speech.wav"), Path.Combine(Folder, "unplugged.wav"));
        await Task.Delay(3000);
        File.Move(Path.Combine(Folder, "unplugged.wav"), Path.Combine(Devices, "speech.wav"));
        await soak.WaitForExitAsync();
        Assert.Equal(0, soak.ExitCode);
        var result = JsonDocument.Parse(File.ReadAllBytes(report)).RootElement;
        Assert.Equal("passed", result.GetProperty("state").GetString());
        // That single removal must count as exactly one gap and one reconnect.
        Assert.Equal((1, 1), (result.GetProperty("deviceGaps").GetInt32(), result.GetProperty("reconnects").GetInt32()));
        Assert.True(result.GetProperty("encryptedUtteranceRecords").GetInt32() > 0);
        // Bounds: at least 4 × 32000 = 128000 bytes, and at most 32000 per elapsed second less
        // two; for 12 elapsed seconds the cap is 320000.
        Assert.InRange(result.GetProperty("pcmBytes").GetInt64(), 4 * 32000, (result.GetProperty("elapsedSeconds").GetDouble() - 2) * 32000);
    }

    [Theory]
    [InlineData("--seconds 12", "Не указан параметр --endpoint")]
    [InlineData("--endpoint speech.wav --seconds ten", "Недопустимая команда запуска.")]
    public async Task HardwareSoakRefusesAWrongOptionWithItsMessage(string options, string message)
    {
        // The options are split on spaces and spliced between the mode flag and the report and
        // stop-file arguments.
        using var soak = Engine(["--hardware-soak", .. options.Split(' '), "--report", Path.Combine(Folder, "r.json"), "--stop-file", Path.Combine(Folder, "s")]);
        // The error is read to its end before the wait for exit, and must match exactly after
        // trimming.
        Assert.Equal(message, (await soak.StandardError.ReadToEndAsync()).Trim());
        await soak.WaitForExitAsync();
        Assert.Equal(1, soak.ExitCode);
    }

    [Fact]
    public async Task ServiceResumesAnOpenShiftAndRefusesAnotherSecretOrCommand()
    {
        var store = new PrivateStore();
        // An active shift is written before the engine starts, and the service must resume it as
        // already open.
        var open = new ShiftInfo(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow.AddMinutes(-1), "active", "emp-1", "org-1");
        store.Write("shift-" + open.Id, open);
        using var engine = Engine();
        try
        {
            var client = new EngineClient(store);
            // Waits until the service reports recording with a non-zero input level.
            var status = await Eventually(() => client.Send<EngineStatus>("status"), value => value.State == "recording" && value.Level > 0);
            Assert.Equal(open.Id, status.ShiftId);
            Assert.Equal(["speech.wav"], status.Devices.Select(device => device.Id));
            await Task.Delay(5000);
            status = (await client.Send<EngineStatus>("finish-shift"))!;
            Assert.False(status.ShiftOpen);
            Assert.Equal("finished", store.Read<ShiftInfo>("shift-" + open.Id)!.State);
            Assert.Contains(status.Recordings, record => record.ShiftId == open.Id && record.EndSample > record.StartSample);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(store.Root, "raw-shifts", open.Id), "*.raw"));
            // An unknown command and a client built on a store in another folder must both be
            // refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.Send<EngineStatus>("erase-everything"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => new EngineClient(new PrivateStore(Path.Combine(Folder, "other"))).Send<EngineStatus>("status"));
        }
        finally { engine.Kill(true); engine.WaitForExit(); }
    }

    [Fact]
    public void VoiceActivityFindsSpeechAndNotQuietNoiseThroughTheModel()
    {
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "models", "silero_vad.onnx")));
        using var reader = new WaveFileReader(Data("speech.wav"));
        var pcm = new byte[reader.Length];
        reader.ReadExactly(pcm);
        using var speech = new VoiceActivity();
        // Uses frames of 1024 bytes, which are 512 16-bit samples, and drops the possibly short
        // last chunk; more than 40 frames must hold speech.
        Assert.True(pcm.Chunk(1024).SkipLast(1).Count(frame => speech.Detect(frame).Detected) > 40);
        // Noise this loud passes the RMS fallback's threshold, so only the model keeps it out.
        var random = new Random(1);
        using var noise = new VoiceActivity();
        // A fixed seed makes the 100 frames of 512 samples within ±1000 repeatable, and none of
        // them may count as speech.
        Assert.DoesNotContain(Enumerable.Range(0, 100).Select(_ => noise.Detect(Enumerable.Range(0, 512).SelectMany(_ => BitConverter.GetBytes((short)random.Next(-1000, 1000))).ToArray())), frame => frame.Detected);
    }
}
