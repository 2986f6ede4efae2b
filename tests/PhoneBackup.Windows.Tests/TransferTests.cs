/*
 * Follows files from their last chunk to the dated folder. The tests cover completion with and
 * without a manifest checksum, recovery after a chunk is damaged on disk, a backup root changed
 * mid-upload, a file left verifying across a restart, live progress events, and control commands
 * relayed through the phone's status report. Each test uses its own Harness and confirms against
 * the store or the disk what the API answered.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using static PhoneBackup.Windows.Tests.Harness;

namespace PhoneBackup.Windows.Tests;

/// <summary>Completion and verification (FileVerifier), live progress (TransferEvents) and control.</summary>
public sealed class TransferTests
{
    [Fact]
    public async Task Uploaded_file_ends_in_the_dated_folder()
    {
        await using var h = await StartAsync();
        using var phone = await h.PhoneAsync();
        var data = Bytes(5_000_000);
        var sha = SHA256.HashData(data);
        // The manifest's checksum is upper case: it is compared without regard to case.
        var id = await UploadAsync(phone, await SessionAsync(phone, data.Length), data, "a1", "IMG_1.jpg", checksum: Convert.ToHexString(sha));
        var done = await Json(await CompleteAsync(phone, id));
        // destinationPath is relative to BackupRoot.
        Assert.Equal(Path.Combine(Today, "IMG_1.jpg"), done.GetProperty("destinationPath").GetString());
        var folder = Path.Combine(h.Config.BackupRoot, Today);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, "IMG_1.jpg")));
        // No ".partial" or reservation file is left beside the result.
        Assert.Equal(["IMG_1.jpg"], Directory.GetFiles(folder).Select(Path.GetFileName));
        var status = await Json(await phone.GetAsync($"files/{id}/status"));
        Assert.Equal("completed", status.GetProperty("status").GetString());
        Assert.Equal(Path.Combine(Today, "IMG_1.jpg"), status.GetProperty("destinationPath").GetString());
        // The stored checksum is lower-case hex.
        Assert.Equal(Convert.ToHexString(sha).ToLowerInvariant(), (await h.Store.GetFileAsync(id))!.Checksum);
    }

    [Fact]
    public async Task Checksum_mismatch_fails_the_file_and_frees_its_name()
    {
        await using var h = await StartAsync();
        using var phone = await h.PhoneAsync();
        var id = await UploadAsync(phone, await SessionAsync(phone, 10), Bytes(10), "a1", "x.jpg");
        // 64 zeros do not match, so the answer is 422 CHECKSUM_FAILED.
        await AssertError(await CompleteAsync(phone, id, new string('0', 64)), (HttpStatusCode)422, "CHECKSUM_FAILED");
        var status = await Json(await phone.GetAsync($"files/{id}/status"));
        Assert.Equal("failed", status.GetProperty("status").GetString());
        Assert.Equal("CHECKSUM_FAILED", status.GetProperty("failureReason").GetString());
        // The dated folder is left empty: the partial data and the reservation are both removed,
        // so the name is free again.
        Assert.Empty(Directory.GetFiles(Path.Combine(h.Config.BackupRoot, Today)));
    }

    [Fact]
    public async Task Chunk_damaged_on_disk_is_sent_again()
    {
        await using var h = await StartAsync();
        using var phone = await h.PhoneAsync();
        var session = await SessionAsync(phone, 5_000_000);
        var data = Bytes(5_000_000);
        var id = await UploadAsync(phone, session, data, "a1", "v.mp4", "video");
        var partial = Path.Combine(h.Config.BackupRoot, Today, "v.mp4.partial");
        // XOR with 0xFF changes the byte at offset 100, inside chunk 0, so it is certain to differ
        // from what was sent.
        await using (var fs = File.OpenWrite(partial)) { fs.Position = 100; fs.WriteByte((byte)(data[100] ^ 0xFF)); }
        // The damage is caught even though no file checksum was given.
        await AssertError(await CompleteAsync(phone, id), (HttpStatusCode)422, "CHECKSUM_FAILED");
        var init = await Json(await InitAsync(phone, session, Item("a1", data.Length, "v.mp4", "video")));
        Assert.Equal(id, init.GetProperty("serverFileId").GetString());
        // Only chunk 1 is still counted as held. Chunk 0 has to be sent again under the same file
        // id.
        Assert.Equal([1], init.GetProperty("uploadedChunks").EnumerateArray().Select(e => e.GetInt32()));
        Assert.Equal(HttpStatusCode.OK, (await PutChunkAsync(phone, id, 0, data[..4194304], 0)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await CompleteAsync(phone, id)).StatusCode);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(h.Config.BackupRoot, Today, "v.mp4")));
    }

    [Fact]
    public async Task Upload_lands_where_init_reserved_it_after_the_folder_changes()
    {
        await using var h = await StartAsync();
        using var phone = await h.PhoneAsync();
        var data = Bytes(5_000_000);
        var id = await UploadAsync(phone, await SessionAsync(phone, data.Length), data, "a1", only: [0]);
        var reserved = Path.Combine(h.Config.BackupRoot, Today, "photo.jpg");
        // The root is moved after init, while chunk 1 and completion are still pending.
        h.Config.BackupRoot = Path.Combine(h.Dir, "moved");
        Assert.Equal(HttpStatusCode.OK, (await PutChunkAsync(phone, id, 1, data[4194304..], 4194304)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await CompleteAsync(phone, id)).StatusCode);
        Assert.Equal("completed", (await h.Store.GetFileAsync(id))!.Status);
        Assert.Equal(data, File.ReadAllBytes(reserved));
        Assert.Equal(["photo.jpg"], Directory.GetFiles(Path.GetDirectoryName(reserved)!).Select(Path.GetFileName));
    }

    [Fact]
    public async Task File_left_verifying_is_completed_after_a_new_start()
    {
        await using var h = await StartAsync();
        using var phone = await h.PhoneAsync();
        var id = await UploadAsync(phone, await SessionAsync(phone, 10), Bytes(10), "a1");
        // The file is forced into the state a server stopped mid-verification would leave.
        await h.Store.SetFileAsync(id, "verifying");
        await h.RestartAsync();
        // Polls for up to 100 × 100 ms, since the restart finishes the file in the background.
        for (var i = 0; i < 100 && (await h.Store.GetFileAsync(id))!.Status == "verifying"; i++) await Task.Delay(100);
        Assert.Equal("completed", (await h.Store.GetFileAsync(id))!.Status);
        Assert.True(File.Exists(Path.Combine(h.Config.BackupRoot, Today, "photo.jpg")));
    }

    [Fact]
    public async Task Chunk_progress_arrives_on_the_event_stream()
    {
        await using var h = await StartAsync();
        using var phone = await h.PhoneAsync();
        var session = await SessionAsync(phone, 1000);
        // ResponseHeadersRead lets the stream open without waiting for a body that never ends.
        var events = phone.GetAsync("events", HttpCompletionOption.ResponseHeadersRead);
        var ids = new List<string>();
        // The stream's headers come with its first event, so small files are sent until one does.
        for (var i = 0; !events.IsCompleted && i < 50; i++)
        {
            // A distinct seed and asset id make each file new.
            ids.Add(await UploadAsync(phone, session, Bytes(10, i), "e" + i));
            await Task.WhenAny(events, Task.Delay(100));
        }
        using var response = await events;
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        Assert.Equal("event: ChunkCompleted", await reader.ReadLineAsync());
        // Server-sent events follow an "event:" line with a "data:" line holding JSON.
        var data = JsonDocument.Parse((await reader.ReadLineAsync())!["data: ".Length..]).RootElement;
        Assert.Contains(data.GetProperty("serverFileId").GetString(), ids);
    }

    [Fact]
    public async Task Control_commands_reach_the_reporting_phone_once()
    {
        await using var h = await StartAsync();
        using var phone = await h.PhoneAsync();
        using var idle = await h.PhoneAsync();
        async Task<JsonElement> Report(HttpClient c, string runId, bool syncing) => await Json(await c.PostAsJsonAsync("control/status", new { runId, syncing }));
        async Task<string?> Command(HttpClient c, string runId, bool syncing) => (await Report(c, runId, syncing)).GetProperty("command").GetString();
        var first = await Report(phone, "run-1", true);
        // enabled reflects AutoSyncEnabled, which is still on at this point.
        Assert.True(first.GetProperty("enabled").GetBoolean());
        Assert.Equal(JsonValueKind.Null, first.GetProperty("command").ValueKind);
        // Send returns 1 while only this phone has reported.
        Assert.Equal(1, TransferControl.Send("pause"));
        Assert.Equal("pause", await Command(phone, "run-1", true));
        // A command is handed out once; the next report gets null.
        Assert.Null(await Command(phone, "run-1", true));
        // A command queued for an earlier run is dropped when a new run reports.
        TransferControl.Send("stop");
        Assert.Null(await Command(phone, "run-2", true));
        // Stopping sync (auto-sync turned off) skips a phone that is not syncing.
        await Report(idle, "run-x", false);
        h.Config.AutoSyncEnabled = false;
        TransferControl.Send("stop", syncOnly: true);
        Assert.Null(await Command(idle, "run-x", false));
        var stopped = await Report(phone, "run-2", true);
        // The stop is still delivered to the phone that reported syncing, and enabled now reads
        // false.
        Assert.Equal("stop", stopped.GetProperty("command").GetString());
        Assert.False(stopped.GetProperty("enabled").GetBoolean());
    }
}
