/*
 * Runs a resumable, chunked upload API for backup files, scoped to the calling device. A client
 * calls init and gets back a server file id, the chunk size, the total chunk count and the indexes
 * already stored. It then PUTs each chunk at its byte offset into a preallocated ".partial" file,
 * optionally with a SHA-256 for that chunk. Calling complete moves the file to "verifying" and
 * either verifies it inline or queues it, and status reports progress at any point. Upload state
 * lives in BackupStore and the partial file on disk, and every per-file handler first checks that
 * the file belongs to the requesting device.
 */
using System.Security.Cryptography;

namespace PhoneBackup.Windows;

public static class FileTransfers
{
    /// <summary>
    /// The handlers cast HttpContext.Items["deviceId"] to string, so requests reaching these routes
    /// need that item set earlier in the pipeline.
    /// </summary>
    public static void MapFileTransferApi(this Microsoft.AspNetCore.Routing.RouteGroupBuilder g)
    {
        g.MapPost("/files/init", Init);
        g.MapPut("/files/{id}/chunks/{index:int}", PutChunk);
        g.MapPost("/files/{id}/complete", Complete);
        g.MapGet("/files/{id}/status", Status);
    }

    private static string Device(HttpContext x) => (string)x.Items["deviceId"]!;
    /// <summary>
    /// Rounds up, so the last chunk may be short: a 10 MiB file with 4 MiB chunks gives ceil(2.5) =
    /// 3 chunks, and a 0-byte file gives 0.
    /// </summary>
    private static int TotalChunks(long size, int chunk) => (int)Math.Ceiling((double)size / chunk);
    /// <summary>
    /// An unknown id and an id owned by another device produce the same 400, so the response does
    /// not reveal which case applied.
    /// </summary>
    private static async Task<BackupFile> OwnedFile(HttpContext x, BackupStore s, string id)
    {
        var f = await s.GetFileAsync(id); 
        if (f is null || f.DeviceId != Device(x)) throw new ApiException(400, "CHUNK_UPLOAD_FAILED");
        return f;
    }

    private static async Task<IResult> Init(HttpContext x, InitBody b, BackupStore s, AppConfig c)
    {
        var item = b.Item;
        // 음수이거나 4MB~32MB 범위 밖이면 400 CHUNK_UPLOAD_FAILED
        if (item.FileSize < 0 || b.ChunkSizeBytes < 4194304 || b.ChunkSizeBytes > 33554432) throw new ApiException(400, "CHUNK_UPLOAD_FAILED");
        var device = Device(x);
        // An asset the store already holds short-circuits with status "exists" and an empty chunk
        // list, so the client uploads nothing.
        if (await s.ExistingAssetAsync(device, item) is { } ok)
            return Results.Json(new { serverFileId = ok, status = "exists", chunkSize = b.ChunkSizeBytes, totalChunks = TotalChunks(item.FileSize, b.ChunkSizeBytes), uploadedChunks = Array.Empty<int>() });
        var partial = await s.PartialAssetAsync(device, item);
        // Resuming requires matching modification times (or an unknown time on either side) and a
        // partial file still on disk. The stored chunk size is returned instead of the requested
        // one, so offsets of chunks already written stay valid.
        if (partial is not null && (item.ModifiedAt is null || partial.ModifiedAt is null || partial.ModifiedAt == item.ModifiedAt) && File.Exists(partial.PartialPath))
        {
            // A verifying file needs no more chunks, so no chunk list is returned for it.
            var stored = partial.Status == "verifying" ? [] : await s.ChunksAsync(partial.Id);
            return Results.Json(new { serverFileId = partial.Id, status = partial.Status, chunkSize = partial.ChunkSize, totalChunks = TotalChunks(partial.FileSize, partial.ChunkSize), uploadedChunks = stored });
        }
        // 원본이 바뀌었거나 부분 파일이 사라졌으면 조각을 이어 붙이지 않고 처음부터 다시 받는다
        if (partial is not null)
        {
            // Cleanup is best effort: an IOException is swallowed so a half-removed upload cannot
            // block a fresh start, and the old record is then marked failed.
            try { File.Delete(partial.PartialPath); } catch (IOException) { }
            try { File.Delete(Path.Combine(c.BackupRoot, partial.DestinationPath) + ".reserve"); } catch (IOException) { }
            await s.DeleteChunksAsync(partial.Id);
            await s.SetFileAsync(partial.Id, "failed", null, null, "SOURCE_CHANGED");
        }
        EnsureVolumeCanHold(c.BackupRoot, item.FileSize);
        var name = Api.SafeName(item.FileName);
        // The target folder is named after the session's start day in local time, formatted with
        // invariant culture, and is checked to lie inside BackupRoot before it is created.
        var started = (await s.SessionStartedAtAsync(b.SessionId, device)).ToLocalTime();
        var dir = Path.GetFullPath(Path.Combine(c.BackupRoot, started.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
        Api.EnsureInside(c.BackupRoot, dir); Directory.CreateDirectory(dir);
        var dest = Api.ReserveName(dir, name);
        var id = Guid.NewGuid().ToString();
        var partialPath = dest + ".partial";
        try
        {
            // CreateNew fails if a .partial already exists at that path instead of overwriting it.
            // SetLength preallocates the full size, so chunks can land at any offset in any order
            // and a full disk shows up here rather than mid-upload.
            await using var fs = new FileStream(partialPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.RandomAccess);
            fs.SetLength(item.FileSize);
        }
        catch (IOException ex) when (Api.IsDiskFull(ex))
        {
            // Only disk-full IOExceptions are turned into 409 DISK_FULL, after removing the
            // partial and ".reserve" files; other IO errors propagate.
            try { File.Delete(partialPath); } catch (IOException) { }
            try { File.Delete(dest + ".reserve"); } catch (IOException) { }
            throw new ApiException(409, "DISK_FULL");
        }
        // The record is saved only after preallocation succeeds, with DestinationPath stored
        // relative to BackupRoot.
        await s.SaveFileAsync(new(id, b.SessionId, device, item.AssetId, name, Path.GetRelativePath(c.BackupRoot, dest), item.FileSize, item.CreatedAt, item.ModifiedAt, item.Checksum, "partial", "", b.ChunkSizeBytes, partialPath, item.MediaType));
        return Results.Json(new { serverFileId = id, status = "new", chunkSize = b.ChunkSizeBytes, totalChunks = TotalChunks(item.FileSize, b.ChunkSizeBytes), uploadedChunks = Array.Empty<int>() });
    }

    // FAT32 볼륨의 최대 파일 크기(4 GiB)를 검증하고 파일 크기의 1%(최소 64 MiB) 이상 여유를 남긴다
    private static void EnsureVolumeCanHold(string root, long size)
    {
        var fullRoot = Path.GetFullPath(root);
        DriveInfo drive;
        // Any failure to build DriveInfo for the root's drive maps to 503.
        try { drive = new DriveInfo(Path.GetPathRoot(fullRoot)!); }
        catch (Exception) { throw new ApiException(503, "DEVICE_STORAGE_UNAVAILABLE"); }
        if (!drive.IsReady) throw new ApiException(503, "DEVICE_STORAGE_UNAVAILABLE");
        if (size >= 4294967296 && drive.DriveFormat.Equals("FAT32", StringComparison.OrdinalIgnoreCase)) throw new ApiException(409, "UNSUPPORTED_VOLUME");
        // 1 << 26 is 64 MiB. For a 10 GiB file, 1% is about 102 MiB, so roughly 10.1 GiB must be
        // free; for a 1 GiB file, 1% is about 10 MiB, so the 64 MiB floor applies.
        var reserve = Math.Max(1 << 26, size / 100);
        if (size + reserve > drive.AvailableFreeSpace) throw new ApiException(409, "DISK_FULL");
    }

    private static async Task<IResult> PutChunk(HttpContext x, string id, int index, BackupStore s, TransferEvents events)
    {
        var f = await OwnedFile(x, s, id);
        // Chunks arriving after completion are acknowledged without writing, so late client
        // retries still succeed.
        if (f.Status == "completed") return Results.Json(new { stored = true });
        if (f.Status != "partial") throw new ApiException(409, "CHUNK_UPLOAD_FAILED");
        // The offset is computed in long because index times chunk size can pass int range for
        // multi-gigabyte files.
        var offset = (long)index * f.ChunkSize; if (x.Request.ContentLength is not { } len) throw new ApiException(400, "CHUNK_UPLOAD_FAILED");
        // Every chunk is full-size except the last: a 10 MiB file with 4 MiB chunks gives index 2
        // an offset of 8 MiB and an expected length of 2 MiB.
        var expected = (int)Math.Min(f.ChunkSize, f.FileSize - offset);
        // The X-Chunk-Offset header must equal the decimal offset exactly, which rejects a client
        // that disagrees with the server on chunk size.
        if (index < 0 || offset >= f.FileSize || x.Request.Headers["X-Chunk-Offset"] != offset.ToString() || len != expected || len > 33554432) throw new ApiException(400, "CHUNK_UPLOAD_FAILED");
        // 조각 검증 값(X-Chunk-Checksum, 16진 SHA-256). 1 GB 초과 파일에서는 필수
        var claimed = x.Request.Headers["X-Chunk-Checksum"].ToString();
        if (claimed.Length == 0 && f.FileSize > 1 << 30) throw new ApiException(400, "CHUNK_UPLOAD_FAILED", new { detail = "X-Chunk-Checksum is required for files over 1 GB" });
        byte[]? expectedHash = null;
        if (claimed.Length > 0)
        {
            // Invalid hex leaves expectedHash null, and the check below rejects it along with any
            // value that is not exactly 32 bytes.
            try { expectedHash = Convert.FromHexString(claimed); } catch (FormatException) { }
            if (expectedHash is null || expectedHash.Length != SHA256.HashSizeInBytes) throw new ApiException(400, "CHUNK_UPLOAD_FAILED");
        }
        if (await s.ChunkDoneAsync(id, index)) return Results.Json(new { stored = true }); // duplicate chunks are idempotent
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 18];
        // FileShare.ReadWrite lets concurrent requests for different chunks of the same file each
        // open it and write at their own position.
        await using (var fs = new FileStream(f.PartialPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1 << 18, FileOptions.Asynchronous | FileOptions.RandomAccess))
        {
            fs.Position = offset;
            var read = 0L;
            while (read < len)
            {
                // Each read is capped at the remaining declared length, so nothing past this chunk
                // is consumed. A body that ends early (n == 0) fails without recording the chunk.
                var n = await x.Request.Body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, len - read)), x.RequestAborted);
                if (n == 0) throw new ApiException(400, "CHUNK_UPLOAD_FAILED");
                sha.AppendData(buffer, 0, n);
                await fs.WriteAsync(buffer.AsMemory(0, n), x.RequestAborted);
                read += n;
            }
            await fs.FlushAsync(x.RequestAborted);
            // Flush(true) forces the bytes to disk before the chunk is recorded below.
            fs.Flush(true);
        }
        var hash = sha.GetHashAndReset();
        // On a mismatch the written bytes stay in the partial file but the chunk is not recorded,
        // so a resend overwrites the same range.
        if (expectedHash is not null && !CryptographicOperations.FixedTimeEquals(expectedHash, hash)) throw new ApiException(400, "CHUNK_UPLOAD_FAILED");
        await s.RecordChunkAsync(id, index, Convert.ToHexString(hash).ToLowerInvariant());
        events.Publish("ChunkCompleted", new { serverFileId = id, sessionId = f.SessionId });
        return Results.Json(new { index, received = await s.ChunkCountAsync(id) });
    }

    private static async Task<IResult> Complete(HttpContext x, string id, CompleteBody b, BackupStore s, FileVerifier verifier)
    {
        var f = await OwnedFile(x, s, id);
        if (f.Status == "completed") return Results.Json(new { status = "completed", destinationPath = f.DestinationPath });
        if (f.Status == "verifying") return Results.Json(new { status = "verifying" }, statusCode: 202);
        // Every chunk must be recorded before completion.
        if (await s.ChunkCountAsync(id) != TotalChunks(f.FileSize, f.ChunkSize)) throw new ApiException(400, "CHUNK_UPLOAD_FAILED");
        string? expected = null;
        if (!string.IsNullOrEmpty(b.Checksum))
        {
            // The round trip normalises the checksum to lowercase hex; 64 characters is the length
            // of a SHA-256 digest.
            try { expected = Convert.ToHexString(Convert.FromHexString(b.Checksum)).ToLowerInvariant(); }
            catch (FormatException) { }
            if (expected is null || expected.Length != 64) throw new ApiException(422, "CHECKSUM_FAILED");
        }
        // Setting "verifying" first makes PutChunk reject further chunks with 409 and makes a
        // repeated complete return 202.
        await s.SetFileAsync(id, "verifying", expected, null, null);
        // Files up to 256 MiB are verified within the request. Larger ones are queued, and the
        // client polls status, which reports verifiedBytes meanwhile.
        if (f.FileSize <= 256 * 1024 * 1024)
        {
            // Small enough to verify inline
            var (ok, reason) = await verifier.VerifyAsync(id, x.RequestAborted);
            if (!ok) throw new ApiException(422, reason ?? "CHECKSUM_FAILED");
            var done = await s.GetFileAsync(id);
            return Results.Json(new { status = "completed", destinationPath = done!.DestinationPath });
        }
        verifier.Enqueue(id);
        return Results.Json(new { status = "verifying" }, statusCode: 202);
    }

    private static async Task<IResult> Status(HttpContext x, string id, BackupStore s, FileVerifier verifier)
    {
        var f = await OwnedFile(x, s, id);
        var total = TotalChunks(f.FileSize, f.ChunkSize);
        // The chunk list is only meaningful while partial; an empty FailureReason is reported as
        // null.
        var uploaded = f.Status == "partial" ? await s.ChunksAsync(id) : Array.Empty<int>();
        return Results.Json(new { serverFileId = id, status = f.Status, uploadedChunks = uploaded, totalChunks = total,
            failureReason = f.FailureReason.Length == 0 ? null : f.FailureReason,
            destinationPath = f.Status == "completed" ? f.DestinationPath : null,
            verifiedBytes = f.Status == "verifying" ? verifier.VerifiedBytes(id) : (long?)null });
    }
}
