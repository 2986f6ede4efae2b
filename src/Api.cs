/*
 * Exposes the phone backup HTTP API under /api/v1 on a WebApplication, handing each request to
 * BackupStore, TransferControl, TransferEvents or AppConfig and turning failures into ApiException
 * codes. Device-scoped routes read the caller's id from HttpContext.Items["deviceId"], which must
 * already be set when the handler runs. The group is also passed to
 * FileTransfers.MapFileTransferApi. Internal helpers cover free disk space, disk-full detection,
 * file-name cleaning, unique name reservation and path containment.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace PhoneBackup.Windows;

public static class Api
{
    public static void MapPhoneBackupApi(this WebApplication app)
    {
        var g = app.MapGroup("/api/v1");
        g.MapPost("/control/status", (HttpContext x, ControlReport report, AppConfig c) =>
        {
            // The tuple's values go out under their names: System.Text.Json writes no tuple fields.
            var (enabled, command) = TransferControl.Report((string)x.Items["deviceId"]!, report, c.AutoSyncEnabled);
            // The response carries the enabled flag and pending command that
            // TransferControl.Report returns for this device's report.
            return Results.Json(new { enabled, command });
        });
        g.MapGet("/health", (AppConfig c) => Results.Json(new { status = "ok", protocolVersion = 1, deviceId = c.DeviceId, deviceName = c.DeviceName }));
        g.MapPost("/pair/request", async (PairRequestBody b, BackupStore s) =>
        {
            var pair = await s.RequestPairAsync(b);
            // A null pairing result is reported as 410 Gone with PAIRING_EXPIRED.
            if (pair is null) throw new ApiException((int)HttpStatusCode.Gone, "PAIRING_EXPIRED");
            return Results.Json(new { pairingSessionId = pair.Id, expiresAt = pair.ExpiresAt });
        });
        g.MapPost("/pair/confirm", async (PairConfirmBody b, BackupStore s, AppConfig c) =>
        {
            // Pairing succeeds only when ConfirmPairAsync yields a token; a null token becomes 400
            // PAIRING_INVALID. The reported maxChunkBytes equals the soft chunk size that /device
            // advertises, not its hard maximum.
            if (await s.ConfirmPairAsync(b, c.DeviceId) is not { } token)
                throw new ApiException((int)HttpStatusCode.BadRequest, "PAIRING_INVALID");
            return Results.Json(new { deviceToken = token, computerDeviceId = c.DeviceId, computerName = c.DeviceName, maxChunkBytes = 8388608 });
        });
        g.MapGet("/device", (HttpContext x, AppConfig c) => Results.Json(new { deviceId = c.DeviceId, deviceName = c.DeviceName, freeBytes = FreeBytes(c.BackupRoot), protocolVersion = 1, limits = new { maxChunkBytes = 33554432, softChunkBytes = 8388608, maxBatchFiles = 4, maxParallelFiles = 2 } }));
        g.MapDelete("/device", async (HttpContext x, BackupStore s) => { await s.RevokeAsync((string)x.Items["deviceId"]!); return Results.Json(new { }); });
        g.MapPost("/backup/session", async (HttpContext x, SessionBody b, BackupStore s, AppConfig c) =>
        {
            var device = (string)x.Items["deviceId"]!;
            // Free space is measured on the drive holding BackupRoot, and is 0 if it cannot be
            // read.
            var result = await s.StartSessionAsync(device, b, FreeBytes(c.BackupRoot));
            return Results.Json(new { sessionId = result.Id, uncertain = result.Resumed });
        });
        g.MapPost("/files/check", async (HttpContext x, JsonElement body, BackupStore s) =>
        {
            // Web defaults make the property names camelCase and case-insensitive; a JSON null
            // array becomes an empty list.
            var items = JsonSerializer.Deserialize<ManifestItem[]>(body.GetProperty("items"), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
            // At most 1000 items per request; 1001 items are rejected with 413 before any store
            // lookup.
            if (items.Length > 1000) throw new ApiException(413, "PAYLOAD_TOO_LARGE");
            var device = (string)x.Items["deviceId"]!;
            var results = new List<object>();
            foreach (var item in items)
            {
                var (uploadKey, status) = await s.CheckAssetAsync(device, item);
                // Items are checked one at a time in request order. Store status "completed" is
                // reported as "exists" and "verifying" as "partial"; any other status passes
                // through unchanged.
                results.Add(new { assetId = item.AssetId, status = status switch { "completed" => "exists", "verifying" => "partial", _ => status }, uploadKey });
            }
            return Results.Json(new { results });
        });
        FileTransfers.MapFileTransferApi(g);
        g.MapPost("/backup/session/{id}/complete", async (HttpContext x, string id, JsonElement body, BackupStore s) =>
        {
            var device = (string)x.Items["deviceId"]!;
            // The session must belong to the calling device before it can be completed.
            if (!await s.OwnsSessionAsync(id, device)) throw new ApiException(400, "CHUNK_UPLOAD_FAILED");
            // failedCount is optional and defaults to 0.
            int failed = body.TryGetProperty("failedCount", out var f) ? f.GetInt32() : 0;
            return Results.Json(new { manifest = await s.CompleteSessionAsync(id, device, failed) });
        });
        // Without a limit query value the store is asked for 50 entries; before is passed on
        // unchanged, null included.
        g.MapGet("/backup/history", async (HttpContext x, BackupStore s, int? limit, DateTimeOffset? before) => Results.Json(new { items = await s.HistoryAsync((string)x.Items["deviceId"]!, limit ?? 50, before) }));
        g.MapGet("/events", async (HttpContext x, TransferEvents events) =>
        {
            x.Response.ContentType = "text/event-stream";
            // Server-sent events are streamed until the client disconnects, which cancels
            // RequestAborted and ends the loop.
            await foreach (var (name, data) in events.ReadAllAsync(x.RequestAborted))
            {
                await x.Response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(data)}\n\n", x.RequestAborted);
                // Each event is flushed so the client receives it at once rather than when a
                // buffer fills.
                await x.Response.Body.FlushAsync(x.RequestAborted);
            }
        });
    }

    static long FreeBytes(string root)
    {
        // Any failure resolving the drive, such as a bad path or an unready drive, yields 0
        // instead of an exception.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace; } catch { return 0; }
    }

    internal static bool IsDiskFull(IOException ex)
    {
        // The low 16 bits of an IOException HResult hold the Win32 error code, which is matched
        // against two codes.
        int hr = ex.HResult & 0xFFFF;
        return hr is 39 or 112;
    }

    internal static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        // Invalid and control characters become '_', then outer whitespace and trailing dots or
        // spaces are removed. For example, "a:b. " becomes "a_b. ", then "a_b.", then "a_b".
        var safe = new string(name.Select(ch => invalid.Contains(ch) || char.IsControl(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.', ' ');
        // A name left blank, ".", or ".." becomes "unnamed".
        return string.IsNullOrWhiteSpace(safe) || safe is "." or ".." ? "unnamed" : safe;
    }

    internal static string ReserveName(string dir, string name)
    {
        var baseName = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (var suffix = 0; ; suffix++)
        {
            var candidate = Path.Combine(dir, suffix == 0 ? name : $"{baseName}_{suffix}{ext}");
            // A name is also taken when an upload to it is still in progress as a ".partial" file.
            if (File.Exists(candidate) || File.Exists(candidate + ".partial")) continue;
            // CreateNew fails when the ".reserve" marker already exists, so two concurrent uploads
            // cannot claim the same name; then the loop moves to the next suffix, e.g. "a.jpg",
            // "a_1.jpg", "a_2.jpg". Any other failure (a missing folder, a full disk) is thrown.
            try { using (new FileStream(candidate + ".reserve", FileMode.CreateNew, FileAccess.Write, FileShare.None)) return candidate; }
            catch (IOException) when (File.Exists(candidate + ".reserve")) { }
        }
    }

    internal static void EnsureInside(string root, string path)
    {
        // The trailing separator keeps a sibling from matching. With root C:\Backup, C:\Backup2\x
        // fails because the prefix is C:\Backup\; the comparison ignores case.
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new ApiException(400, "CHUNK_UPLOAD_FAILED");
    }
}
