/*
 * Records for the engine's IPC requests, responses and status snapshots, plus shared JSON options
 * used to serialize them and the values PrivateStore persists.
 */
using System.Text.Json;

namespace LantaRia.Desktop;

public sealed record IpcRequest(string Secret, string Command, JsonElement? Arguments = null);
public sealed record IpcResponse(bool Ok, JsonElement? Data = null, string? Error = null);
public sealed record EngineStatus(
    string State, bool ShiftOpen, string? ShiftId, string MicrophoneName, double Level,
    int QueueLength, long FreeDiskBytes, string Message, int DialogCount,
    IReadOnlyList<AudioEndpoint> Devices, IReadOnlyList<RecordingInfo> Recordings, string Version = "2.0.0");
public static class DesktopJson
{
    /// <summary>
    /// Web defaults write camelCase property names, and case-insensitive matching lets reads accept
    /// other casings too.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    public static JsonElement Element(object value) => JsonSerializer.SerializeToElement(value, Options);
}
