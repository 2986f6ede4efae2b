/*
 * Checks what the desktop window reads and the naming rules. Covered here are the store queries
 * behind the dashboard, Api's static helpers for safe, unique names kept inside the backup root,
 * and the settings file written by AppConfig. The dashboard test drives a real upload through a
 * Harness and reads the store between steps. The other two tests work in their own temporary
 * folders and delete them in finally.
 */
using static PhoneBackup.Windows.Tests.Harness;

namespace PhoneBackup.Windows.Tests;

/// <summary>What the window reads (the dashboard's figures, the settings) and the naming rules.</summary>
public sealed class DesktopTests
{
    [Fact]
    public async Task Dashboard_shows_the_transfer_and_then_the_finished_session()
    {
        await using var h = await StartAsync();
        using var phone = await h.PhoneAsync("Pixel");
        var session = await SessionAsync(phone, 5_000_000);
        var data = Bytes(5_000_000);
        // Only chunk 0 is sent, so 4194304 of 5,000,000 bytes are stored.
        var id = await UploadAsync(phone, session, data, "a1", only: [0]);
        var active = await h.Store.ActiveTransferAsync();
        // BytesDone counts stored chunk bytes, while FilesDone counts only completed files, which
        // is why it is still 0.
        Assert.Equal((1, "Pixel", 0, 1, 4194304L, 5_000_000L), (active.Sessions, active.DeviceName, active.FilesDone, active.FilesTotal, active.BytesDone, active.BytesTotal));
        await PutChunkAsync(phone, id, 1, data[4194304..], 4194304);
        await CompleteAsync(phone, id);
        // The session is closed with an empty JSON body, so no failedCount is given.
        await phone.PostAsync($"backup/session/{session}/complete", new StringContent("{}", null, "application/json"));
        // A completed session drops out of the active transfer.
        Assert.Equal(0, (await h.Store.ActiveTransferAsync()).Sessions);
        var recent = Assert.Single(await h.Store.RecentSessionsAsync(5));
        Assert.Equal(("Pixel", "completed", 1, 1, 5_000_000L, 1), (recent.DeviceName, recent.Status, recent.Files, recent.Photos, recent.Bytes, recent.Succeeded));
        Assert.Equal("Pixel", Assert.Single(await h.Store.ListDevicesAsync()).Name);
    }

    [Fact]
    public async Task Names_are_made_safe_unique_and_kept_inside_the_backup_folder()
    {
        // Each of <, > and ? becomes an underscore while the extension is kept.
        Assert.Equal("a_b_c_.jpg", Api.SafeName("a<b>c?.jpg"));
        // A name that is only dots falls back to "unnamed".
        Assert.Equal("unnamed", Api.SafeName(".."));
        // Surrounding spaces and a trailing dot are trimmed.
        Assert.Equal("x", Api.SafeName(" x. "));
        var dir = Directory.CreateTempSubdirectory("pb-names").FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "a.jpg"), "");
            File.WriteAllText(Path.Combine(dir, "b.jpg.partial"), "");
            // The numeric suffix goes before the extension.
            Assert.Equal(Path.Combine(dir, "a_1.jpg"), Api.ReserveName(dir, "a.jpg"));
            // A leftover ".partial" file also blocks its final name.
            Assert.Equal(Path.Combine(dir, "b_1.jpg"), Api.ReserveName(dir, "b.jpg"));
            // A reserved name is taken until its upload ends.
            Assert.Equal(Path.Combine(dir, "b_2.jpg"), Api.ReserveName(dir, "b.jpg"));
            // A folder that can't take the marker fails at once instead of trying suffixes forever.
            await Assert.ThrowsAsync<DirectoryNotFoundException>(() => Task.Run(() => Api.ReserveName(Path.Combine(dir, "gone"), "c.jpg")).WaitAsync(TimeSpan.FromSeconds(5)));
            // A subfolder of the root passes without throwing.
            Api.EnsureInside(dir, Path.Combine(dir, "2026-01-02"));
            // A path escaping through ".." is refused with an ApiException carrying status 400.
            Assert.Equal(400, Assert.Throws<ApiException>(() => Api.EnsureInside(dir, Path.Combine(dir, "..", "elsewhere"))).Status);
            // A sibling folder whose path merely starts with the root's text is still outside, so
            // a plain string-prefix test would not be enough.
            Assert.Throws<ApiException>(() => Api.EnsureInside(dir, dir + "2"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Settings_are_written_on_first_run_and_kept()
    {
        var dir = Directory.CreateTempSubdirectory("pb-config").FullName;
        try
        {
            var path = Path.Combine(dir, "data", "settings.json");
            // Loading from a missing path creates the "data" folder and writes the defaults.
            var first = await AppConfig.LoadAsync(path);
            Assert.True(File.Exists(path));
            Assert.Equal(47832, first.Port);
            Assert.True(first.AutoSyncEnabled);
            first.AutoSyncEnabled = false; first.DeviceName = "Study PC"; first.BackupRoot = Path.Combine(dir, "photos");
            await first.SaveAsync(path);
            var again = await AppConfig.LoadAsync(path);
            // DeviceId is generated once on first run and survives the reload unchanged.
            Assert.Equal((first.DeviceId, false, "Study PC", Path.Combine(dir, "photos")), (again.DeviceId, again.AutoSyncEnabled, again.DeviceName, again.BackupRoot));
        }
        finally { Directory.Delete(dir, true); }
    }
}
