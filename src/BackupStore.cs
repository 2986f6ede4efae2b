/*
 * Keeps the phone-backup server's state in one SQLite database: pairing nonces and requests,
 * paired devices with hashed tokens, backup sessions, per-file records and received chunk indexes.
 * Pairing runs CreateNonceAsync, then RequestPairAsync, then ConfirmPairAsync, which returns a
 * bearer token that DeviceForTokenAsync later maps back to a device id. A session is opened or
 * resumed by StartSessionAsync; files are registered with SaveFileAsync, and each chunk is logged
 * by RecordChunkAsync. SetFileAsync then moves a file through its statuses, and
 * CompleteSessionAsync closes the session with totals. Every method opens its own short-lived
 * connection, and timestamps are stored as round-trip "O" text compared as strings.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace PhoneBackup.Windows;

public sealed class BackupStore(string path)
{
    /// <summary>
    /// Shared cache and ReadWriteCreate mean the database file is created on first open, and
    /// connections in this process share one cache.
    /// </summary>
    string ConnectionString => new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared }.ToString();
    async Task<SqliteConnection> OpenAsync()
    {
        var c = new SqliteConnection(ConnectionString);
        await c.OpenAsync();
        await using var pragma = c.CreateCommand();
        // busy_timeout makes a locked database wait up to 5000 ms before failing;
        // synchronous=NORMAL pairs with the WAL mode set in InitializeAsync.
        pragma.CommandText = "PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;";
        await pragma.ExecuteNonQueryAsync();
        return c;
    }
    /// <summary>
    /// Must run before any other method, since the others assume the tables exist; every statement
    /// is IF NOT EXISTS, so running it again is harmless.
    /// </summary>
    public async Task InitializeAsync()
    {
        await using var c = await OpenAsync(); var d = c.CreateCommand();
        d.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS PairingNonces(nonce TEXT PRIMARY KEY, expires TEXT NOT NULL, used INTEGER NOT NULL DEFAULT 0); CREATE TABLE IF NOT EXISTS PairRequests(id TEXT PRIMARY KEY, nonce TEXT NOT NULL, clientId TEXT NOT NULL, clientName TEXT NOT NULL, expires TEXT NOT NULL); CREATE TABLE IF NOT EXISTS Devices(id TEXT PRIMARY KEY, name TEXT NOT NULL, tokenHash TEXT NOT NULL UNIQUE); CREATE TABLE IF NOT EXISTS Sessions(id TEXT PRIMARY KEY, deviceId TEXT NOT NULL, clientId TEXT NOT NULL, started TEXT NOT NULL, completed TEXT, status TEXT NOT NULL, fileCount INTEGER NOT NULL, totalBytes INTEGER NOT NULL, failed INTEGER NOT NULL DEFAULT 0, UNIQUE(deviceId,clientId)); CREATE TABLE IF NOT EXISTS Files(id TEXT PRIMARY KEY, sessionId TEXT NOT NULL, deviceId TEXT NOT NULL, assetId TEXT NOT NULL, name TEXT NOT NULL, destination TEXT NOT NULL, size INTEGER NOT NULL, created TEXT NOT NULL, modified TEXT, checksum TEXT, status TEXT NOT NULL, reason TEXT NOT NULL DEFAULT '', chunkSize INTEGER NOT NULL, partial TEXT NOT NULL, mediaType TEXT NOT NULL, chunks TEXT NOT NULL DEFAULT ''); CREATE INDEX IF NOT EXISTS IX_Files_DeviceAsset ON Files(deviceId,assetId); CREATE TABLE IF NOT EXISTS Chunks(fileId TEXT NOT NULL, idx INTEGER NOT NULL, PRIMARY KEY(fileId,idx));";
        await d.ExecuteNonQueryAsync();
        // Columns added after the base schema. On a database that already has them the ALTER
        // fails, and any SqliteException is swallowed so startup continues.
        foreach (var add in new[] { "ALTER TABLE Sessions ADD COLUMN lastActivity TEXT", "ALTER TABLE Chunks ADD COLUMN sha TEXT" })
            try { d = c.CreateCommand(); d.CommandText = add; await d.ExecuteNonQueryAsync(); } catch (SqliteException) { }
    }
    /// <summary>
    /// Returns a 43-character base64url string (32 random bytes, '=' padding removed, '+' and '/'
    /// swapped) that is valid for five minutes and starts unused.
    /// </summary>
    public async Task<string> CreateNonceAsync()
    {
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        await using var c = await OpenAsync(); await using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO PairingNonces VALUES($n,$e,0)"; cmd.Parameters.AddWithValue("$n", nonce); cmd.Parameters.AddWithValue("$e", DateTimeOffset.UtcNow.AddMinutes(5).ToString("O")); await cmd.ExecuteNonQueryAsync(); return nonce;
    }
    /// <summary>
    /// Returns null for an unknown nonce, throws 400 PAIRING_INVALID if it was already consumed and
    /// 410 PAIRING_EXPIRED past its expiry; the nonce is only checked here, not marked used.
    /// </summary>
    public async Task<PairRequest?> RequestPairAsync(PairRequestBody b)
    {
        await using var c = await OpenAsync(); var cmd = c.CreateCommand(); cmd.CommandText = "SELECT expires,used FROM PairingNonces WHERE nonce=$n"; cmd.Parameters.AddWithValue("$n", b.PairingNonce); await using var r = await cmd.ExecuteReaderAsync(); if (!await r.ReadAsync()) return null; var expires = DateTimeOffset.Parse(r.GetString(0)); var used = r.GetInt32(1); await r.DisposeAsync(); if (used != 0) throw new ApiException(400, "PAIRING_INVALID"); if (expires < DateTimeOffset.UtcNow) throw new ApiException(410, "PAIRING_EXPIRED");
        // The request gets its own id and a fresh five-minute window counted from now, independent
        // of the nonce's remaining time.
        var p = new PairRequest(Guid.NewGuid().ToString(), b.PairingNonce, b.ClientDeviceId, b.ClientName, DateTimeOffset.UtcNow.AddMinutes(5)); cmd = c.CreateCommand(); cmd.CommandText = "INSERT INTO PairRequests VALUES($i,$n,$d,$name,$e)"; cmd.Parameters.AddWithValue("$i", p.Id); cmd.Parameters.AddWithValue("$n", p.Nonce); cmd.Parameters.AddWithValue("$d", p.ClientId); cmd.Parameters.AddWithValue("$name", p.ClientName); cmd.Parameters.AddWithValue("$e", p.ExpiresAt.ToString("O")); await cmd.ExecuteNonQueryAsync(); return p;
    }
    /// <summary>
    /// Confirms inside one transaction: the request must exist and belong to the given nonce, the
    /// nonce must be unused, and neither may be expired. The client's id becomes the device id.
    /// </summary>
    public async Task<string> ConfirmPairAsync(PairConfirmBody b, string serverId)
    {
        await using var c = await OpenAsync(); await using var tx = (SqliteTransaction)await c.BeginTransactionAsync();
        var q = c.CreateCommand(); q.Transaction = tx; q.CommandText = "SELECT p.clientId,p.expires,p.nonce,n.expires,n.used FROM PairRequests p JOIN PairingNonces n ON n.nonce=p.nonce WHERE p.id=$id AND p.nonce=$nonce"; q.Parameters.AddWithValue("$id", b.PairRequestId); q.Parameters.AddWithValue("$nonce", b.PairingNonce);
        await using var r = await q.ExecuteReaderAsync();
        if (!await r.ReadAsync()) throw new ApiException(400, "PAIRING_INVALID"); var deviceId = r.GetString(0); var reqExp = DateTimeOffset.Parse(r.GetString(1)); var nonceExp = DateTimeOffset.Parse(r.GetString(3)); var used = r.GetInt32(4);
        await r.DisposeAsync(); if (used != 0) throw new ApiException(400, "PAIRING_INVALID"); if (reqExp < DateTimeOffset.UtcNow || nonceExp < DateTimeOffset.UtcNow) throw new ApiException(410, "PAIRING_EXPIRED");
        // The raw token leaves only as the return value; only its uppercase hex SHA-256 is stored,
        // so a lost token cannot be recovered, only replaced by pairing again.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'); var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
        // Consumes the nonce and upserts the device. Pairing again with the same client id
        // overwrites the name and token hash, which invalidates the earlier token.
        q = c.CreateCommand(); q.Transaction = tx; q.CommandText = "UPDATE PairingNonces SET used=1 WHERE nonce=$n AND used=0; INSERT INTO Devices VALUES($d,$name,$h) ON CONFLICT(id) DO UPDATE SET name=$name,tokenHash=$h";
        // Falls back to "Phone" when no client name is found for the request.
        q.Parameters.AddWithValue("$n", b.PairingNonce); q.Parameters.AddWithValue("$d", deviceId); q.Parameters.AddWithValue("$name", await ClientNameAsync(b.PairRequestId) ?? "Phone"); q.Parameters.AddWithValue("$h", hash); await q.ExecuteNonQueryAsync(); await tx.CommitAsync(); return token;
    }
    async Task<string?> ClientNameAsync(string requestId)
    {
        await using var c = await OpenAsync(); await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT clientName FROM PairRequests WHERE id=$i"; cmd.Parameters.AddWithValue("$i", requestId); return (string?)await cmd.ExecuteScalarAsync();
    }
    public async Task<string?> DeviceNameAsync(string deviceId)
    {
        await using var c = await OpenAsync(); await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT name FROM Devices WHERE id=$i"; cmd.Parameters.AddWithValue("$i", deviceId); return (string?)await cmd.ExecuteScalarAsync();
    }
    public async Task<bool> TokenValidAsync(string token)
    {
        return (await DeviceForTokenAsync(token)) is not null;
    }
    /// <summary>
    /// Hashes the presented token the same way ConfirmPairAsync does and looks it up; tokenHash is
    /// UNIQUE, so at most one device matches, and null means unknown or revoked.
    /// </summary>
    public async Task<string?> DeviceForTokenAsync(string token)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
        await using var c = await OpenAsync(); await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT id FROM Devices WHERE tokenHash=$h"; cmd.Parameters.AddWithValue("$h", hash); return (string?)await cmd.ExecuteScalarAsync();
    }
    /// <summary>
    /// Deletes only the device row, which ends its token; its Sessions and Files rows remain, and
    /// RecentSessionsAsync shows them under a placeholder name.
    /// </summary>
    public async Task RevokeAsync(string device)
    {
        await using var c = await OpenAsync(); await using var cmd = c.CreateCommand(); cmd.CommandText = "DELETE FROM Devices WHERE id=$d"; cmd.Parameters.AddWithValue("$d", device); await cmd.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Idempotent per (device, client session id): a repeat call returns the existing id with
    /// Resumed = true. Negative totals are refused with 400.
    /// </summary>
    public async Task<(string Id, bool Resumed)> StartSessionAsync(string device, SessionBody b, long free)
    {
        if (b.TotalBytes < 0 || b.TotalFiles < 0) throw new ApiException(400, "CHUNK_UPLOAD_FAILED");
        await using var c = await OpenAsync(); var cmd = c.CreateCommand(); cmd.CommandText = "SELECT id FROM Sessions WHERE deviceId=$d AND clientId=$c"; cmd.Parameters.AddWithValue("$d", device); cmd.Parameters.AddWithValue("$c", b.ClientSessionId); if (await cmd.ExecuteScalarAsync() is string existing) return (existing, true);
        // The request is refused if it would leave less than 1% of free space. For example, with
        // free = 1,000,000 the limit is 990,000 bytes. This check only runs for new sessions,
        // because a resumed session has already returned above.
        // A concurrent start with the same client id that inserts first (SQLITE_CONSTRAINT_UNIQUE)
        // is resumed the same way.
        if (b.TotalBytes > free - free / 100) throw new ApiException(409, "DISK_FULL"); var sessionId = Guid.NewGuid().ToString(); cmd = c.CreateCommand(); cmd.CommandText = "INSERT INTO Sessions(id,deviceId,clientId,started,status,fileCount,totalBytes) VALUES($i,$d,$c,$s,'active',$f,$b)";
        // The retry re-runs the lookup, which then finds the row the other request inserted.
        cmd.Parameters.AddWithValue("$i", sessionId); cmd.Parameters.AddWithValue("$d", device); cmd.Parameters.AddWithValue("$c", b.ClientSessionId); cmd.Parameters.AddWithValue("$s", DateTimeOffset.UtcNow.ToString("O")); cmd.Parameters.AddWithValue("$f", b.TotalFiles); cmd.Parameters.AddWithValue("$b", b.TotalBytes); try { await cmd.ExecuteNonQueryAsync(); } catch (SqliteException e) when (e.SqliteExtendedErrorCode == 2067) { return await StartSessionAsync(device, b, free); } return (sessionId, false);
    }
    /// <summary>
    /// Scoped by device, so another device's session id gets the same 400 as a missing one.
    /// </summary>
    public async Task<DateTimeOffset> SessionStartedAtAsync(string id, string device)
    {
        await using var c = await OpenAsync(); await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT started FROM Sessions WHERE id=$i AND deviceId=$d"; cmd.Parameters.AddWithValue("$i", id); cmd.Parameters.AddWithValue("$d", device);
        var s = (string?)await cmd.ExecuteScalarAsync() ?? throw new ApiException(400, "CHUNK_UPLOAD_FAILED");
        return DateTimeOffset.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Matches on device, asset id, size and creation time. CreatedAt is normalised to UTC "O" text
    /// exactly as SaveFileAsync stores it, or the equality on created would miss. Prefers a
    /// completed row, then partial, then any other; with no match it returns (null, "missing").
    /// </summary>
    public async Task<(string? Id, string Status)> CheckAssetAsync(string device, ManifestItem i)
    {
        await using var c = await OpenAsync(); await using var b = c.CreateCommand();
        b.CommandText = "SELECT id,status FROM Files WHERE deviceId=$d AND assetId=$a AND size=$s AND created=$t ORDER BY CASE status WHEN 'completed' THEN 0 WHEN 'partial' THEN 1 ELSE 2 END LIMIT 1"; b.Parameters.AddWithValue("$d", device); b.Parameters.AddWithValue("$a", i.AssetId); b.Parameters.AddWithValue("$s", i.FileSize); b.Parameters.AddWithValue("$t", i.CreatedAt.ToUniversalTime().ToString("O"));
        await using var r = await b.ExecuteReaderAsync(); return await r.ReadAsync() ? (r.GetString(0), r.GetString(1)) : (null, "missing");
    }
    /// <summary>
    /// Returns an id only when the best match is completed, so partial or failed copies count as
    /// absent.
    /// </summary>
    public async Task<string?> ExistingAssetAsync(string device, ManifestItem i) { var (id, status) = await CheckAssetAsync(device, i); return status == "completed" ? id : null; }
    /// <summary>
    /// Both ownership checks return false both for an id that does not exist and for one owned by
    /// another device.
    /// </summary>
    public async Task<bool> OwnsFileAsync(string id, string device) { await using var c = await OpenAsync(); await using var b = c.CreateCommand(); b.CommandText = "SELECT 1 FROM Files WHERE id=$i AND deviceId=$d"; b.Parameters.AddWithValue("$i", id); b.Parameters.AddWithValue("$d", device); return await b.ExecuteScalarAsync() is not null; }
    public async Task<bool> OwnsSessionAsync(string id, string device) { await using var c = await OpenAsync(); await using var b = c.CreateCommand(); b.CommandText = "SELECT 1 FROM Sessions WHERE id=$i AND deviceId=$d"; b.Parameters.AddWithValue("$i", id); b.Parameters.AddWithValue("$d", device); return await b.ExecuteScalarAsync() is not null; }
    /// <summary>
    /// Tallies the session's file rows before marking it completed. SUM over zero rows yields NULL,
    /// hence the IsDBNull guards, while COUNT and the COALESCEd size are already 0.
    /// </summary>
    public async Task<object> CompleteSessionAsync(string id, string device, int failed)
    {
        await using var c = await OpenAsync(); var b = c.CreateCommand();
        b.CommandText = "SELECT COUNT(*),COALESCE(SUM(size),0),SUM(CASE WHEN mediaType='photo' THEN 1 ELSE 0 END),SUM(CASE WHEN mediaType='video' THEN 1 ELSE 0 END),SUM(CASE WHEN status='completed' THEN 1 ELSE 0 END),SUM(CASE WHEN status='failed' THEN 1 ELSE 0 END),SUM(CASE WHEN status='skipped' THEN 1 ELSE 0 END) FROM Files WHERE sessionId=$i AND deviceId=$d";
        b.Parameters.AddWithValue("$i", id); b.Parameters.AddWithValue("$d", device); await using var r = await b.ExecuteReaderAsync(); await r.ReadAsync();
        var files = r.GetInt32(0); var bytes = r.GetInt64(1); var photos = r.IsDBNull(2) ? 0 : r.GetInt32(2); var videos = r.IsDBNull(3) ? 0 : r.GetInt32(3);
        var succeeded = r.IsDBNull(4) ? 0 : r.GetInt32(4); var failedRows = r.IsDBNull(5) ? 0 : r.GetInt32(5); var skipped = r.IsDBNull(6) ? 0 : r.GetInt32(6);
        await r.DisposeAsync(); b = c.CreateCommand(); b.CommandText = "UPDATE Sessions SET completed=$t,status='completed',failed=$f WHERE id=$i AND deviceId=$d"; b.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O")); b.Parameters.AddWithValue("$f", failed); b.Parameters.AddWithValue("$i", id); b.Parameters.AddWithValue("$d", device); await b.ExecuteNonQueryAsync();
        // The reported failed count adds the client-supplied count to failed rows, while the
        // Sessions row stores only the client count. With 2 failed rows and failed = 3 the result
        // says 5 and the row keeps 3.
        return new { files, photos, videos, bytes, succeeded, failed = failedRows + failed, skipped };
    }
    /// The device's backup sessions, newest first — one row per session with per-media counters.
    public async Task<object[]> HistoryAsync(string device, int limit, DateTimeOffset? before)
    {
        await using var c = await OpenAsync();
        await using var b = c.CreateCommand();
        // The LEFT JOIN keeps sessions that have no files, so COUNT(f.id) gives 0 for them, and
        // the COALESCEs turn their empty sums into 0.
        b.CommandText = """
            SELECT s.id,s.started,s.completed,s.status,COUNT(f.id),
            COALESCE(SUM(CASE WHEN f.mediaType='photo' THEN 1 ELSE 0 END),0),COALESCE(SUM(CASE WHEN f.mediaType='video' THEN 1 ELSE 0 END),0),COALESCE(SUM(f.size),0),
            COALESCE(SUM(CASE WHEN f.status='completed' THEN 1 ELSE 0 END),0),COALESCE(SUM(CASE WHEN f.status='failed' THEN 1 ELSE 0 END),0),COALESCE(SUM(CASE WHEN f.status='skipped' THEN 1 ELSE 0 END),0)
            FROM Sessions s LEFT JOIN Files f ON f.sessionId=s.id WHERE s.deviceId=$d AND ($b IS NULL OR s.started<$b) GROUP BY s.id ORDER BY s.started DESC LIMIT $l
            """;
        b.Parameters.AddWithValue("$d", device);
        // A null before binds DBNull so "$b IS NULL" passes every row. Passing the last row's
        // started value fetches the next older page, compared as text.
        b.Parameters.AddWithValue("$b", before is { } bf ? bf.ToString("O") : DBNull.Value);
        // Clamped to 1..100; for example 0 becomes 1 and 500 becomes 100.
        b.Parameters.AddWithValue("$l", Math.Clamp(limit, 1, 100));
        var items = new List<object>();
        await using var r = await b.ExecuteReaderAsync();
        while (await r.ReadAsync()) items.Add(new
        {
            id = r.GetString(0),
            started = r.GetString(1),
            completed = r.IsDBNull(2) ? null : r.GetString(2),
            status = r.GetString(3),
            files = r.GetInt32(4),
            photos = r.GetInt32(5),
            videos = r.GetInt32(6),
            bytes = r.GetInt64(7),
            succeeded = r.GetInt32(8),
            failed = r.GetInt32(9),
            skipped = r.GetInt32(10)
        });
        return items.ToArray();
    }
    /// <summary>
    /// Name/id pair for listing paired devices, sorted by name.
    /// </summary>
    public sealed record DeviceRow(string Id, string Name);
    public async Task<List<DeviceRow>> ListDevicesAsync()
    {
        await using var c = await OpenAsync();
        await using var b = c.CreateCommand();
        b.CommandText = "SELECT id,name FROM Devices ORDER BY name";
        var rows = new List<DeviceRow>();
        await using var r = await b.ExecuteReaderAsync();
        while (await r.ReadAsync()) rows.Add(new DeviceRow(r.GetString(0), r.GetString(1)));
        return rows;
    }
    /// <summary>
    /// One summary line per session, carrying the device name rather than its id.
    /// </summary>
    public sealed record SessionRow(string DeviceName, DateTimeOffset Started, string Status, int Files, int Photos, int Videos, long Bytes, int Succeeded, int Failed, int Skipped);
    /// All-device counterpart of HistoryAsync: newest sessions across every device.
    public async Task<List<SessionRow>> RecentSessionsAsync(int limit)
    {
        await using var c = await OpenAsync();
        await using var b = c.CreateCommand();
        // Sessions of revoked devices have no Devices row, so a fixed placeholder name is shown
        // instead. SUM over a comparison counts matches, since SQLite evaluates it to 0 or 1.
        b.CommandText = """
            SELECT COALESCE(d.name,'(삭제된 기기)'),s.started,s.status,COUNT(f.id),
            COALESCE(SUM(f.mediaType='photo'),0),COALESCE(SUM(f.mediaType='video'),0),COALESCE(SUM(f.size),0),
            COALESCE(SUM(f.status='completed'),0),COALESCE(SUM(f.status='failed'),0),COALESCE(SUM(f.status='skipped'),0)
            FROM Sessions s LEFT JOIN Devices d ON d.id=s.deviceId LEFT JOIN Files f ON f.sessionId=s.id
            GROUP BY s.id ORDER BY s.started DESC LIMIT $l
            """;
        // Allows a larger window than HistoryAsync: 1..500.
        b.Parameters.AddWithValue("$l", Math.Clamp(limit, 1, 500));
        var rows = new List<SessionRow>();
        await using var r = await b.ExecuteReaderAsync();
        while (await r.ReadAsync()) rows.Add(new SessionRow(
            r.GetString(0), DateTimeOffset.Parse(r.GetString(1)), r.GetString(2),
            r.GetInt32(3), r.GetInt32(4), r.GetInt32(5), r.GetInt64(6), r.GetInt32(7), r.GetInt32(8), r.GetInt32(9)));
        return rows;
    }
    /// <summary>
    /// Aggregated progress over live sessions; None is the all-zero value returned when no session
    /// qualifies.
    /// </summary>
    public sealed record ActiveTransfer(int Sessions, int FilesDone, int FilesTotal, long BytesDone, long BytesTotal, string DeviceName)
    {
        public static readonly ActiveTransfer None = new(0, 0, 0, 0, 0, "");
    }
    public async Task<ActiveTransfer> ActiveTransferAsync()
    {
        await using var c = await OpenAsync();
        var b = c.CreateCommand();
        var cutoff = DateTimeOffset.UtcNow.AddMinutes(-2).ToString("O");      // a dead client's session must not count forever
        // A session counts only while active and touched recently; lastActivity comes from
        // RecordChunkAsync, and sessions that never received a chunk fall back to their start
        // time.
        b.CommandText = """
            SELECT s.id,COALESCE(d.name,''),s.fileCount,s.totalBytes FROM Sessions s LEFT JOIN Devices d ON d.id=s.deviceId
            WHERE s.status='active' AND COALESCE(s.lastActivity,s.started)>$c
            """;
        b.Parameters.AddWithValue("$c", cutoff);
        var sessions = new List<(string Id, string Device, int Files, long Bytes)>();
        await using (var r = await b.ExecuteReaderAsync())
            while (await r.ReadAsync()) sessions.Add((r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetInt64(3)));
        if (sessions.Count == 0) return ActiveTransfer.None;
        int filesDone = 0, filesTotal = 0; long bytesDone = 0, bytesTotal = 0;
        foreach (var s in sessions)
        {
            // Totals come from what the client declared when starting the session, not from the
            // file rows registered so far.
            filesTotal += s.Files; bytesTotal += s.Bytes;
            b = c.CreateCommand();
            // Partial files count received chunks times chunk size, capped at the file size. With
            // size 10,000,000 and chunkSize 4,194,304, two chunks give 8,388,608 and three give
            // 12,582,912, capped to 10,000,000.
            b.CommandText = """
                SELECT COALESCE(SUM(f.status='completed'),0),
                COALESCE(SUM(CASE WHEN f.status='completed' THEN f.size
                    WHEN f.status='partial' THEN MIN(f.size,(SELECT COUNT(*) FROM Chunks k WHERE k.fileId=f.id)*CAST(f.chunkSize AS INTEGER)) ELSE 0 END),0)
                FROM Files f WHERE f.sessionId=$s
                """;
            b.Parameters.AddWithValue("$s", s.Id);
            await using var r = await b.ExecuteReaderAsync(); await r.ReadAsync();
            filesDone += r.GetInt32(0); bytesDone += r.GetInt64(1);
        }
        // DeviceName is taken from the first session row read; with several live sessions the
        // other devices are not named.
        return new ActiveTransfer(sessions.Count, filesDone, filesTotal, bytesDone, bytesTotal, sessions[0].Device);
    }
    /// <summary>
    /// Finds a resumable upload for the same asset. ORDER BY status DESC puts 'verifying' before
    /// 'partial' alphabetically. The full record is loaded through GetFileAsync.
    /// </summary>
    public async Task<BackupFile?> PartialAssetAsync(string device, ManifestItem i)
    {
        await using var c = await OpenAsync(); await using var b = c.CreateCommand();
        b.CommandText = "SELECT id FROM Files WHERE deviceId=$d AND assetId=$a AND size=$s AND created=$t AND status IN ('partial','verifying') ORDER BY status DESC LIMIT 1"; b.Parameters.AddWithValue("$d", device); b.Parameters.AddWithValue("$a", i.AssetId); b.Parameters.AddWithValue("$s", i.FileSize); b.Parameters.AddWithValue("$t", i.CreatedAt.ToUniversalTime().ToString("O"));
        var id = (string?)await b.ExecuteScalarAsync(); return id is null ? null : await GetFileAsync(id);
    }
    public async Task<bool> ChunkDoneAsync(string id, int idx) { await using var c = await OpenAsync(); await using var b = c.CreateCommand(); b.CommandText = "SELECT 1 FROM Chunks WHERE fileId=$i AND idx=$n"; b.Parameters.AddWithValue("$i", id); b.Parameters.AddWithValue("$n", idx); return await b.ExecuteScalarAsync() is not null; }
    public async Task<int> ChunkCountAsync(string id) { await using var c = await OpenAsync(); await using var b = c.CreateCommand(); b.CommandText = "SELECT COUNT(*) FROM Chunks WHERE fileId=$i"; b.Parameters.AddWithValue("$i", id); return Convert.ToInt32(await b.ExecuteScalarAsync()); }
    /// <summary>
    /// Only chunks recorded with a hash appear; chunks stored without one are absent from the map
    /// rather than mapped to null.
    /// </summary>
    public async Task<Dictionary<int, string>> ChunkHashesAsync(string id)
    {
        await using var c = await OpenAsync(); await using var b = c.CreateCommand();
        b.CommandText = "SELECT idx,sha FROM Chunks WHERE fileId=$i AND sha IS NOT NULL"; b.Parameters.AddWithValue("$i", id);
        var map = new Dictionary<int, string>(); await using var r = await b.ExecuteReaderAsync();
        while (await r.ReadAsync()) map[r.GetInt32(0)] = r.GetString(1);
        return map;
    }
    /// <summary>
    /// With only = null every chunk of the file is removed; otherwise just the listed indexes, and
    /// an empty list deletes nothing. All deletes commit together in one transaction.
    /// </summary>
    public async Task DeleteChunksAsync(string id, IEnumerable<int>? only = null)
    {
        await using var c = await OpenAsync(); await using var tx = (SqliteTransaction)await c.BeginTransactionAsync();
        var b = c.CreateCommand(); b.Transaction = tx;
        if (only is null) { b.CommandText = "DELETE FROM Chunks WHERE fileId=$i"; b.Parameters.AddWithValue("$i", id); await b.ExecuteNonQueryAsync(); }
        else foreach (var n in only) { b = c.CreateCommand(); b.Transaction = tx; b.CommandText = "DELETE FROM Chunks WHERE fileId=$i AND idx=$n"; b.Parameters.AddWithValue("$i", id); b.Parameters.AddWithValue("$n", n); await b.ExecuteNonQueryAsync(); }
        await tx.CommitAsync();
    }
    /// Files still marked as verifying.
    public async Task<List<string>> VerifyingFileIdsAsync()
    {
        // Spans all devices.
        await using var c = await OpenAsync(); await using var b = c.CreateCommand();
        b.CommandText = "SELECT id FROM Files WHERE status='verifying'";
        var ids = new List<string>();
        await using var r = await b.ExecuteReaderAsync();
        while (await r.ReadAsync()) ids.Add(r.GetString(0));
        return ids;
    }
    public async Task<BackupFile?> GetFileAsync(string id)
    {
        // Column order must match the BackupFile constructor's parameter order; the chunks column
        // is not read.
        await using var c = await OpenAsync(); await using var b = c.CreateCommand(); b.CommandText = "SELECT id,sessionId,deviceId,assetId,name,destination,size,created,modified,checksum,status,reason,chunkSize,partial,mediaType FROM Files WHERE id=$i"; b.Parameters.AddWithValue("$i", id);
        await using var r = await b.ExecuteReaderAsync(); return await r.ReadAsync() ? new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetInt64(6), DateTimeOffset.Parse(r.GetString(7)), r.IsDBNull(8) ? null : DateTimeOffset.Parse(r.GetString(8)), r.IsDBNull(9) ? null : r.GetString(9), r.GetString(10), r.GetString(11), r.GetInt32(12), r.GetString(13), r.GetString(14)) : null;
    }
    /// <summary>
    /// Indexes come back in ascending order, one per received chunk.
    /// </summary>
    public async Task<IReadOnlyList<int>> ChunksAsync(string id)
    {
        await using var c = await OpenAsync(); await using var b = c.CreateCommand(); b.CommandText = "SELECT idx FROM Chunks WHERE fileId=$i ORDER BY idx"; b.Parameters.AddWithValue("$i", id);
        var a = new List<int>(); await using var r = await b.ExecuteReaderAsync(); while (await r.ReadAsync()) a.Add(r.GetInt32(0)); return a;
    }
    /// <summary>
    /// Plain INSERT: reusing an existing file id fails on the primary key. CreatedAt is stored in
    /// UTC so CheckAssetAsync and PartialAssetAsync can match it; null ModifiedAt and Checksum
    /// become SQL NULL.
    /// </summary>
    public async Task SaveFileAsync(BackupFile f)
    {
        await using var c = await OpenAsync(); await using var a = c.CreateCommand(); a.CommandText = "INSERT INTO Files(id,sessionId,deviceId,assetId,name,destination,size,created,modified,checksum,status,reason,chunkSize,partial,mediaType) VALUES($i,$s,$d,$a,$n,$dest,$z,$c,$m,$h,$st,$r,$cs,$p,$mt)"; a.Parameters.AddWithValue("$i", f.Id); a.Parameters.AddWithValue("$s", f.SessionId); a.Parameters.AddWithValue("$d", f.DeviceId); a.Parameters.AddWithValue("$a", f.AssetId); a.Parameters.AddWithValue("$n", f.SourceFileName); a.Parameters.AddWithValue("$dest", f.DestinationPath); a.Parameters.AddWithValue("$z", f.FileSize); a.Parameters.AddWithValue("$c", f.CreatedAt.ToUniversalTime().ToString("O")); a.Parameters.AddWithValue("$m", (object?)f.ModifiedAt?.ToString("O") ?? DBNull.Value); a.Parameters.AddWithValue("$h", (object?)f.Checksum ?? DBNull.Value); a.Parameters.AddWithValue("$st", f.Status); a.Parameters.AddWithValue("$r", f.FailureReason); a.Parameters.AddWithValue("$cs", f.ChunkSize); a.Parameters.AddWithValue("$p", f.PartialPath); a.Parameters.AddWithValue("$mt", f.MediaType); await a.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// INSERT OR IGNORE makes a repeated chunk index a no-op that keeps the first row and its hash.
    /// The same batch refreshes the owning session's lastActivity, which keeps it visible to
    /// ActiveTransferAsync.
    /// </summary>
    public async Task RecordChunkAsync(string id, int idx, string? sha = null)
    {
        await using var c = await OpenAsync(); await using var a = c.CreateCommand(); a.CommandText = "INSERT OR IGNORE INTO Chunks(fileId,idx,sha) VALUES($i,$n,$h); UPDATE Sessions SET lastActivity=$t WHERE id=(SELECT sessionId FROM Files WHERE id=$i)"; a.Parameters.AddWithValue("$i", id); a.Parameters.AddWithValue("$n", idx); a.Parameters.AddWithValue("$h", (object?)sha ?? DBNull.Value); a.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O")); await a.ExecuteNonQueryAsync();
    }
    /// <summary>
    /// Status is always overwritten. A null checksum, destination or reason keeps the stored value
    /// through COALESCE, so this method cannot clear those fields to NULL.
    /// </summary>
    public async Task SetFileAsync(string id, string status, string? checksum = null, string? dest = null, string? reason = null)
    {
        await using var c = await OpenAsync(); await using var a = c.CreateCommand(); a.CommandText = "UPDATE Files SET status=$s,checksum=COALESCE($h,checksum),destination=COALESCE($d,destination),reason=COALESCE($r,reason) WHERE id=$i"; a.Parameters.AddWithValue("$s", status); a.Parameters.AddWithValue("$h", (object?)checksum ?? DBNull.Value); a.Parameters.AddWithValue("$d", (object?)dest ?? DBNull.Value); a.Parameters.AddWithValue("$r", (object?)reason ?? DBNull.Value); a.Parameters.AddWithValue("$i", id); await a.ExecuteNonQueryAsync();
    }
}
