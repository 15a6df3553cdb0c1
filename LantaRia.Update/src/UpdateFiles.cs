/*
 * Provides filesystem and JSON helpers for installing an update package. Child resolves relative
 * paths and rejects any that leave the root. Extract runs every zip entry through Child while
 * capping the declared unpacked size, and VerifyAsync checks a downloaded package's length and
 * SHA-256 against the manifest.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using LantaRia.Desktop;

namespace LantaRia.Update;

public static class AtomicFiles
{
    /// <summary>
    /// The full path of a '/'-separated relative path, which must stay under root.
    /// </summary>
    public static string Child(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator makes a sibling such as "app2" fail the check against root "app".
        // It also makes the root itself, or ".." segments that escape it, throw.
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : throw new InvalidDataException("Путь выходит за пределы приложения.");
    }

    public static void Write(string path, byte[] bytes) => PrivateStore.Atomic(path, bytes);

    /// <summary>
    /// Refuses a path that is, or lies under, a link or reparse point.
    /// </summary>
    public static void RequireNoLinks(string path)
    {
        // Walks from the path up through each parent to the drive root, skipping parts that don't
        // exist yet.
        for (var current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Путь приложения содержит ссылку.");
    }
}

public static class UpdateJson
{
    public static T Read<T>(byte[] bytes) => JsonSerializer.Deserialize<T>(bytes, DesktopJson.Options) ?? throw new InvalidDataException("Пустой документ обновления.");
    public static byte[] Write<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, DesktopJson.Options);
}

public static class PackageVerifier
{
    public static async Task VerifyAsync(string path, ReleaseManifest manifest, CancellationToken ct = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        // The length is checked first, so a file of the wrong size fails without being hashed. The
        // hex comparison ignores case.
        if (stream.Length != manifest.Bytes || !Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Пакет обновления не прошёл проверку.");
    }

    /// <summary>
    /// Unpacks the package under folder and lists the files it wrote in release-files.json, which
    /// --remove-versions reads.
    /// </summary>
    public static void Extract(string zip, string folder, long unpackedBytes)
    {
        using var archive = ZipFile.OpenRead(zip);
        var written = new List<string>(); long total = 0;
        foreach (var entry in archive.Entries)
        {
            // Every entry, directory or file, goes through Child, so a name like "../x" throws
            // before it is written.
            var target = AtomicFiles.Child(folder, entry.FullName);
            if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(target); continue; }
            // Only file sizes count toward the total. For example, with unpackedBytes 100, entries
            // of 60 and 50 fail on the second, after the first has already been written.
            if ((total += entry.Length) > unpackedBytes) throw new InvalidDataException("Пакет обновления больше заявленного.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Overwrite is off, so an entry whose target already exists throws.
            entry.ExtractToFile(target, false);
            written.Add(entry.FullName);
        }
        AtomicFiles.Write(AtomicFiles.Child(folder, "release-files.json"), UpdateJson.Write(written));
    }
}
