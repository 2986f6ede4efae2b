/*
 * Drives the phone API end to end, one fresh Harness server per test. Tests pair phones to get
 * bearer-token clients, then check both success bodies and the error envelope (HTTP status plus
 * error.code) through AssertError. Direct BackupStore calls read the server's database to confirm
 * what the responses imply, such as which chunks were stored or why a file failed. Nothing is
 * shared between tests: each `await using` stops its server and deletes its temporary folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using static PhoneBackup.Windows.Tests.Harness;

namespace PhoneBackup.Windows.Tests;

/// <summary>The phone API's jobs through the server that the start builds, and the rules under them.</summary>
public sealed class ApiTests
{
    [Fact]
    public async Task Pairing_gives_a_token_once_per_nonce()
    {
        await using var h = await StartAsync();
        using var c = h.Client();
        // This first pairing uses client id "phone-1". That is also the default client id of
        // RequestPairAsync below, so the later request re-pairs the same phone.
        var old = await h.PairTokenAsync("phone-1");
        using var phone = h.Client(old);
        Assert.Equal(HttpStatusCode.OK, (await phone.GetAsync("device")).StatusCode);
        // A fresh nonce from the store stands in for the one a QR code would carry.
        var used = await h.Store.CreateNonceAsync();
        var id = (await Json(await RequestPairAsync(c, used))).GetProperty("pairingSessionId").GetString();
        // Re-pairing the same phone replaces its token.
        await c.PostAsJsonAsync("pair/confirm", new { pairRequestId = id, pairingNonce = used });
        // Confirming the re-pairing revokes the token issued earlier, so the old client is now
        // refused.
        await AssertError(await phone.GetAsync("device"), HttpStatusCode.Unauthorized, "AUTH_FAILED");
        // The nonce was consumed by the confirm above. Reusing it is PAIRING_INVALID (400), not
        // expired.
        await AssertError(await RequestPairAsync(c, used), HttpStatusCode.BadRequest, "PAIRING_INVALID");
        // A pairing request that has already been confirmed cannot be confirmed a second time.
        await AssertError(await c.PostAsJsonAsync("pair/confirm", new { pairRequestId = id, pairingNonce = used }), HttpStatusCode.BadRequest, "PAIRING_INVALID");
        // A nonce the store never issued answers 410 Gone with PAIRING_EXPIRED, which is a
        // different code from a used nonce.
        await AssertError(await RequestPairAsync(c, "unknown"), HttpStatusCode.Gone, "PAIRING_EXPIRED");
    }

    [Fact]
    public async Task Device_names_the_pc_and_unpairs_itself()
    {
        await using var h = await StartAsync();
        using var phone = await h.PhoneAsync();
        var device = await Json(await phone.GetAsync("device"));
        Assert.Equal("test-pc", device.GetProperty("deviceName").GetString());
        // The reported chunk limit of 33554432 bytes is eight times the 4194304-byte chunks that
        // the Harness sends.
        Assert.Equal(33554432, device.GetProperty("limits").GetProperty("maxChunkBytes").GetInt32());
        Assert.True(device.GetProperty("freeBytes").GetInt64() > 0);
        // DELETE on device both revokes the caller's token and removes the device record. With
        // only one phone paired, the store's list ends up empty.
        Assert.Equal(HttpStatusCode.OK, (await phone.DeleteAsync("device")).StatusCode);
        await AssertError(await phone.GetAsync("device"), HttpStatusCode.Unauthorized, "AUTH_FAILED");
        Assert.Empty(await h.Store.ListDevicesAsync());
    }

    [Fact]
    public async Task Session_starts_resumes_and_checks_totals_and_space()
    {
        await using var h = await StartAsync();
        using var phone = await h.PhoneAsync();
        // Each start reuses the paired phone. Only clientSessionId and the two totals vary.
        Task<HttpResponseMessage> Start(string client, int files, long bytes) => phone.PostAsJsonAsync("backup/session", new { clientSessionId = client, totalFiles = files, totalBytes = bytes });
        var first = await Json(await Start("s1", 1, 10));
        // Repeating a clientSessionId returns the same sessionId instead of a new one, and the
        // repeat is flagged uncertain.
        var again = await Json(await Start("s1", 1, 10));
        Assert.Equal(first.GetProperty("sessionId").GetString(), again.GetProperty("sessionId").GetString());
        Assert.True(again.GetProperty("uncertain").GetBoolean());
        // Negative totals are refused with CHUNK_UPLOAD_FAILED, which this API also uses as its
        // general bad-request code.
        await AssertError(await Start("s2", -1, 10), HttpStatusCode.BadRequest, "CHUNK_UPLOAD_FAILED");
        await AssertError(await Start("s3", 1, -1), HttpStatusCode.BadRequest, "CHUNK_UPLOAD_FAILED");
        // A total of long.MaxValue / 2 bytes exceeds the free space. This is caught at session
        // start (409 DISK_FULL), before any data is sent.
        await AssertError(await Start("s4", 1, long.MaxValue / 2), HttpStatusCode.Conflict, "DISK_FULL");
    }

    [Fact]
    public async Task Check_tells_new_files_from_backed_up_ones()
    {
        await using var h = await StartAsync();
        using var phone = await h.PhoneAsync();
        // The check posts one item, asset "a1" with 10 bytes, and returns its status.
        async Task<string?> Check() => (await Json(await phone.PostAsJsonAsync("files/check", new { items = new[] { Item("a1", 10) } })))
            .GetProperty("results")[0].GetProperty("status").GetString();
        Assert.Equal("missing", await Check());
        // All 10 bytes fit in one chunk and are sent, but without completion the file only counts
        // as partial.
        var id = await UploadAsync(phone, await SessionAsync(phone, 10), Bytes(10), "a1");
        Assert.Equal("partial", await Check());
        await CompleteAsync(phone, id);
        Assert.Equal("exists", await Check());
        // A batch of 1001 items is refused whole with 413 rather than answered in part.
        var many = Enumerable.Range(0, 1001).Select(i => Item("x" + i, 1)).ToArray();
        await AssertError(await phone.PostAsJsonAsync("files/check", new { items = many }), HttpStatusCode.RequestEntityTooLarge, "PAYLOAD_TOO_LARGE");
    }

    [Fact]
    public async Task Chunks_must_fit_the_grid_checksum_and_owner()
    {
        await using var h = await StartAsync();
        using var phone = await h.PhoneAsync();
        using var other = await h.PhoneAsync("Other");
        // A 5,000,000-byte file splits on the 4194304-byte grid into chunk 0 (4194304 bytes) and
        // chunk 1 (805696 bytes).
        var data = Bytes(5_000_000);
        // Passing `only: []` inits the file without sending any chunk.
        var id = await UploadAsync(phone, await SessionAsync(phone, data.Length), data, "a1", only: []);
        var first = data[..4194304];
        // Chunk 0 must start at offset 0. An offset of 1 is off the grid.
        await AssertError(await PutChunkAsync(phone, id, 0, first, 1), HttpStatusCode.BadRequest, "CHUNK_UPLOAD_FAILED");
        // A short chunk is refused at index 0, since this file has a later chunk.
        await AssertError(await PutChunkAsync(phone, id, 0, first[..1000], 0), HttpStatusCode.BadRequest, "CHUNK_UPLOAD_FAILED");
        // Index 2 at offset 8388608 lies past the end of a 5,000,000-byte file, which has only
        // chunks 0 and 1.
        await AssertError(await PutChunkAsync(phone, id, 2, first, 8388608), HttpStatusCode.BadRequest, "CHUNK_UPLOAD_FAILED");
        // The checksum header must match the SHA-256 of the body. Here it is 64 'a' characters,
        // which do not match.
        await AssertError(await PutChunkAsync(phone, id, 0, first, 0, new string('a', 64)), HttpStatusCode.BadRequest, "CHUNK_UPLOAD_FAILED");
        // None of the refused writes left a chunk recorded.
        Assert.Empty(await h.Store.ChunksAsync(id));
        // A different paired phone cannot write into this phone's file. It gets the same 400 code
        // as malformed input.
        await AssertError(await PutChunkAsync(other, id, 0, first, 0), HttpStatusCode.BadRequest, "CHUNK_UPLOAD_FAILED");
        // Convert.ToHexString yields upper case, and the header is accepted as such.
        var sha = Convert.ToHexString(SHA256.HashData(first));
        Assert.Equal(1, (await Json(await PutChunkAsync(phone, id, 0, first, 0, sha))).GetProperty("received").GetInt32());
        // Resending an already stored chunk is accepted again, but the store below still lists it
        // only once.
        Assert.True((await Json(await PutChunkAsync(phone, id, 0, first, 0, sha))).GetProperty("stored").GetBoolean());
        Assert.Equal([0], await h.Store.ChunksAsync(id));
        // A file cannot complete before all its chunks are stored.
        await AssertError(await CompleteAsync(phone, id), HttpStatusCode.BadRequest, "CHUNK_UPLOAD_FAILED");
    }

    [Fact]
    public async Task Interrupted_upload_resumes_and_a_changed_source_starts_afresh()
    {
        await using var h = await StartAsync();
        using var phone = await h.PhoneAsync();
        var session = await SessionAsync(phone, 5_000_000);
        var data = Bytes(5_000_000);
        // The source timestamp is fixed one day back, so the later shift of one hour is the only
        // thing that differs.
        var taken = DateTimeOffset.UtcNow.AddDays(-1);
        var id = (await Json(await InitAsync(phone, session, Item("a1", data.Length, modifiedAt: taken)))).GetProperty("serverFileId").GetString()!;
        // Only chunk 1 is sent: 805696 bytes at offset 4194304.
        await PutChunkAsync(phone, id, 1, data[4194304..], 4194304);
        var resumed = await Json(await InitAsync(phone, session, Item("a1", data.Length, modifiedAt: taken)));
        Assert.Equal(id, resumed.GetProperty("serverFileId").GetString());
        // Re-init with the identical item resumes the same file and reports chunk 1 as already
        // held, so only chunk 0 remains to send.
        Assert.Equal([1], resumed.GetProperty("uploadedChunks").EnumerateArray().Select(e => e.GetInt32()));
        // A modifiedAt one hour later counts as a changed source. A new file id is issued, and the
        // old record fails with SOURCE_CHANGED.
        var fresh = await Json(await InitAsync(phone, session, Item("a1", data.Length, modifiedAt: taken.AddHours(1))));
        Assert.NotEqual(id, fresh.GetProperty("serverFileId").GetString());
        Assert.Equal("new", fresh.GetProperty("status").GetString());
        Assert.Equal("SOURCE_CHANGED", (await h.Store.GetFileAsync(id))!.FailureReason);
        // The old upload's name was freed, so the new one takes it again.
        Assert.Equal(["photo.jpg.partial", "photo.jpg.reserve"], Directory.GetFiles(Path.Combine(h.Config.BackupRoot, Today)).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Finished_session_is_counted_and_listed_in_history()
    {
        await using var h = await StartAsync();
        using var phone = await h.PhoneAsync();
        // An earlier session, left unfinished, so that history ordering can be checked.
        var earlier = await SessionAsync(phone);
        // Two files totalling 30 bytes: a 10-byte photo and a 20-byte video.
        var session = await SessionAsync(phone, 30, 2);
        await CompleteAsync(phone, await UploadAsync(phone, session, Bytes(10), "p1", "p.jpg"));
        await CompleteAsync(phone, await UploadAsync(phone, session, Bytes(20), "v1", "v.mp4", "video"));
        // The phone reports one failure of its own. The manifest takes `failed` from that count
        // while `succeeded` counts the two completed files.
        var manifest = (await Json(await phone.PostAsJsonAsync($"backup/session/{session}/complete", new { failedCount = 1 }))).GetProperty("manifest");
        Assert.Equal((2, 1, 1, 30L, 2, 1), (manifest.GetProperty("files").GetInt32(), manifest.GetProperty("photos").GetInt32(), manifest.GetProperty("videos").GetInt32(),
            manifest.GetProperty("bytes").GetInt64(), manifest.GetProperty("succeeded").GetInt32(), manifest.GetProperty("failed").GetInt32()));
        var items = (await Json(await phone.GetAsync("backup/history?limit=10"))).GetProperty("items");
        // History lists sessions newest first and includes the unfinished earlier one.
        Assert.Equal([session, earlier], items.EnumerateArray().Select(i => i.GetProperty("id").GetString()));
        Assert.Equal("completed", items[0].GetProperty("status").GetString());
        Assert.Equal(30, items[0].GetProperty("bytes").GetInt64());
        Assert.Equal(1, items[0].GetProperty("videos").GetInt32());
        using var other = await h.PhoneAsync("Other");
        // Another phone cannot complete a session it does not own.
        await AssertError(await other.PostAsJsonAsync($"backup/session/{session}/complete", new { }), HttpStatusCode.BadRequest, "CHUNK_UPLOAD_FAILED");
    }
}
