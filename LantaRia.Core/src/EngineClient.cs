/*
 * Provides a lock-file helper used by DesktopApi and a client that sends one JSON command per
 * named-pipe connection to the recording service, carrying the store's IPC secret, and reads a
 * single-line reply.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace LantaRia.Desktop;

public static class ExclusiveFileLease
{
    /// <summary>
    /// The lock is the FileStream opened with FileShare.None; a failed open is retried every 50 ms
    /// until cancellation, and disposing the stream releases it while the file itself stays.
    /// </summary>
    public static async Task<FileStream> Acquire(string path,CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
            catch (IOException) { await Task.Delay(50,ct); }
        }
    }
}

public sealed class EngineClient(PrivateStore store)
{
    /// <summary>
    /// Connecting times out after 3 s; a missing reply or one over 1,048,576 characters throws, a
    /// reply that is not Ok throws with the service's error, and a reply without data returns
    /// default.
    /// </summary>
    public async Task<T?> Send<T>(string command,object? args=null,CancellationToken ct=default)
    {
        using var pipe=new NamedPipeClientStream(".",PrivateStore.PipeName,PipeDirection.InOut,PipeOptions.Asynchronous);
        await pipe.ConnectAsync(3000,ct);
        using var writer=new StreamWriter(pipe,new UTF8Encoding(false),-1,true) { AutoFlush=true };
        using var reader=new StreamReader(pipe,Encoding.UTF8,true,-1,true);
        await writer.WriteLineAsync(JsonSerializer.Serialize(new IpcRequest(store.IpcSecret,command,args is null ? null : DesktopJson.Element(args)),DesktopJson.Options));
        var line=await reader.ReadLineAsync(ct);
        if (line is null || line.Length>1_048_576) throw new IOException("Служба записи не ответила");
        var response=JsonSerializer.Deserialize<IpcResponse>(line,DesktopJson.Options) ?? throw new IOException("Ответ службы недоступен");
        if (!response.Ok) throw new InvalidOperationException(response.Error ?? "Не удалось выполнить действие");
        return response.Data is null ? default : JsonSerializer.Deserialize<T>(response.Data.Value,DesktopJson.Options);
    }
}

public static class BuildVersion
{
    /// <summary>
    /// Falls back to "2.0.0" when the entry assembly or its version is unavailable; otherwise it
    /// uses the first three version parts.
    /// </summary>
    public static string Current=> System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "2.0.0";
}
