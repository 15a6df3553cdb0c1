/*
 * Tests the core desktop pieces: the encrypted spool, runtime integrity checks, raw journal
 * retention, the legacy queue reader and Opus encoding through the bundled ffmpeg. Each test works
 * under the Folder supplied by its base class.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LantaRia.Desktop;
using LantaRia.Microphone;

namespace LantaRia.Tests;

public class CoreTests : TempFolder
{
    [Fact]
    public void SoftwareChecksPassOnAFreshFolder() => Assert.True(SoftwareChecks.Run(Path.Combine(Folder, "checks")) > 0);

    [Fact]
    public void SpoolReadsARecordingSavedWithAHyphenatedUppercaseId()
    {
        using var spool = new EncryptedSpool(Path.Combine(Folder, "spool"), RandomNumberGenerator.GetBytes(32));
        // The id is an uppercase GUID with hyphens, the form the test name says the spool must
        // still read.
        var id = Guid.NewGuid().ToString().ToUpperInvariant();
        spool.SaveInfo(new RecordingInfo(id, "shift", 0, 0, 50, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, "pending", null, null, null));
        spool.Append(id, 0, new byte[100]);
        var record = spool.Records().Single();
        // 100 PCM bytes at two bytes per sample give 50 samples.
        Assert.Equal(("pending", 50L), (record.State, spool.Samples(record.Id)));
    }

    [Fact]
    public void VerifyRuntimeAcceptsOnlyACompleteUntamperedManifest()
    {
        var manifest = new Dictionary<string, string>();
        foreach (var item in new[] { "tools/ffmpeg.exe", "tools/curl.exe", "tools/curl-ca-bundle.crt", "models/silero_vad.onnx", "LantaRia.Core.dll", "LANTARIA.Engine.dll" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, item))!);
            File.WriteAllText(Path.Combine(Folder, item), item);
            manifest[item] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item)));
        }
        // With no runtime-integrity.json present, the check throws InvalidDataException. Manifest
        // hashes are uppercase hex of each file's UTF-8 text.
        Assert.Throws<InvalidDataException>(() => SoftwareChecks.VerifyRuntime(Folder));
        File.WriteAllText(Path.Combine(Folder, "runtime-integrity.json"), JsonSerializer.Serialize(manifest));
        SoftwareChecks.VerifyRuntime(Folder);
        File.AppendAllText(Path.Combine(Folder, "LantaRia.Core.dll"), "!");
        // Appending one character to a listed file changes its hash, and the check reports that as
        // CryptographicException.
        Assert.Throws<CryptographicException>(() => SoftwareChecks.VerifyRuntime(Folder));
        manifest.Remove("models/silero_vad.onnx");
        File.WriteAllText(Path.Combine(Folder, "runtime-integrity.json"), JsonSerializer.Serialize(manifest));
        // With one required entry removed, the result is InvalidDataException even though a listed
        // file is still altered, so the missing entry is what gets reported.
        Assert.Throws<InvalidDataException>(() => SoftwareChecks.VerifyRuntime(Folder));
    }

    [Fact]
    public void RetentionRemovesOnlyOldFinishedJournals()
    {
        var store = new PrivateStore(Path.Combine(Folder, "store"));
        var now = DateTimeOffset.UtcNow;
        string Journal(string state, int endedDaysAgo)
        {
            var id = Guid.NewGuid().ToString("N");
            // Only finished shifts get an EndedAt, so the active shift stays open however long ago
            // it started.
            store.Write("shift-" + id, new ShiftInfo(id, now.AddDays(-endedDaysAgo - 1), state, "e", "o", EndedAt: state == "finished" ? now.AddDays(-endedDaysAgo) : null));
            using (var journal = new ShiftAudioJournal(Path.Combine(store.Root, "raw-shifts"), store.QueueKey, id)) journal.Append(new byte[100], 0);
            return Path.Combine(store.Root, "raw-shifts", id);
        }
        // Only old may be removed: recent ended one day ago, open is still active and other holds
        // an extra file.
        var old = Journal("finished", 8); var recent = Journal("finished", 1); var open = Journal("active", 8); var other = Journal("finished", 8);
        File.WriteAllText(Path.Combine(other, "notes.txt"), "");
        // The return value counts removed journals, here one.
        Assert.Equal(1, RawJournalRetention.Cleanup(store, now));
        Assert.False(Directory.Exists(old));
        Assert.All(new[] { recent, open, other }, folder => Assert.True(Directory.Exists(folder)));
    }

    [Fact]
    public void LegacyQueueCountsDraftsAndReceiptsAndRefusesForeignRecords()
    {
        WriteLegacyQueue("https://portal.example/", "t", ("queue/a.cus", "a"), ("queue/a.draft", "a"), ("queue/b.draft", "b"), ("queue/c.cus", "other"), ("outside.cus", "outside"));
        // a.draft is not listed beside a.cus, while b.draft, which has no .cus, is listed.
        // outside.cus lies outside the queue folder and is not listed.
        Assert.Equal(["a.cus", "b.draft", "c.cus"], LegacyQueueReader.PendingFiles().Select(Path.GetFileName).Order());
        new PrivateStore().Write("legacy-receipts", new HashSet<string> { "a.cus" });
        // A receipt for a.cus takes it out of the pending count, leaving two of the three files.
        Assert.Equal(2, LegacyQueueReader.PendingCount);
        var queue = Path.Combine(LegacyQueueReader.Root, "queue");
        Assert.Equal("b", LegacyQueueReader.ReadRecording(Path.Combine(queue, "b.draft")).Metadata.GetProperty("recordingId").GetString());
        // c.cus is listed as pending yet still fails to read as a foreign record. A path climbing
        // out of the queue with ".." is refused as well.
        Assert.Throws<InvalidDataException>(() => LegacyQueueReader.ReadRecording(Path.Combine(queue, "c.cus")));
        Assert.Throws<InvalidDataException>(() => LegacyQueueReader.ReadRecording(Path.Combine(queue, "..", "outside.cus")));
    }

    [Fact]
    public async Task EncodeOpusGivesAnOggOpusStream()
    {
        var opus = await AudioCodec.EncodeOpus(File.ReadAllBytes(Data("speech.wav")), CancellationToken.None);
        // OggS opens every Ogg page and OpusHead is the Opus identification header, so together
        // they show the output is Ogg Opus.
        Assert.Equal("OggS", Encoding.ASCII.GetString(opus, 0, 4));
        Assert.Contains("OpusHead", Encoding.ASCII.GetString(opus));
    }
}
