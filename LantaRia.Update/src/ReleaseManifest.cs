using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaRia.Update;

/// <summary>
/// The signed release metadata.
/// </summary>
public sealed record ReleaseManifest(
    int Format,
    string Product,
    string Version,
    long Sequence,
    string Channel,
    string Architecture,
    int MinimumWindowsBuild,
    int MinimumApiVersion,
    int SpoolFormat,
    string PackageUrl,
    long Bytes,
    string Sha256,
    long UnpackedBytes,
    string? ReleaseNotes,
    DateTimeOffset PublishedAt);
