// STAND-IN for updates.example, the release server that can't be had here; UpdateService reaches
// it through its testTransport parameter. It signs channel manifests with the development release
// key, whose private half lives only here (LantaRia.Update embeds the public half), and serves
// packages with Range.
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using LantaRia.Update;

namespace LantaRia.Stubs;

public sealed class UpdateServerStandIn : HttpMessageHandler
{
    private const string DevelopmentKey = """
        -----BEGIN PRIVATE KEY-----
        MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQguKYPtcaNgGi89uLl
        DhqI5kwAwVoCdV+E2xdW5iMGjZShRANCAASSpyS62CL1qu+CHDQueuu8Bx31FR9h
        HZSIpgNm5yhUAJltvxTDjrSARGDuLDuYSzhI+CeMus3cKFnHzc/bsA4E
        -----END PRIVATE KEY-----
        """;
    private readonly Dictionary<string, byte[]> files = new();

    /// <summary>
    /// Publishes a package zip on a channel and returns the signed envelope; the manifest's size,
    /// hash and unpacked size are worked out from the package.
    /// </summary>
    public byte[] Publish(string channel, byte[] package, string version, long sequence)
    {
        long unpacked;
        using (var zip = new ZipArchive(new MemoryStream(package))) unpacked = zip.Entries.Sum(entry => entry.Length);
        var path = $"/downloads/desktop/packages/{version}-{sequence}.zip";
        var manifest = UpdateJson.Write(new ReleaseManifest(1, ManifestVerifier.Product, version, sequence, channel, ManifestVerifier.Architecture,
            0, 1, 1, "https://updates.example" + path, package.Length, Convert.ToHexString(SHA256.HashData(package)), unpacked, null, DateTimeOffset.UtcNow));
        using var key = ECDsa.Create();
        key.ImportFromPem(DevelopmentKey);
        var envelope = UpdateJson.Write(new SignedManifest(manifest, key.SignData(manifest, HashAlgorithmName.SHA256)));
        lock (files) { files[path] = package; files[$"/downloads/desktop/channels/{channel}.json"] = envelope; }
        return envelope;
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        byte[]? body = null;
        lock (files) if (request.RequestUri!.Host == "updates.example" && request.Method == HttpMethod.Get) files.TryGetValue(request.RequestUri.AbsolutePath, out body);
        if (body is null) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });
        var from = request.Headers.Range?.Ranges.FirstOrDefault()?.From ?? 0;
        if (from >= body.Length) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable) { RequestMessage = request });
        var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { RequestMessage = request, Content = new ByteArrayContent(body[(int)from..]) };
        if (from > 0) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, body.Length - 1, body.Length);
        return Task.FromResult(response);
    }
}
