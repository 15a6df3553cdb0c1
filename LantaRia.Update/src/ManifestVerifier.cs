using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace LantaRia.Update;

/// <summary>
/// The envelope as served: the exact manifest bytes and the ECDSA P-256/SHA-256 signature over
/// them.
/// </summary>
public sealed record SignedManifest(byte[] Manifest, byte[] Signature);

public sealed class ManifestVerifier(ECDsa key)
{
    /// <summary>
    /// The public half of the development release key. The maker's key can't be had; the private
    /// half of this one lives only in the update-server stand-in (stubs/updates).
    /// </summary>
    private const string ReleaseKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkqckutgi9arvghw0LnrrvAcd9RUfYR2UiKYDZucoVACZbb8Uw460gERg7iw7mEs4SPgnjLrN3ChZx83P27AOBA==";
    public const string Product = "LANTARIA";
    public static readonly string Architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    public static ManifestVerifier Embedded()
    {
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ReleaseKey), out _);
        return new ManifestVerifier(key);
    }

    /// <summary>
    /// minimumSequence is inclusive; a null channel accepts any channel.
    /// </summary>
    public VerifiedRelease Verify(byte[] envelope, string? channel, long minimumSequence, int windowsBuild)
    {
        var signed = UpdateJson.Read<SignedManifest>(envelope);
        if (signed.Manifest is null || signed.Signature is null || !key.VerifyData(signed.Manifest, signed.Signature, HashAlgorithmName.SHA256))
            throw new CryptographicException("Подпись обновления не подтверждена.");
        var manifest = UpdateJson.Read<ReleaseManifest>(signed.Manifest);
        if (manifest.Format != 1 || manifest.Product != Product || manifest.Architecture != Architecture || manifest.SpoolFormat != 1)
            throw new InvalidDataException("Обновление не предназначено для этой установки.");
        if (channel != null && manifest.Channel != channel)
            throw new InvalidDataException("Обновление относится к другому каналу.");
        if (manifest.Sequence < minimumSequence)
            throw new InvalidDataException("Описание обновления устарело.");
        if (manifest.MinimumWindowsBuild > windowsBuild)
            throw new InvalidDataException("Обновление требует более новой версии Windows.");
        ValidatePackageUri(manifest.PackageUrl);
        return new VerifiedRelease(manifest, envelope);
    }

    /// <summary>
    /// Packages come only over https from updates.example, with no user info.
    /// </summary>
    public static Uri ValidatePackageUri(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host == "updates.example" && uri.UserInfo == ""
            ? uri : throw new InvalidDataException("Недопустимый адрес пакета обновления.");
}
