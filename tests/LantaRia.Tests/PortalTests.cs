/*
 * Runs the desktop client's portal code against a local PortalStandIn server that is reached
 * through curl. Each test checks one behaviour from start to finish: token refresh and sign-out
 * revocation, a recording upload that resumes with one shift finish report, a legacy queue sent
 * only once, and a whole shift run through the engine process. Every DesktopApi, spool and worker
 * that a test builds is given the same PrivateStore, so account and shift records written by one
 * of them are read by the others.
 */
using System.Text;
using LantaRia.Desktop;
using LantaRia.Stubs;

namespace LantaRia.Tests;

/// <summary>DesktopApi, UploadWorker, LegacyTransfer and the service against the portal stand-in, through curl.</summary>
public class PortalTests : EngineFolder, IAsyncLifetime
{
    PortalStandIn portal = null!;
    PrivateStore store = null!;

    public async Task InitializeAsync()
    {
        // CURL_HOME points at the same folder that is passed to PortalStandIn.Start, so curl takes
        // its configuration from this test's folder; DisposeAsync clears it so it does not carry
        // over to later tests.
        Environment.SetEnvironmentVariable("CURL_HOME", Path.Combine(Folder, "curl"));
        portal = await PortalStandIn.Start(Path.Combine(AppContext.BaseDirectory, "tools", "curl-ca-bundle.crt"), Path.Combine(Folder, "curl"));
        store = new PrivateStore();
    }

    public async Task DisposeAsync()
    {
        await portal.DisposeAsync();
        Environment.SetEnvironmentVariable("CURL_HOME", null);
    }

    /// <summary>Signs in as the window does.</summary>
    async Task<DesktopApi> SignIn(string email = "anna@org.example")
    {
        var api = new DesktopApi(store);
        // installationId comes from the shared store, so every sign-in within a test sends the
        // same value.
        await api.SaveAccountAsync(await api.PublicPost("/api/desktop/auth/login", new { email, password = "пароль", installationId = store.InstallationId }));
        return api;
    }

    [Fact]
    public async Task ExpiredTokenRefreshesOnceAndSignOutRevokes()
    {
        using var api = await SignIn();
        var first = api.Account!;
        // An account whose ExpiresAt is one minute in the past makes the next authenticated Post
        // refresh first, and the assertion after it shows the refresh token was replaced.
        store.Write("account", first with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) });
        await api.Post("/api/desktop/shifts", new { clientShiftId = "s1", startedAt = DateTimeOffset.UtcNow, employeeId = first.User.EmployeeId, deviceName = "test" });
        Assert.NotEqual(first.RefreshToken, api.Account!.RefreshToken);
        // The refresh token that was used is now refused with 401, so each refresh token works
        // once.
        Assert.Equal(401, (await Assert.ThrowsAsync<DesktopApiException>(() => api.PublicPost("/api/desktop/auth/refresh", new { refreshToken = first.RefreshToken }))).StatusCode);
        // While this account is still saved in the store, signing in as a different user on the
        // same store throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await SignIn("boris@org.example"));
        var signedIn = api.Account!;
        await api.SignOutAsync();
        Assert.Null(api.Account);
        // The signed-out account is written back to the store and the portal still answers 401, so
        // sign-out revoked the tokens on the server, not only in the store.
        store.Write("account", signedIn);
        Assert.Equal(401, (await Assert.ThrowsAsync<DesktopApiException>(() => api.Get("/api/desktop/recordings/none"))).StatusCode);
    }

    [Fact]
    public async Task CutOffUploadResumesWithTheSameOpusAndShiftIsReportedOnce()
    {
        using var api = await SignIn();
        var shift = new ShiftInfo(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow.AddHours(-1), "active", "emp", "org");
        store.Write("shift-" + shift.Id, shift);
        using var spool = new EncryptedSpool(Path.Combine(store.Root, "spool"), store.QueueKey);
        var segmenter = new ConversationSegmenter(spool, shift, 0);
        // A fixed seed makes the noise, and therefore the Opus size, the same on every run.
        var random = new Random(2);
        // Six minutes of noise make more than 1 MiB of Opus, so the upload takes two chunks.
        for (var second = 0; second < 360; second++) segmenter.Feed(Enumerable.Range(0, 16000).SelectMany(_ => BitConverter.GetBytes((short)random.Next(-16000, 16000))).ToArray(), true);
        // After Finish the spool must hold exactly one record, because every later step calls
        // Records().Single().
        segmenter.Finish();
        var worker = new UploadWorker(store, spool);
        using (var failing = new CancellationTokenSource())
        {
            // The portal fails the first chunk without storing it; the record keeps its server id.
            Action<int> fail = index => { portal.Recordings.Values.Single().Chunks.Remove(index); throw new IOException(); };
            portal.ChunkStored += fail;
            var run = worker.Run(failing.Token);
            // The token is cancelled only after the record reaches state error, so the failure has
            // been recorded before the worker stops.
            var failed = await Eventually(() => Task.FromResult<RecordingInfo?>(spool.Records().Single()), record => record.State == "error");
            portal.ChunkStored -= fail;
            failing.Cancel();
            // Run ends only through cancellation, so awaiting it after Cancel has to throw.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
            Assert.NotNull(failed.ServerId);
        }
        using (var cut = new CancellationTokenSource())
        {
            // Cancelling from inside ChunkStored stops the worker just after a chunk is stored,
            // which leaves the upload half done.
            Action<int> cutOff = _ => cut.Cancel();
            portal.ChunkStored += cutOff;
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => worker.Run(cut.Token));
            portal.ChunkStored -= cutOff;
        }
        // The encoded Opus is larger than 1,048,576 bytes, so a single stored chunk means the
        // upload is still incomplete.
        Assert.True(spool.ReadEncoded(spool.Records().Single().Id)!.Length > 1_048_576);
        Assert.Single(portal.Recordings.Values.Single().Chunks);
        using (var pass = new CancellationTokenSource())
        {
            // This third run uses the same worker, so it has to continue the same server
            // recording; the ConversationId it records must match the portal's.
            var run = worker.Run(pass.Token);
            var accepted = await Eventually(() => Task.FromResult<RecordingInfo?>(spool.Records().Single()), record => record.State == "accepted");
            pass.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
            Assert.Equal(portal.Recordings.Values.Single().ConversationId, accepted.ConversationId);
        }
        store.Write("shift-" + shift.Id, store.Read<ShiftInfo>("shift-" + shift.Id)! with { State = "finished", EndedAt = DateTimeOffset.UtcNow });
        // FinishPendingShifts is called twice, and the portal still counts one Finishes for the
        // shift.
        await UploadWorker.FinishPendingShifts(store, default);
        await UploadWorker.FinishPendingShifts(store, default);
        Assert.Equal(1, portal.Shifts.Values.Single().Finishes);
    }

    [Fact]
    public async Task LegacyQueueIsSentOnceAndAnotherAddressIsRefused()
    {
        portal.LegacyTokens.Add("legacy-token");
        WriteLegacyQueue("https://portal.example/", "legacy-token", ("queue/r1.cus", "r1"), ("queue/r2.draft", "r2"));
        Assert.Equal(2, await LegacyTransfer.Send(store, default));
        // A second Send returns 0 and the portal still holds two uploads, so entries already sent
        // are not sent again.
        Assert.Equal(0, await LegacyTransfer.Send(store, default));
        Assert.Equal(2, portal.LegacyUploads.Count);
        // The same token with a different portal address makes Send throw, and the entry stays
        // counted in PendingCount.
        WriteLegacyQueue("https://portal.example.net/", "legacy-token", ("queue/r3.cus", "r3"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => LegacyTransfer.Send(store, default));
        Assert.Equal(1, LegacyQueueReader.PendingCount);
    }

    [Fact]
    public async Task ServiceUploadsAFinishedShiftAndItsReportExports()
    {
        using var api = await SignIn();
        using var engine = Engine();
        // Kill(true) ends the engine together with its child processes, and the finally block runs
        // even when an assertion fails, so the engine does not outlive the test.
        try
        {
            var client = new EngineClient(store);
            // The first status request is repeated until it gets an answer, because the engine
            // process may not be listening yet.
            await Eventually(() => client.Send<EngineStatus>("status"), _ => true);
            var shiftId = (await client.Send<EngineStatus>("start-shift"))!.ShiftId!;
            await Task.Delay(6000);
            await client.Send<EngineStatus>("finish-shift");
            // This wait has a wider limit of 90; the test needs both an empty queue and the
            // shift's ServerFinished flag.
            var status = await Eventually(() => client.Send<EngineStatus>("status"), value => value.QueueLength == 0 && store.Read<ShiftInfo>("shift-" + shiftId)!.ServerFinished, 90);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(store.Root, "raw-shifts", shiftId), "*.raw"));
            var conversation = status.Recordings.Single(record => record.ShiftId == shiftId).ConversationId!;
            // "Отчёт по разговору" means "Report on conversation"; the text export has to contain
            // it followed by the conversation id.
            Assert.Contains("Отчёт по разговору " + conversation, Encoding.UTF8.GetString(await api.Export(conversation, "txt", default)));
        }
        finally { engine.Kill(true); engine.WaitForExit(); }
    }
}
