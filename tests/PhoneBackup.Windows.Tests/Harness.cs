/*
 * Starts a real server for each test and supplies the HTTP helpers that the test classes import
 * with `using static`. StartAsync opens the BackupStore, loads or creates the ServerIdentity
 * certificates, builds an AppConfig on a probed port and starts Program.CreateServer. RestartAsync
 * replaces only the server, keeping the same store, identity and config. Client pins the server
 * certificate by fingerprint. The static helpers wrap the API's JSON shapes (pairing, sessions,
 * file init, chunk PUT with its headers, completion), so each test reads as a series of phone
 * actions. DisposeAsync stops the server and removes the temporary folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace PhoneBackup.Windows.Tests;

/// <summary>
/// A server built by the start's own Program.CreateServer on free loopback ports, with its store,
/// settings and certificates in a temporary folder, and clients that pin identity.Fingerprint.
/// </summary>
public sealed class Harness : IAsyncDisposable
{
    /// <summary>
    /// A fixed createdAt for every item, so request bodies are repeatable.
    /// </summary>
    public static readonly DateTimeOffset Created = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
    /// <summary>The dated folder that a session started now writes into.</summary>
    public static string Today => DateTime.Now.ToString("yyyy-MM-dd");
    /// <summary>
    /// The store database, certificates and backup root all live under this folder, so deleting it
    /// removes everything a test wrote.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("pb-test").FullName;
    /// <summary>
    /// Config, Store and Identity are set by StartAsync and stay null until it runs.
    /// </summary>
    public AppConfig Config = null!;
    public BackupStore Store = null!;
    public ServerIdentity Identity = null!;
    WebApplication _app = null!;

    public static async Task<Harness> StartAsync()
    {
        var h = new Harness();
        // The store is initialized before any server is built on it.
        h.Store = new BackupStore(Path.Combine(h.Dir, "backup.db"));
        await h.Store.InitializeAsync();
        // The identity is created with the device name "test-pc" and an empty address list.
        h.Identity = ServerIdentity.LoadOrCreate(h.Dir, "test-pc", []);
        // A port found free may be taken before Kestrel binds it: then other ports are tried.
        for (var attempt = 0; ; attempt++)
        {
            // Each attempt takes a new port and a new random "pc-" device id. The filter lets
            // attempts 0 to 4 retry, and the sixth IOException propagates.
            h.Config = new AppConfig("pc-" + Guid.NewGuid(), "test-pc", Path.Combine(h.Dir, "backup"), FreePort());
            try { await h.RestartAsync(); return h; }
            catch (IOException) when (attempt < 5) { }
        }
    }

    /// <summary>
    /// Binding port 0 makes the OS pick a free port, and the listener is stopped again so Kestrel
    /// can take it. Port+1 must also be free, because the plain-HTTP setup listener uses it; if it
    /// is busy, another port is drawn.
    /// </summary>
    static int FreePort()
    {
        while (true)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            try { var next = new TcpListener(IPAddress.Loopback, port + 1); next.Start(); next.Stop(); return port; }
            catch (SocketException) { }
        }
    }

    /// <summary>Stops the running server, if any, and starts a new one on the same data.</summary>
    public async Task RestartAsync()
    {
        // The old server is stopped and disposed first so its ports are released before the new
        // one binds the same Config.Port.
        if (_app is not null) { await _app.StopAsync(); await _app.DisposeAsync(); }
        _app = Program.CreateServer(Config, Store, Identity);
        await _app.StartAsync();
    }

    public HttpClient Client(string? token = null)
    {
        // Chain errors are ignored. The only certificate accepted is one whose SHA-256 over the
        // raw DER, in lower-case hex, equals Identity.Fingerprint. ToLowerInvariant is needed
        // because ToHexString yields upper case.
        var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            cert is not null && Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant() == Identity.Fingerprint };
        // The trailing slash makes relative paths such as "device" resolve under /api/v1/. A path
        // starting with "/" goes to the site root instead.
        var client = new HttpClient(handler) { BaseAddress = new Uri($"https://127.0.0.1:{Config.Port}/api/v1/") };
        if (token is not null) client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return client;
    }

    /// <summary>Pairs as the phone does with a QR code's nonce; returns the token.</summary>
    public async Task<string> PairTokenAsync(string clientId, string name = "Galaxy")
    {
        using var c = Client();
        // The nonce is taken straight from the store, skipping the QR code.
        var nonce = await Store.CreateNonceAsync();
        var request = await Json(await RequestPairAsync(c, nonce, clientId, name));
        var confirm = await Json(await c.PostAsJsonAsync("pair/confirm", new { pairRequestId = request.GetProperty("pairingSessionId").GetString(), pairingNonce = nonce }));
        return confirm.GetProperty("deviceToken").GetString()!;
    }

    public static Task<HttpResponseMessage> RequestPairAsync(HttpClient c, string nonce, string clientId = "phone-1", string name = "Galaxy") =>
        c.PostAsJsonAsync("pair/request", new { pairingNonce = nonce, clientDeviceId = clientId, clientName = name, platform = "android" });

    /// <summary>
    /// A new Guid client id makes each call a distinct device rather than a re-pairing.
    /// </summary>
    public async Task<HttpClient> PhoneAsync(string name = "Galaxy") => Client(await PairTokenAsync(Guid.NewGuid().ToString(), name));

    /// <summary>
    /// This also parses error bodies, which AssertError relies on.
    /// </summary>
    public static async Task<JsonElement> Json(HttpResponseMessage r) => await r.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// By default this is an empty one-file session with a random clientSessionId.
    /// </summary>
    public static async Task<string> SessionAsync(HttpClient phone, long totalBytes = 0, int files = 1) =>
        (await Json(await phone.PostAsJsonAsync("backup/session", new { clientSessionId = Guid.NewGuid().ToString(), totalFiles = files, totalBytes }))).GetProperty("sessionId").GetString()!;

    /// <summary>
    /// relativePath repeats the file name. With checksum and modifiedAt left null, the server gets
    /// no manifest checksum or source timestamp.
    /// </summary>
    public static object Item(string assetId, long size, string name = "photo.jpg", string mediaType = "photo", string? checksum = null, DateTimeOffset? modifiedAt = null) =>
        new { assetId, fileName = name, relativePath = name, fileSize = size, mimeType = "image/jpeg", mediaType, createdAt = Created, modifiedAt, checksum, platform = "android", resourceRole = "original" };

    /// <summary>
    /// The default chunk size matches the 4194304-byte grid that UploadAsync slices on.
    /// </summary>
    public static Task<HttpResponseMessage> InitAsync(HttpClient phone, string sessionId, object item, int chunkSize = 4194304) =>
        phone.PostAsJsonAsync("files/init", new { sessionId, item, chunkSizeBytes = chunkSize });

    public static Task<HttpResponseMessage> PutChunkAsync(HttpClient phone, string fileId, int index, byte[] data, long offset, string? checksum = null)
    {
        var content = new ByteArrayContent(data);
        var request = new HttpRequestMessage(HttpMethod.Put, $"files/{fileId}/chunks/{index}") { Content = content };
        // The server checks this offset against index × chunk size.
        request.Headers.Add("X-Chunk-Offset", offset.ToString());
        if (checksum is not null) request.Headers.Add("X-Chunk-Checksum", checksum);
        return phone.SendAsync(request);
    }

    /// <summary>Inits a file and sends the chunks named (all by default) in 4 MiB chunks; returns its id.</summary>
    public static async Task<string> UploadAsync(HttpClient phone, string sessionId, byte[] data, string assetId, string name = "photo.jpg", string mediaType = "photo", int[]? only = null, string? checksum = null)
    {
        const int chunk = 4194304;
        var id = (await Json(await InitAsync(phone, sessionId, Item(assetId, data.Length, name, mediaType, checksum)))).GetProperty("serverFileId").GetString()!;
        // For 5,000,000 bytes: i=0 sends [0, 4194304), i=1 sends [4194304, 5000000), and i=2 stops
        // the loop. Empty data sends nothing. Every chunk that is sent must answer 200.
        for (var i = 0; i * chunk < data.Length; i++)
            if (only is null || only.Contains(i))
                Assert.Equal(HttpStatusCode.OK, (await PutChunkAsync(phone, id, i, data[(i * chunk)..Math.Min(data.Length, (i + 1) * chunk)], (long)i * chunk)).StatusCode);
        return id;
    }

    /// <summary>
    /// The same seed gives the same bytes, so tests pass different seeds to get distinct files.
    /// </summary>
    public static byte[] Bytes(int length, int seed = 1) { var b = new byte[length]; new Random(seed).NextBytes(b); return b; }

    /// <summary>
    /// The empty default checksum completes without a manifest check, as the tests that omit it
    /// show.
    /// </summary>
    public static Task<HttpResponseMessage> CompleteAsync(HttpClient phone, string fileId, string checksum = "") =>
        phone.PostAsJsonAsync($"files/{fileId}/complete", new { checksum });

    public static async Task AssertError(HttpResponseMessage r, HttpStatusCode status, string code)
    {
        Assert.Equal(status, r.StatusCode);
        Assert.Equal(code, (await Json(r)).GetProperty("error").GetProperty("code").GetString());
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync(); await _app.DisposeAsync();
        // Failing to delete the folder is ignored, so cleanup cannot fail the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
