// STAND-IN for https://portal.example/, the organisation's portal, which can't be had here: a small
// HTTPS server on loopback, in memory, with only the endpoints LANTARIA calls. At start it makes a
// CA and a certificate for portal.example, puts the CA into the given curl CA bundle and points
// curl at itself through CURL_HOME/.curlrc, so the program's code reaches it unchanged. Sign-in is
// a plain stand-in: any e-mail address with a non-empty password.
//   dotnet run --project stubs/portal -- --ca-bundle <output>/tools/curl-ca-bundle.crt --curl-home <folder> [--port N] [--legacy-token T]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace LantaRia.Stubs;

public sealed class PortalStandIn : IAsyncDisposable
{
    public sealed record User(string Id, string Name, string OrganizationId, string EmployeeId);
    public sealed class Shift { public required string Id, ClientShiftId, EmployeeId; public required User Owner; public DateTimeOffset? EndedAt; public int Finishes; }
    public sealed class Recording { public required string Id, ClientRecordingId; public required Shift Shift; public required JsonElement Declared; public readonly SortedDictionary<int, byte[]> Chunks = new(); public string? ConversationId; }

    private const int ChunkBytes = 1_048_576;
    private readonly WebApplication app;
    private readonly object gate = new();
    private readonly Dictionary<string, (User User, DateTimeOffset Expires, string Refresh)> access = new();
    private readonly Dictionary<string, (User User, string Installation)> refresh = new();
    public readonly Dictionary<string, Shift> Shifts = new();
    public readonly Dictionary<string, Recording> Recordings = new();
    public readonly HashSet<string> LegacyTokens = new();
    public readonly Dictionary<string, byte[]> LegacyUploads = new();
    /// <summary>Raised when a chunk is stored, before it is answered; a test cuts an upload off here.</summary>
    public event Action<int>? ChunkStored;
    public int Port { get; private set; }

    public static async Task Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var curlHome = Path.GetFullPath(Option("--curl-home") ?? ".");
        await using var portal = await Start(Option("--ca-bundle") ?? throw new ArgumentException("--ca-bundle <file> is required"), curlHome, int.Parse(Option("--port") ?? "0"));
        if (Option("--legacy-token") is { } token) portal.LegacyTokens.Add(token);
        Console.WriteLine($"portal.example stand-in on https://127.0.0.1:{portal.Port}; run LANTARIA with CURL_HOME={curlHome}");
        await portal.app.WaitForShutdownAsync();
    }

    public static async Task<PortalStandIn> Start(string caBundle, string curlHome, int port = 0)
    {
        var portal = new PortalStandIn(Certificate(caBundle), port);
        await portal.app.StartAsync();
        portal.Port = new Uri(portal.app.Urls.First()).Port;
        Directory.CreateDirectory(curlHome);
        File.WriteAllText(Path.Combine(curlHome, ".curlrc"), $"connect-to = portal.example:443:127.0.0.1:{portal.Port}\n");
        return portal;
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();

    private static X509Certificate2 Certificate(string caBundle)
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=LANTARIA portal stand-in CA", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(30));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=portal.example", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("portal.example");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var leaf = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(8));
        // This CA replaces the one an earlier start added; the bundle's other CAs stay.
        const string marker = "# LANTARIA portal stand-in CA\n";
        var bundle = File.Exists(caBundle) ? File.ReadAllText(caBundle) : "";
        if (bundle.IndexOf(marker, StringComparison.Ordinal) is var cut and >= 0) bundle = bundle[..cut];
        File.WriteAllText(caBundle, bundle + marker + ca.ExportCertificatePem() + "\n");
        using var withKey = leaf.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }

    private static IResult Error(int status, string text) => Results.Json(new { error = text }, statusCode: status);
    private static string Text(JsonElement body, string name) => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private IResult Issue(User user, string installationId)
    {
        var (accessToken, refreshToken, expiresAt) = (Token(), Token(), DateTimeOffset.UtcNow.AddHours(1));
        lock (gate) { access[accessToken] = (user, expiresAt, refreshToken); refresh[refreshToken] = (user, installationId); }
        return Results.Json(new { installationId, accessToken, refreshToken, expiresAt, user = new { id = user.Id, name = user.Name, role = "employee", organizationId = user.OrganizationId, employeeId = user.EmployeeId, theme = "light" } });
    }

    /// <summary>Runs handle for the caller of a valid access token, under the portal's lock.</summary>
    private IResult Authorized(HttpContext http, Func<User, string, IResult> handle)
    {
        var header = http.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
        lock (gate)
            return access.TryGetValue(token, out var found) && found.Expires > DateTimeOffset.UtcNow ? handle(found.User, token) : Error(401, "Войдите снова. Записи сохранены.");
    }

    private Recording? Find(User user, string id) => Recordings.TryGetValue(id, out var found) && found.Shift.Owner.OrganizationId == user.OrganizationId ? found : null;

    private PortalStandIn(X509Certificate2 certificate, int port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        app = builder.Build();

        app.MapPost("/api/desktop/auth/login", (JsonElement body) =>
        {
            var email = Text(body, "email").Trim().ToLowerInvariant();
            var at = email.IndexOf('@');
            if (at <= 0 || Text(body, "password").Length == 0) return Error(401, "Неверный адрес или пароль");
            var hash = Sha256(Encoding.UTF8.GetBytes(email))[..12];
            return Issue(new User("u-" + hash, email[..at], "org-" + email[(at + 1)..], "emp-" + hash), Text(body, "installationId"));
        });
        app.MapPost("/api/desktop/auth/refresh", (JsonElement body) =>
        {
            lock (gate) return refresh.Remove(Text(body, "refreshToken"), out var found) ? Issue(found.User, found.Installation) : Error(401, "Войдите снова. Записи сохранены.");
        });
        app.MapPost("/api/desktop/auth/revoke", (HttpContext http) => Authorized(http, (_, token) =>
        {
            refresh.Remove(access[token].Refresh); access.Remove(token);
            return Results.Json(new { revoked = true });
        }));

        app.MapPost("/api/desktop/shifts", (HttpContext http, JsonElement body) => Authorized(http, (user, _) =>
        {
            var clientShiftId = Text(body, "clientShiftId");
            if (clientShiftId.Length == 0) return Error(400, "Не указана смена");
            var shift = Shifts.Values.FirstOrDefault(s => s.Owner.OrganizationId == user.OrganizationId && s.ClientShiftId == clientShiftId);
            if (shift is null) Shifts[(shift = new Shift { Id = Token(), ClientShiftId = clientShiftId, EmployeeId = Text(body, "employeeId"), Owner = user }).Id] = shift;
            return Results.Json(new { id = shift.Id });
        }));
        app.MapPost("/api/desktop/shifts/{id}/finish", (HttpContext http, string id, JsonElement body) => Authorized(http, (user, _) =>
        {
            if (!Shifts.TryGetValue(id, out var shift) || shift.Owner.OrganizationId != user.OrganizationId) return Error(404, "Смена не найдена");
            shift.EndedAt = body.GetProperty("endedAt").GetDateTimeOffset(); shift.Finishes++;
            return Results.Json(new { id, finished = true });
        }));

        app.MapPost("/api/desktop/recordings", (HttpContext http, JsonElement body) => Authorized(http, (user, _) =>
        {
            // The desktop names the shift by the id this portal gave it.
            var shiftId = Text(body, "clientShiftId");
            var shift = Shifts.Values.FirstOrDefault(s => s.Owner.OrganizationId == user.OrganizationId && (s.Id == shiftId || s.ClientShiftId == shiftId));
            if (shift is null) return Error(404, "Смена не найдена");
            var total = body.GetProperty("totalBytes").GetInt64();
            if (total <= 0 || body.GetProperty("totalChunks").GetInt64() != (total + ChunkBytes - 1) / ChunkBytes || Text(body, "sha256").Length != 64)
                return Error(400, "Неверное описание записи");
            // The same client recording gets the same id, and keeps what it first declared.
            var clientRecordingId = Text(body, "clientRecordingId");
            var recording = Recordings.Values.FirstOrDefault(r => r.Shift.Owner.OrganizationId == user.OrganizationId && r.ClientRecordingId == clientRecordingId);
            if (recording is null) Recordings[(recording = new Recording { Id = Token(), ClientRecordingId = clientRecordingId, Shift = shift, Declared = body.Clone() }).Id] = recording;
            return Results.Json(new { id = recording.Id });
        }));
        app.MapGet("/api/desktop/recordings/{id}", (HttpContext http, string id) => Authorized(http, (user, _) =>
            Find(user, id) is { } recording
                ? Results.Json(new { id, receivedChunks = recording.Chunks.Keys.ToArray(), conversationId = recording.ConversationId, status = recording.ConversationId is null ? "uploading" : "accepted" })
                : Error(404, "Запись не найдена")));
        app.MapPut("/api/desktop/recordings/{id}/chunks/{index:int}", async (HttpContext http, string id, int index) =>
        {
            using var memory = new MemoryStream();
            await http.Request.Body.CopyToAsync(memory);
            var bytes = memory.ToArray();
            return Authorized(http, (user, _) =>
            {
                if (Find(user, id) is not { } recording) return Error(404, "Запись не найдена");
                if (index < 0 || index >= recording.Declared.GetProperty("totalChunks").GetInt32()) return Error(400, "Неверный номер фрагмента");
                if (Sha256(bytes) != http.Request.Headers["X-Chunk-Sha256"].ToString()) return Error(400, "Фрагмент повреждён при передаче");
                recording.Chunks[index] = bytes;
                ChunkStored?.Invoke(index);
                return Results.Json(new { id, index });
            });
        });
        app.MapPost("/api/desktop/recordings/{id}/finalize", (HttpContext http, string id) => Authorized(http, (user, _) =>
        {
            if (Find(user, id) is not { } recording) return Error(404, "Запись не найдена");
            if (recording.ConversationId is null)
            {
                if (recording.Chunks.Count != recording.Declared.GetProperty("totalChunks").GetInt32()) return Error(409, "Получены не все фрагменты записи");
                var audio = recording.Chunks.Values.SelectMany(chunk => chunk).ToArray();
                if (audio.Length != recording.Declared.GetProperty("totalBytes").GetInt64() || Sha256(audio) != Text(recording.Declared, "sha256"))
                    return Error(422, "Запись не совпадает с заявленной");
                recording.ConversationId = Token();
            }
            return Results.Json(new { status = "accepted", conversationId = recording.ConversationId });
        }));

        app.MapGet("/api/desktop/reports/{id}/export", (HttpContext http, string id, string format) => Authorized(http, (user, _) =>
        {
            var recording = Recordings.Values.FirstOrDefault(r => r.ConversationId == id && r.Shift.Owner.OrganizationId == user.OrganizationId);
            if (recording is null) return Error(404, "Отчёт не найден");
            var declared = recording.Declared;
            var report = new
            {
                conversationId = id, shiftId = recording.Shift.ClientShiftId, employeeId = recording.Shift.EmployeeId,
                startedAt = declared.GetProperty("startedAt").GetDateTimeOffset(), endedAt = declared.GetProperty("endedAt").GetDateTimeOffset(),
                durationSeconds = Math.Round((declared.GetProperty("endSample").GetInt64() - declared.GetProperty("startSample").GetInt64()) / declared.GetProperty("sampleRate").GetDouble(), 1),
                audioBytes = declared.GetProperty("totalBytes").GetInt64(),
            };
            return format switch
            {
                "json" => Results.Json(report),
                "txt" => Results.Text($"Отчёт по разговору {id}\nСмена: {report.shiftId}\nСотрудник: {report.employeeId}\nНачало: {report.startedAt:u}\nОкончание: {report.endedAt:u}\nДлительность: {report.durationSeconds} с\nАудио: {report.audioBytes} байт\n", "text/plain; charset=utf-8"),
                _ => Error(400, "Неизвестный формат отчёта"),
            };
        }));

        // The previous window's queue, sent with the legacy device binding's token.
        app.MapPost("/api/upload-audio", async (HttpContext http) =>
        {
            var token = http.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
            lock (gate) if (!LegacyTokens.Contains(token)) return Error(401, "Привязка устройства недействительна");
            var form = await http.Request.ReadFormAsync();
            using var memory = new MemoryStream();
            if (form.Files["file"] is { } file) await file.CopyToAsync(memory);
            if (!memory.ToArray().AsSpan().StartsWith("OggS"u8) || form["recordingId"].ToString().Length == 0) return Error(400, "Запись не распознана");
            lock (gate) LegacyUploads[token + "/" + form["recordingId"]] = memory.ToArray();
            return Results.Json(new { accepted = true });
        });
    }
}
