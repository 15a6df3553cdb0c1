namespace LantaRia.Desktop;

/// <summary>
/// Equality is by value across Id, Name and IsDefault, so the same device with a changed default
/// flag compares unequal.
/// </summary>
public sealed record AudioEndpoint(string Id, string Name, bool IsDefault);

/// <summary>
/// New segments start in the "pending" state with no server or conversation ids.
/// </summary>
public sealed record RecordingInfo(
    string Id,
    string ShiftId,
    int Sequence,
    long StartSample,
    long EndSample,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    string State = "pending",
    string? ServerId = null,
    string? ConversationId = null,
    string? Error = null
);
