using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaRia.Update;

/// <summary>
/// A manifest after envelope verification, retaining exactly the bytes that
/// authenticated it.
/// </summary>
public sealed record VerifiedRelease(ReleaseManifest Manifest, byte[] EnvelopeBytes);

/// <summary>
/// A verified release together with the local paths of its package and its
/// envelope.
/// </summary>
public sealed record DownloadedRelease(
    VerifiedRelease Release,
    string PackagePath,
    string EnvelopePath);

/// <summary>
/// Bytes transferred so far against the total expected for the download. Both counts are long, so
/// packages beyond the 2 GiB reach of an int are representable. Nothing here keeps Bytes within
/// TotalBytes or TotalBytes above zero.
/// </summary>
public sealed record DownloadProgress(long Bytes, long TotalBytes);

/// <summary>
/// The launcher's instruction for which version to activate.
/// </summary>
public sealed record LaunchPointer(
    int Format,
    string Version,
    long Sequence,
    string? PreviousVersion,
    int SpoolFormat);

/// <summary>
/// PID plus process start time.
/// </summary>
public sealed record ProcessIdentity(int Pid, long StartTimeUtcTicks);

/// <summary>
/// The highest manifest sequence this installation has seen, and when and where it last looked.
/// </summary>
public sealed record UpdateState(long HighestSequence, DateTimeOffset LastCheckedAt, string Channel);

/// <summary>
/// What a version's --update-preflight writes to its result file.
/// </summary>
public sealed record PreflightResult(bool Healthy, int SpoolFormat);

/// <summary>
/// The request UpdateService.PrepareInstall leaves for the launcher's --apply.
/// </summary>
public sealed record InstallRequest(
    int Format,
    string PackagePath,
    string EnvelopePath,
    ProcessIdentity[] WaitForProcesses,
    bool RelaunchAfterInstall);
