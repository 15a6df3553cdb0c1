/*
 * Immutable records for the desktop account, its user, local settings, audio inputs and recorded
 * segments.
 */
namespace LantaRia.Desktop;

/// <summary>Local desktop account. Access and refresh tokens are secrets.</summary>
public sealed record Account(string InstallationId, string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, DesktopUser User);
/// <summary>
/// Optional members have defaults, so callers can supply only the required values.
/// </summary>
public sealed record DesktopUser(string Id, string Name, string Role, string OrganizationId, string? EmployeeId = null, string Theme = "light");
/// <summary>Local desktop preferences.</summary>
public sealed record DesktopSettings(string BaseUrl = "https://portal.example", string Theme = "light", string? EndpointId = null, bool Autorun = false, string Channel = "stable", string? AssignedEmployeeId = null);

/// <summary>
/// IsDefault marks the system's default input.
/// </summary>
public sealed record AudioEndpoint(string Id, string Name, bool IsDefault);

/// <summary>
/// State starts as "pending", and ServerId, ConversationId and Error stay null until assigned.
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
