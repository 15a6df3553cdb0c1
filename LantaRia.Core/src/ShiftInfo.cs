/*
 * Declares an immutable record holding identifiers, timestamps and a state string; its last five
 * parameters are optional.
 */
namespace LantaRia.Desktop;

/// <summary>
/// Instances compare by value across all ten properties and can be copied with changes through
/// with-expressions.
/// </summary>
public sealed record ShiftInfo(
    string Id,
    DateTimeOffset StartedAt,
    string State,
    string EmployeeId,
    string OrganizationId,
    string? ServerId = null,
    DateTimeOffset? EndedAt = null,
    DateTimeOffset? OfflineLeaseUntil = null,
    bool ServerFinished = false,
    DateTimeOffset? LastCapturedAt = null
);
