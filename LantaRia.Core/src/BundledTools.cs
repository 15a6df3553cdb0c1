/*
 * Runs the programs shipped in the tools folder as child processes and turns their output into
 * .NET results. BundledTool.Run is the shared core: it feeds optional input to standard input,
 * collects standard output in memory and raises IOException on a nonzero exit. CurlTransport
 * builds a curl command line from an HttpRequestMessage, streams the request body through that
 * core and parses curl's --include output back into an HttpResponseMessage. AudioCodec pipes a WAV
 * through ffmpeg to get Ogg Opus bytes.
 */
using System.Diagnostics;
using System.Net;
using System.Text;

namespace LantaRia.Microphone;

/// <summary>Runs a program from tools/ beside the application and returns what it wrote.</summary>
internal static class BundledTool
{
    public static string Folder => Path.Combine(AppContext.BaseDirectory, "tools");

    public static async Task<byte[]> Run(string file, IEnumerable<string> arguments, Func<Stream, Task>? input, CancellationToken ct)
    {
        var info = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new IOException("Не удалось запустить " + Path.GetFileName(file));
        // Cancelling ends the program, so a timed-out request does not linger in the background.
        using var registration = ct.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
        using var output = new MemoryStream();
        // Standard output and error are drained alongside the input write below, so a program that
        // fills one pipe while input is still being sent does not stall.
        var copy = process.StandardOutput.BaseStream.CopyToAsync(output, ct);
        var error = process.StandardError.ReadToEndAsync(ct);
        // Closing standard input in finally gives the program end of input even when the writer
        // throws. A null input closes it at once.
        try { if (input != null) await input(process.StandardInput.BaseStream); }
        finally { process.StandardInput.Close(); }
        await copy; await process.WaitForExitAsync(ct);
        // The stderr text goes into the inner exception, and the outer message names only the
        // program and its exit code.
        if (process.ExitCode != 0) throw new IOException(Path.GetFileName(file) + " завершился с кодом " + process.ExitCode, new IOException(await error));
        return output.ToArray();
    }
}

/// <summary>
/// Sends each request through tools/curl.exe, trusting only tools/curl-ca-bundle.crt, and returns
/// the status, headers and body that came back. curl's own configuration (.curlrc) applies.
/// </summary>
public sealed class CurlTransport(string? tools = null) : HttpMessageHandler
{
    private readonly string tools = tools ?? BundledTool.Folder;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The empty Expect: header keeps curl from sending Expect: 100-continue. When a body is
        // present, it is sent from standard input through --data-binary @-.
        List<string> arguments = ["--silent", "--show-error", "--include", "--cacert", Path.Combine(tools, "curl-ca-bundle.crt"), "--request", request.Method.Method, "--url", request.RequestUri!.AbsoluteUri, "--header", "Expect:"];
        var headers = request.Content is null ? request.Headers : request.Headers.Concat(request.Content.Headers);
        // Content-Length is left out because curl sets it from the body it reads. A header with
        // several values is joined with ", ".
        foreach (var header in headers.Where(x => x.Key != "Content-Length")) arguments.AddRange(["--header", header.Key + ": " + string.Join(", ", header.Value)]);
        if (request.Content != null) arguments.AddRange(["--data-binary", "@-"]);
        byte[] output;
        // If cancellation caused the failure, the caller gets the cancellation rather than a
        // connection error.
        try { output = await BundledTool.Run(Path.Combine(tools, "curl.exe"), arguments, request.Content is null ? null : stdin => request.Content.CopyToAsync(stdin, ct), ct); }
        catch (IOException error) { ct.ThrowIfCancellationRequested(); throw new HttpRequestException("Нет связи с сайтом LANTARIA", error); }
        // --include puts each header block before the body; informational answers come first.
        for (var position = 0; ;)
        {
            var end = output.AsSpan(position).IndexOf("\r\n\r\n"u8);
            if (end < 0) throw new HttpRequestException("Сайт LANTARIA прислал неполный ответ");
            var lines = Encoding.Latin1.GetString(output, position, end).Split("\r\n");
            position += end + 4;
            var status = int.Parse(lines[0].Split(' ')[1]);
            // For example, output holding a "HTTP/1.1 100 Continue" block, then a "HTTP/1.1 200
            // OK" block and a body, skips the 100 block and returns the 200 with everything after
            // its blank line as content.
            if (status < 200) continue;
            var response = new HttpResponseMessage((HttpStatusCode)status) { RequestMessage = request, Content = new ByteArrayContent(output[position..]) };
            foreach (var line in lines.Skip(1))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var (name, value) = (line[..colon], line[(colon + 1)..].Trim());
                // Headers that the response collection rejects, such as Content-Type, go to the
                // content headers instead. Content-Length is dropped because the byte array
                // content already carries its size.
                if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && !response.Headers.TryAddWithoutValidation(name, value)) response.Content.Headers.TryAddWithoutValidation(name, value);
            }
            return response;
        }
    }
}

public static class AudioCodec
{
    /// <summary>Encodes a WAV as Ogg Opus through tools/ffmpeg.exe.</summary>
    public static async Task<byte[]> EncodeOpus(byte[] wav, CancellationToken ct)
    {
        var opus = await BundledTool.Run(Path.Combine(BundledTool.Folder, "ffmpeg.exe"), ["-hide_banner", "-loglevel", "error", "-f", "wav", "-i", "pipe:0", "-vn", "-c:a", "libopus", "-b:a", "32k", "-f", "ogg", "pipe:1"], stdin => stdin.WriteAsync(wav, ct).AsTask(), ct);
        // An empty ffmpeg output counts as a failed encoding.
        return opus.Length > 0 ? opus : throw new InvalidDataException("Не удалось сжать запись");
    }
}
