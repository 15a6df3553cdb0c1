/*
 * Reads the earlier microphone app's queue from the local application data folder and uploads its
 * records to the server. The reader lists pending queue files and decrypts the saved device
 * binding. It opens each record with a key that is itself protected for the current Windows user.
 * The transfer walks the same list, skips names already in its receipt set, re-encodes each record
 * to Opus, posts it, and saves a receipt after each confirmed upload. Queue files are only read
 * here and are never moved or deleted.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using LantaRia.Microphone;

namespace LantaRia.Desktop;

/// <summary>Читает записи прежней очереди без изменения исходных файлов.</summary>
public static class LegacyQueueReader
{
    /// <summary>Возвращает каталог данных прежнего рабочего окна.</summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LantaRia", "Microphone");
    /// <summary>Перечисляет неотправленные записи прежней очереди.</summary>
    public static string[] PendingFiles()
    {
        var directory = Path.Combine(Root, "queue");
        // A missing queue folder yields an empty array, so both the count and the transfer see
        // zero pending records.
        if (!Directory.Exists(directory)) return [];
        // Черновик учитывается, только если рядом нет готовой записи .cus с тем же именем.
        return Directory.GetFiles(directory, "*.cus").Concat(Directory.GetFiles(directory, "*.draft").Where(path => !File.Exists(Path.ChangeExtension(path, ".cus")))).ToArray();
    }
    /// <summary>Считает записи прежней очереди, для которых ещё нет квитанции о приёме.</summary>
    public static int PendingCount
    {
        get
        {
            var receiptFile = Path.Combine(PrivateStore.DefaultRoot, "legacy-receipts.bin");
            var receipts = new HashSet<string>();
            // If the receipt file is absent, every pending file is counted. A JSON null becomes an
            // empty set, and the decrypted bytes are wiped even if deserialization throws.
            if (File.Exists(receiptFile))
            {
                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(receiptFile), null, DataProtectionScope.CurrentUser);
                try { receipts = JsonSerializer.Deserialize<HashSet<string>>(bytes) ?? new(); }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            // Matching is by bare file name. For example, "a.cus" is counted unless exactly
            // "a.cus" is in the set.
            return PendingFiles().Count(path => !receipts.Contains(Path.GetFileName(path)));
        }
    }
    /// <summary>Возвращает сохранённую привязку прежнего устройства или null, если её нет.</summary>
    public static JsonElement? Configuration()
    {
        var path = Path.Combine(Root, "device.bin");
        if (!File.Exists(path)) return null;
        var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        // Clone keeps the root element usable after the document is disposed and its source buffer
        // is wiped.
        try { using var document = JsonDocument.Parse(bytes); return document.RootElement.Clone(); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    /// <summary>Расшифровывает аудио одной записи прежней очереди.</summary>
    public static byte[] ReadAudio(string path)
    {
        // Appending the separator keeps a sibling folder such as "queue2" from passing the prefix
        // check.
        var queueRoot = Path.GetFullPath(Path.Combine(Root, "queue")) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        // Относительный путь не должен давать доступ к файлам вне очереди.
        if (!full.StartsWith(queueRoot, StringComparison.OrdinalIgnoreCase) || Path.GetExtension(full) is not (".cus" or ".draft")) throw new InvalidDataException("Запись не принадлежит старой очереди");
        var key = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Root, "queue-key.bin")), null, DataProtectionScope.CurrentUser);
        var bytes = File.ReadAllBytes(full);
        // The file layout is bytes 0–11 nonce, 12–27 tag, and the rest ciphertext. A 1028-byte
        // file gives a 1000-byte plaintext, and anything under 28 bytes cannot hold the nonce and
        // tag.
        if (bytes.Length < 28) throw new InvalidDataException("Запись повреждена");
        var plain = new byte[bytes.Length - 28];
        try
        {
            using var cipher = new AesGcm(key, 16);
            // Decrypt throws when the tag does not match, so a tampered or wrongly keyed file
            // never reaches JSON parsing.
            cipher.Decrypt(bytes.AsSpan(0, 12), bytes.AsSpan(28), bytes.AsSpan(12, 16), plain);
            using var envelope = JsonDocument.Parse(plain);
            return envelope.RootElement.GetProperty("audio").GetBytesFromBase64();
        }
        finally
        {
            // The key and plaintext are wiped on success and on failure. The returned audio is a
            // separate array that the caller owns.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>Читает метаданные и аудио записи прежней очереди без отправки.</summary>
    public static (JsonElement Metadata, byte[] Audio) ReadRecording(string path)
    {
        var queueRoot = Path.GetFullPath(Path.Combine(Root, "queue")) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(queueRoot, StringComparison.OrdinalIgnoreCase) || Path.GetExtension(full) is not (".cus" or ".draft")) throw new InvalidDataException("Запись не принадлежит прежней очереди");
        var key = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Root, "queue-key.bin")), null, DataProtectionScope.CurrentUser);
        var bytes = File.ReadAllBytes(full);
        if (bytes.Length < 28) throw new InvalidDataException("Запись повреждена");
        var plain = new byte[bytes.Length - 28];
        try
        {
            using var cipher = new AesGcm(key, 16);
            cipher.Decrypt(bytes.AsSpan(0, 12), bytes.AsSpan(28), bytes.AsSpan(12, 16), plain);
            using var envelope = JsonDocument.Parse(plain);
            var metadata = envelope.RootElement.GetProperty("metadata");
            // Имя файла — часть адреса прежней очереди; другая внутренняя ссылка в записи указывала бы на чужой файл.
            if (metadata.GetProperty("recordingId").GetString() != Path.GetFileNameWithoutExtension(full)) throw new InvalidDataException("Запись не соответствует имени файла");
            // Metadata is cloned because the envelope is disposed on return.
            return (metadata.Clone(), envelope.RootElement.GetProperty("audio").GetBytesFromBase64());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}

/// <summary>Отправляет записи прежней очереди в связанную организацию и после подтверждения приёма сохраняет квитанцию.</summary>
public static class LegacyTransfer
{
    /// <summary>
    /// Returns how many records this call uploaded. Any failure throws and stops the loop, so later
    /// files wait for the next call while receipts for earlier files are already saved.
    /// </summary>
    public static async Task<int> Send(PrivateStore store, CancellationToken ct)
    {
        var configuration = LegacyQueueReader.Configuration() ?? throw new InvalidOperationException("Прежнее подключение не найдено. Оригиналы сохранены; обратитесь в поддержку.");
        // Адрес и токен берутся только из прежней привязки.
        var baseAddress = new Uri(configuration.GetProperty("baseUrl").GetString()!);
        // Only https on the one fixed host, at the root path and without user info, is accepted.
        // Anything else throws before the token is read or sent.
        if (baseAddress.Scheme != "https" || baseAddress.Host != "portal.example" || baseAddress.AbsolutePath != "/" || baseAddress.UserInfo != "")
            throw new InvalidOperationException("Адрес прежнего подключения требует проверки поддержки. Оригиналы сохранены.");
        _ = configuration.GetProperty("deviceId").GetString();
        var token = configuration.GetProperty("token").GetString()!;
        // The 95-second timeout applies to each request, including the upload.
        using var client = new HttpClient(new CurlTransport()) { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(95) };
        client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        // Names already in this receipt set are skipped, so rerunning after a partial failure
        // resumes with the first unconfirmed file.
        var receipts = store.Read<HashSet<string>>("legacy-receipts") ?? new();
        int count = 0;
        foreach (var file in LegacyQueueReader.PendingFiles())
        {
            var name = Path.GetFileName(file);
            if (receipts.Contains(name)) continue;
            // This call sits outside the try, so if it throws there are no buffers yet to wipe.
            var (metadata, wav) = LegacyQueueReader.ReadRecording(file);
            byte[]? opus = null;
            try
            {
                opus = await AudioCodec.EncodeOpus(wav, ct);
                using var form = new MultipartFormDataContent();
                var audio = new ByteArrayContent(opus);
                audio.Headers.ContentType = new("audio/ogg");
                // The file part is named after the record's recordingId with an .ogg extension.
                form.Add(audio, "file", metadata.GetProperty("recordingId").GetString() + ".ogg");
                foreach (var key in new[] { "recordingId", "startedAt", "endedAt" }) form.Add(new StringContent(metadata.GetProperty(key).GetString()!), key);
                using var response = await client.PostAsync("/api/upload-audio", form, ct);
                // 401 and 403 get their own message, separate from other non-success codes.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new InvalidOperationException("Прежнее подключение недействительно или недоступно. Оригиналы сохранены; поддержка проверит исходную привязку сотрудника.");
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Сервер не принял прежнюю запись. Она сохранена с исходной привязкой; повторите передачу или обратитесь в поддержку.");
                using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                // Имя файла остаётся только локальной квитанцией; организацию определяет серверный токен прежней привязки.
                if (!result.RootElement.TryGetProperty("accepted", out var accepted) || !accepted.GetBoolean()) throw new IOException("Приём не подтверждён");
                // The receipt is saved after each accepted file rather than once at the end, so a
                // later exception does not lose earlier confirmations.
                receipts.Add(name); store.Write("legacy-receipts", receipts); count++;
            }
            finally
            {
                // Both audio buffers are wiped whether the upload succeeded or threw.
                CryptographicOperations.ZeroMemory(wav);
                if (opus is not null) CryptographicOperations.ZeroMemory(opus);
            }
        }
        return count;
    }
}
