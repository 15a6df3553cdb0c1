// STAND-IN for the WASAPI capture endpoints of NAudio.CoreAudioApi (NAudio.Wasapi), compiled only
// where the build is not on Windows. Each *.wav in the folder named by LANTARIA_WAV_DEVICES is one
// active capture endpoint; capture plays it at real-time pace in buffers of the given length,
// loops at its end, and stops with RecordingStopped when the file is removed, as an unplugged
// microphone does.
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }
public enum Role { Console, Multimedia, Communications }
[Flags] public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

public sealed class MMDevice(string file) : IDisposable
{
    public string ID => Path.GetFileName(file);
    public string FriendlyName => Path.GetFileNameWithoutExtension(file);
    internal string File => file;
    public void Dispose() { }
}

public sealed class MMDeviceEnumerator : IDisposable
{
    private static MMDevice[] Endpoints() => Environment.GetEnvironmentVariable("LANTARIA_WAV_DEVICES") is { } folder && Directory.Exists(folder)
        ? Directory.GetFiles(folder, "*.wav").Order(StringComparer.Ordinal).Select(file => new MMDevice(file)).ToArray() : [];
    public MMDevice GetDevice(string id) => Endpoints().FirstOrDefault(device => device.ID == id) ?? throw new IOException("Микрофон не найден");
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => Endpoints().FirstOrDefault() ?? throw new IOException("Микрофон не найден");
    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState state) => Endpoints();
    public void Dispose() { }
}

#pragma warning disable CS9113 // useEventSync means nothing for a file
public sealed class WasapiCapture(MMDevice device, bool useEventSync, int bufferMilliseconds) : IDisposable
#pragma warning restore CS9113
{
    private readonly CancellationTokenSource stop = new();
    private Task playing = Task.CompletedTask;
    public WaveFormat WaveFormat { get; } = Format(device.File);
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    private static WaveFormat Format(string file) { using var reader = new WaveFileReader(file); return reader.WaveFormat; }

    public void StartRecording() => playing = Task.Run(Play);

    private async Task Play()
    {
        Exception? error = null;
        try
        {
            using var reader = new WaveFileReader(new FileStream(device.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            var buffer = new byte[WaveFormat.AverageBytesPerSecond * bufferMilliseconds / 1000 / WaveFormat.BlockAlign * WaveFormat.BlockAlign];
            var clock = Stopwatch.StartNew(); long sent = 0;
            while (System.IO.File.Exists(device.File))
            {
                var read = reader.Read(buffer, 0, buffer.Length);
                if (read == 0) { reader.Position = 0; continue; }
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, read));
                sent += read;
                var due = TimeSpan.FromSeconds(sent / (double)WaveFormat.AverageBytesPerSecond) - clock.Elapsed;
                if (due > TimeSpan.Zero) await Task.Delay(due, stop.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception failure) { error = failure; }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void StopRecording() { stop.Cancel(); playing.Wait(); }
    public void Dispose() { StopRecording(); stop.Dispose(); }
}
