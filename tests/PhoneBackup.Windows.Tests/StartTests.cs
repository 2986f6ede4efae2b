/*
 * Checks the server's unpaired surface and its certificates: the health answer, refusal of
 * requests without a valid token, and ServerIdentity keeping or reissuing its leaf certificate
 * across loads of one folder.
 */
using System.Net;
using System.Net.Http.Json;
using static PhoneBackup.Windows.Tests.Harness;

namespace PhoneBackup.Windows.Tests;

public sealed class StartTests
{
    [Fact]
    public async Task Health_answers_with_this_pc()
    {
        await using var h = await StartAsync();
        using var c = h.Client();
        var body = await Json(await c.GetAsync("health"));
        Assert.Equal("ok", body.GetProperty("status").GetString());
        // The id matches the random "pc-" id that StartAsync put into the config.
        Assert.Equal(h.Config.DeviceId, body.GetProperty("deviceId").GetString());
        Assert.Equal("test-pc", body.GetProperty("deviceName").GetString());
    }

    [Fact]
    public async Task Device_without_token_is_refused()
    {
        await using var h = await StartAsync();
        using var c = h.Client();
        await AssertError(await c.GetAsync("device"), HttpStatusCode.Unauthorized, "AUTH_FAILED");
        using var wrong = h.Client("not-a-token");
        // A missing token and an unknown one get the same 401 code.
        await AssertError(await wrong.GetAsync("device"), HttpStatusCode.Unauthorized, "AUTH_FAILED");
    }

    [Fact]
    public void Server_certificate_is_reused_and_reissued_when_addresses_change()
    {
        var dir = Directory.CreateTempSubdirectory("pb-id").FullName;
        try
        {
            var first = ServerIdentity.LoadOrCreate(dir, "pc", [IPAddress.Parse("192.0.2.10")]);
            var again = ServerIdentity.LoadOrCreate(dir, "pc", [IPAddress.Parse("192.0.2.10")]);
            // The same name and addresses reload the stored certificate instead of issuing a new
            // one.
            Assert.Equal(first.Fingerprint, again.Fingerprint);
            var moved = ServerIdentity.LoadOrCreate(dir, "pc", [IPAddress.Parse("192.0.2.20")]);
            // A changed address set reissues the leaf certificate but keeps the CA, which signs
            // the new leaf.
            Assert.NotEqual(first.Fingerprint, moved.Fingerprint);
            Assert.Equal(first.CaFingerprint, moved.CaFingerprint);
            Assert.Equal(moved.CertificateAuthority.Subject, moved.Certificate.Issuer);
        }
        finally { Directory.Delete(dir, true); }
    }
}
