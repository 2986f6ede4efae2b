using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Channels;
using Makaretu.Dns;
using System.Windows.Forms;

namespace PhoneBackup.Windows;

public sealed record BackupFile(
    string Id, string SessionId, string DeviceId, string AssetId, string SourceFileName,
    string DestinationPath, long FileSize, DateTimeOffset CreatedAt, DateTimeOffset? ModifiedAt,
    string? Checksum, string Status, string? FailureReason, int ChunkSize, string? PartialPath, string? MediaType);

internal static class NativeMethods {
    internal const uint EsContinuous = 0x80000000; internal const uint EsSystemRequired = 0x00000001;
    [DllImport("kernel32.dll")] internal static extern bool AttachConsole(int processId);
    [DllImport("kernel32.dll")] internal static extern uint SetThreadExecutionState(uint flags);
    [DllImport("user32.dll")] internal static extern bool DestroyIcon(nint handle);
    /// <summary>
    /// Passing EsContinuous alone clears the system-required request and allows sleep again.
    /// </summary>
    internal static void PreventSleep(bool prevent) => SetThreadExecutionState(prevent ? EsContinuous | EsSystemRequired : EsContinuous);
}

public sealed class ServerIdentity {
    public required X509Certificate2 Certificate { get; init; }
    public required X509Certificate2 CertificateAuthority { get; init; }
    public required string Fingerprint { get; init; }
    public required string CaFingerprint { get; init; }
    public static ServerIdentity LoadOrCreate(string root, string name, IEnumerable<IPAddress> addresses, X509KeyStorageFlags serverKeyStorageFlags = X509KeyStorageFlags.UserKeySet) {
        Directory.CreateDirectory(root);
        var secret = ReadSecret(root);
        var caPath = Path.Combine(root, "root-ca.pfx");
        X509Certificate2 ca;
        if (File.Exists(caPath)) {
            ca = new X509Certificate2(caPath, secret, X509KeyStorageFlags.EphemeralKeySet);
        } else {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=Phone Backup Local CA (" + name + ")", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(10));
            var caBytes = created.Export(X509ContentType.Pfx, secret);
            File.WriteAllBytes(caPath, caBytes);
            ca = new X509Certificate2(caBytes, secret, X509KeyStorageFlags.EphemeralKeySet);
        }
        var names = addresses.Append(IPAddress.Loopback).Distinct().OrderBy(a => a.ToString(), StringComparer.Ordinal).ToArray();
        var sanSignature = string.Join(Environment.NewLine, names.Select(a => a.ToString()));
        var serverPath = Path.Combine(root, "server.pfx");
        var sanPath = Path.Combine(root, "server-san.txt");
        X509Certificate2? server = null;
        // A changed address set makes the signature differ, so a new certificate is issued.
        if (File.Exists(serverPath) && File.Exists(sanPath) && File.ReadAllText(sanPath) == sanSignature) {
            // The stored server certificate is reused only if it has its private key, was issued
            // by this CA, is already valid, has more than 30 days left and spans at most 825 days.
            // Otherwise it is reissued, and so is a file that fails to load with this secret.
            try { var loaded = new X509Certificate2(serverPath, secret, serverKeyStorageFlags); if (loaded.HasPrivateKey && loaded.Issuer == ca.Subject && loaded.NotBefore.ToUniversalTime() <= DateTime.UtcNow && loaded.NotAfter.ToUniversalTime() > DateTime.UtcNow.AddDays(30) && loaded.NotAfter - loaded.NotBefore <= TimeSpan.FromDays(825)) server = loaded; else loaded.Dispose(); } catch (CryptographicException) { }
        }
        if (server is null) {
            using var serverKey = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + name, serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            if (!string.IsNullOrWhiteSpace(name) && name.Length <= 253 && Uri.CheckHostName(name) == UriHostNameType.Dns) san.AddDnsName(name);
            foreach (var address in names) san.AddIpAddress(address);
            request.CertificateExtensions.Add(san.Build(false));
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            var serial = RandomNumberGenerator.GetBytes(16);
            // Server certificates last 365 days but never outlive the CA.
            var serverUntil = DateTimeOffset.UtcNow.AddDays(365);
            var caUntil = ca.NotAfter.ToUniversalTime();
            if (serverUntil > caUntil) serverUntil = caUntil;
            // Validity starts five minutes back to tolerate small clock differences.
            using var issued = request.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), serverUntil, serial);
            // Create returns a certificate without the key, so the key is attached before
            // exporting.
            using (var exportable = issued.CopyWithPrivateKey(serverKey)) {
                var bytes = exportable.Export(X509ContentType.Pfx, secret);
                File.WriteAllBytes(serverPath, bytes);
                server = new X509Certificate2(bytes, secret, serverKeyStorageFlags);
            }
            // The signature is written after the pfx. If writing stops between the two, the next
            // start sees a mismatch and reissues.
            File.WriteAllText(sanPath, sanSignature);
        }
        File.WriteAllBytes(Path.Combine(root, "root-ca.cer"), ca.Export(X509ContentType.Cert));
        File.WriteAllText(Path.Combine(root, "root-ca.crt"), ca.ExportCertificatePem(), Encoding.ASCII);
        return new ServerIdentity { Certificate = server, CertificateAuthority = ca, Fingerprint = Convert.ToHexString(SHA256.HashData(server.RawData)).ToLowerInvariant(), CaFingerprint = Convert.ToHexString(SHA256.HashData(ca.RawData)).ToLowerInvariant() };
    }
    private static string ReadSecret(string root) {
        var path = Path.Combine(root, "key.dat");
        // Both pfx files are protected with this secret. DPAPI ties it to the current Windows
        // user, so another account cannot unprotect it.
        if (File.Exists(path)) return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
        var value = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        return value;
    }
}

public sealed class ApiAuth(RequestDelegate next, BackupStore store) {
    public async Task InvokeAsync(HttpContext ctx) {
        // Exemptions match the exact path value, so a variant such as a trailing slash still needs
        // a token.
        if (ctx.Request.Path.StartsWithSegments("/api/v1") && ctx.Request.Path.Value is not ("/api/v1/health" or "/api/v1/pair/request" or "/api/v1/pair/confirm")) {
            var token = ctx.Request.Headers.Authorization.ToString();
            // The scheme must be "Bearer " with that exact case. The token is the text after its 7
            // characters.
            if (!token.StartsWith("Bearer ", StringComparison.Ordinal) || !await store.TokenValidAsync(token[7..])) { await ApiErrors.WriteAsync(ctx, 401, "AUTH_FAILED"); return; }
            ctx.Items["deviceId"] = await store.DeviceForTokenAsync(token[7..]);
        }
        await next(ctx);
    }
}

public sealed class ApiErrors(RequestDelegate next) {
    public async Task InvokeAsync(HttpContext ctx) {
        // Cancellation from a client that has gone away writes nothing. Disk-full must be caught
        // before the general IOException.
        try { await next(ctx); }
        catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested) { }
        catch (ApiException e) { await WriteAsync(ctx, e.Status, e.Code, e.Details); }
        catch (IOException e) when (Api.IsDiskFull(e)) { await WriteAsync(ctx, 409, "DISK_FULL"); }
        catch (IOException) { await WriteAsync(ctx, 503, "DEVICE_STORAGE_UNAVAILABLE"); }
        catch (Exception) { await WriteAsync(ctx, 500, "INTERNAL_ERROR"); }
    }
    public static async Task WriteAsync(HttpContext ctx, int status, string code, object? details = null) {
        // Once headers are sent the status can no longer change, so the error is dropped.
        if (ctx.Response.HasStarted) return;
        ctx.Response.StatusCode = status; ctx.Response.ContentType = "application/json; charset=utf-8";
        // The message repeats the code. Retryable is true for every 5xx and for the three named
        // codes.
        await ctx.Response.WriteAsJsonAsync(new ErrorEnvelope(new ErrorBody(code, code, status >= 500 || code is "DISK_FULL" or "CHECKSUM_FAILED" or "CHUNK_UPLOAD_FAILED", details ?? new { })));
    }
}

public sealed class ApiException(int status, string code, object? details = null) : Exception(code) { public int Status { get; } = status; public string Code { get; } = code; public object? Details { get; } = details; }

public sealed class SingleInstance : IDisposable {
    readonly Mutex _mutex; readonly EventWaitHandle _show;
    public bool IsFirst { get; }
    public SingleInstance(string dataDir) {
        // The key is the first 16 hex characters of a hash of the lower-cased full data path. Each
        // data folder allows one instance, and paths differing only in case share it.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dataDir).ToLowerInvariant()))).Substring(0, 16);
        _mutex = new Mutex(true, "Local\\PhoneBackup-" + key, out var first); IsFirst = first;
        // Auto-reset means each Set releases one wait, so onShow runs once per signal.
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\PhoneBackup-show-" + key);
    }
    public void SignalExisting() => _show.Set();
    /// <summary>
    /// onShow runs on this background thread, not the UI thread.
    /// </summary>
    public void ListenForShow(Action onShow) => new Thread(() => { while (_show.WaitOne()) onShow(); }) { IsBackground = true, Name = "single-instance" }.Start();
    /// <summary>
    /// ReleaseMutex throws ApplicationException when called from a thread that does not own the
    /// mutex.
    /// </summary>
    public void Dispose() { if (IsFirst) try { _mutex.ReleaseMutex(); } catch (ApplicationException) { } _mutex.Dispose(); _show.Dispose(); }
}

public static class Program {
    [STAThread]
    public static void Main(string[] args) {
        // A WinExe has no console of its own; started from a terminal, the server's log goes there.
        NativeMethods.AttachConsole(-1);
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhoneBackup");
        Directory.CreateDirectory(dataDir);
        using var single = new SingleInstance(dataDir);
        // A second launch only asks the running one to show its window.
        if (!single.IsFirst) { single.SignalExisting(); return; }
        var settingsPath = Path.Combine(dataDir, "settings.json");
        var firstRun = !File.Exists(settingsPath);
        var config = AppConfig.LoadAsync(settingsPath).GetAwaiter().GetResult();
        var store = new BackupStore(Path.Combine(dataDir, "backup.db"));
        store.InitializeAsync().GetAwaiter().GetResult();
        var identity = ServerIdentity.LoadOrCreate(dataDir, config.DeviceName, LanNetwork.Addresses());
        var server = CreateServer(config, store, identity);
        server.StartAsync().GetAwaiter().GetResult();
        using var discovery = StartDiscovery(config);
        var app = new System.Windows.Application();
        app.Run(new UI.MainWindow(store, config, settingsPath, firstRun, dataDir, identity, args.Contains("--minimized"), single));
        // The window has really closed (tray "종료"): the phones lose this PC. The tray's Windows
        // Forms context is current again here and its loop no longer runs, so the stop runs off it.
        Task.Run(() => server.StopAsync()).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The phones' server: HTTPS on config.Port with the certificate that the Android QR code pins,
    /// and plain HTTP on Port+1 for the iPhone setup page only.
    /// </summary>
    public static WebApplication CreateServer(AppConfig config, BackupStore store, ServerIdentity identity) {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.ConfigureKestrel(k => {
            // Chunks may be up to 32 MiB, above Kestrel's default body limit.
            k.Limits.MaxRequestBodySize = 33554432;
            k.ListenAnyIP(config.Port, l => l.UseHttps(identity.Certificate));
            k.ListenAnyIP(config.Port + 1);
        });
        // The very config the settings page changes, so the API sees its changes at once.
        builder.Services.AddSingleton(config).AddSingleton(store).AddSingleton<TransferEvents>().AddSingleton<FileVerifier>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<FileVerifier>());
        var app = builder.Build();
        app.UseSetupPage(identity, config.Port);
        app.UseMiddleware<ApiErrors>();
        app.UseMiddleware<ApiAuth>();
        app.UseWebUploader(Path.Combine(AppContext.BaseDirectory, "web"));
        app.MapPhoneBackupApi();
        return app;
    }

    /// <summary>
    /// Answers the phones' mDNS search on the LAN (UDP 5353, the "Phone Backup (discovery)"
    /// firewall rule), so the app finds this PC without its address.
    /// </summary>
    static ServiceDiscovery StartDiscovery(AppConfig config) {
        var discovery = new ServiceDiscovery();
        discovery.Advertise(new ServiceProfile(config.DeviceId, "_phonebackup._tcp", (ushort)config.Port));
        return discovery;
    }
}

/// <summary>
/// Live progress for the phones' /events streams. Each open stream has its own bounded queue that
/// drops its oldest events when full, so a slow reader never holds up an upload.
/// </summary>
public sealed class TransferEvents {
    readonly ConcurrentDictionary<Channel<(string Name, object Data)>, byte> _readers = new();
    /// <summary>
    /// With no stream open the event is dropped.
    /// </summary>
    public void Publish(string name, object data) { foreach (var reader in _readers.Keys) reader.Writer.TryWrite((name, data)); }
    public async IAsyncEnumerable<(string Name, object Data)> ReadAllAsync([EnumeratorCancellation] CancellationToken ct) {
        var reader = Channel.CreateBounded<(string Name, object Data)>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        _readers.TryAdd(reader, 0);
        try { await foreach (var e in reader.Reader.ReadAllAsync(ct)) yield return e; }
        finally { _readers.TryRemove(reader, out _); }
    }
}

/// <summary>
/// Checks an uploaded file before it is moved into place: each chunk against the SHA-256 that
/// PutChunk recorded, and the whole file against the expected checksum. Complete verifies small
/// files inline; larger ones are queued here and verified in the background.
/// </summary>
public sealed class FileVerifier(BackupStore store) : BackgroundService {
    readonly Channel<string> _queue = Channel.CreateUnbounded<string>();
    readonly ConcurrentDictionary<string, long> _verified = new();
    public void Enqueue(string id) => _queue.Writer.TryWrite(id);
    /// <summary>
    /// Bytes hashed so far for a file being verified, 0 for any other.
    /// </summary>
    public long VerifiedBytes(string id) => _verified.TryGetValue(id, out var bytes) ? bytes : 0;
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        // Files that an earlier run left verifying are queued again, so none stays stuck.
        foreach (var id in await store.VerifyingFileIdsAsync()) Enqueue(id);
        await foreach (var id in _queue.Reader.ReadAllAsync(stoppingToken)) {
            try { await VerifyAsync(id, stoppingToken); }
            catch (Exception e) when (e is not OperationCanceledException) { System.Diagnostics.Trace.WriteLine($"Verification of {id} failed: {e}"); }
        }
    }
    public async Task<(bool Ok, string? Reason)> VerifyAsync(string id, CancellationToken ct) {
        var f = await store.GetFileAsync(id) ?? throw new ApiException(400, "CHUNK_UPLOAD_FAILED");
        var recorded = await store.ChunkHashesAsync(id);
        var bad = new List<int>();
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var chunk = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(1 << 20);
        try {
            // One pass from start to end; each chunk of the upload's grid is hashed on its own too.
            await using var fs = new FileStream(f.PartialPath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, FileOptions.Asynchronous | FileOptions.SequentialScan);
            for (var (index, done) = (0, 0L); done < f.FileSize; index++) {
                var end = Math.Min(done + f.ChunkSize, f.FileSize);
                while (done < end) {
                    var n = await fs.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, end - done)), ct);
                    if (n == 0) throw new EndOfStreamException();
                    whole.AppendData(buffer, 0, n); chunk.AppendData(buffer, 0, n);
                    done += n; _verified[id] = done;
                }
                var hash = Convert.ToHexString(chunk.GetHashAndReset()).ToLowerInvariant();
                if (recorded.TryGetValue(index, out var sha) && sha != hash) bad.Add(index);
            }
        } finally { ArrayPool<byte>.Shared.Return(buffer); _verified.TryRemove(id, out _); }
        if (bad.Count > 0) {
            // Chunks damaged on disk are forgotten, so the phone re-sends just those after a new init.
            await store.DeleteChunksAsync(id, bad);
            await store.SetFileAsync(id, "partial", null, null, "CHECKSUM_FAILED");
            return (false, "CHECKSUM_FAILED");
        }
        var actual = Convert.ToHexString(whole.GetHashAndReset()).ToLowerInvariant();
        // The name that Init reserved beside the partial file, even if BackupRoot has changed since.
        var dest = f.PartialPath![..^".partial".Length];
        if (!string.IsNullOrEmpty(f.Checksum) && !f.Checksum.Equals(actual, StringComparison.OrdinalIgnoreCase)) {
            // The chunks match what was sent, so the source itself differs: a new init starts afresh.
            await store.SetFileAsync(id, "failed", null, null, "CHECKSUM_FAILED");
            await store.DeleteChunksAsync(id);
            File.Delete(f.PartialPath!); File.Delete(dest + ".reserve");
            return (false, "CHECKSUM_FAILED");
        }
        File.Move(f.PartialPath!, dest);
        File.Delete(dest + ".reserve");
        await store.SetFileAsync(id, "completed", actual, null, "");
        return (true, null);
    }
}

/// <summary>
/// The notification-area icon that keeps the program reachable while its window is hidden.
/// </summary>
public sealed class TrayIcon : IDisposable {
    readonly NotifyIcon _icon;
    public TrayIcon(Action show, Action exit) {
        var menu = new ContextMenuStrip();
        menu.Items.Add("열기", null, (_, _) => show());
        menu.Items.Add("종료", null, (_, _) => exit());
        _icon = new NotifyIcon { Text = "Phone Backup", Icon = LoadIcon(), ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => show();
    }
    static System.Drawing.Icon LoadIcon() {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        // A missing or damaged icon file falls back to the system's application icon.
        try { if (File.Exists(path)) return new System.Drawing.Icon(path); } catch { }
        return System.Drawing.SystemIcons.Application;
    }
    public void Balloon(string title, string text) => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
    public void Dispose() { _icon.Visible = false; _icon.ContextMenuStrip?.Dispose(); _icon.Dispose(); }
}
