/*
 * Removes per-shift folders under raw-shifts whose encrypted metadata says the shift finished more
 * than seven days before now, and returns how many were removed. Each folder must be GUID-named
 * with matching metadata. SafeTree then walks the whole tree and rejects it if any entry is a
 * reparse point, lies outside raw-shifts, or is a file not ending in .raw or .partial. Only after
 * that does DeleteTree remove it bottom-up.
 */
using System.Text.Json;

namespace LantaRia.Desktop;
public static class RawJournalRetention
{
    public static int Cleanup(PrivateStore store, DateTimeOffset now)
    {
        var root = Path.GetFullPath(store.Root);
        var raw = Path.GetFullPath(Path.Combine(root, "raw-shifts"));
        // A reparse point anywhere from raw-shifts up to the drive root aborts the whole pass with
        // 0.
        if (!Directory.Exists(raw) || HasReparseAncestor(raw)) return 0;
        var removed = 0;
        foreach (var dir in Directory.GetDirectories(raw))
        {
            // A failure on one folder (I/O, access, decryption or bad JSON) skips only that
            // folder. Other exception types still propagate.
            try
            {
                var id = Path.GetFileName(dir);
                // Only 32-hex-digit GUID names (format N) qualify, and their metadata lives in the
                // store root as shift-id.bin.
                if (!Guid.TryParseExact(id, "N", out _)) continue;
                var metaFile = Path.Combine(root, "shift-" + id + ".bin");
                if (!File.Exists(metaFile) || IsReparse(metaFile)) continue;
                var meta = store.Read<ShiftInfo>("shift-" + id);
                // The metadata id must equal the folder name. A shift that ended 8 days ago is
                // deleted; one that ended exactly 7 or 6 days ago is kept, as is one with no
                // EndedAt.
                if (meta?.Id != id || meta.State != "finished" || meta.EndedAt is not { } ended || ended >= now.AddDays(-7)) continue;
                var full = Path.GetFullPath(dir);
                if (!Inside(full, raw) || !SafeTree(full, raw)) continue;
                DeleteTree(full, raw);
                removed++;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or JsonException) { }
        }
        return removed;
    }
    private static bool Inside(string path, string root)
    {
        var p = Path.GetFullPath(path);
        // Appending a separator stops a sibling such as raw-shifts-old from matching raw-shifts.
        // The comparison ignores case.
        return p.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    private static bool IsReparse(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    private static bool HasReparseAncestor(string path)
    {
        for (var dir = new DirectoryInfo(path); dir != null; dir = dir.Parent)
            if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) return true;
        return false;
    }
    private static bool SafeTree(string directory, string root)
    {
        if (!Inside(directory, root) || IsReparse(directory)) return false;
        foreach (var entry in Directory.GetFileSystemEntries(directory))
        {
            if (!Inside(entry, root) || IsReparse(entry)) return false;
            // A nested folder must pass the same checks recursively. A single other file type
            // makes the whole tree ineligible.
            if (Directory.Exists(entry)) { if (!SafeTree(entry, root)) return false; }
            else if (!entry.EndsWith(".raw", StringComparison.OrdinalIgnoreCase) && !entry.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }
    private static void DeleteTree(string directory, string root)
    {
        // Repeats SafeTree's checks while deleting but throws IOException, which Cleanup catches.
        // Entries already deleted stay deleted.
        if (!Inside(directory, root) || IsReparse(directory)) throw new IOException("Небезопасный путь архива");
        foreach (var entry in Directory.GetFileSystemEntries(directory))
        {
            if (!Inside(entry, root) || IsReparse(entry)) throw new IOException("Небезопасный путь архива");
            if (Directory.Exists(entry)) DeleteTree(entry, root); else File.Delete(entry);
        }
        // Non-recursive: the children were removed above, so this throws IOException if anything
        // new appeared in the meantime.
        Directory.Delete(directory, false);
    }
}
