/*
 * Holds the error, pairing and backup-session records and a JSON-backed settings object. Loading
 * reads the settings file if present; otherwise it builds defaults, saves them and returns them.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhoneBackup.Windows;
public sealed record ErrorEnvelope(ErrorBody Error);
public sealed record ErrorBody(string Code, string Message, bool Retryable, object? Details);

public sealed class AppConfig { public bool AutoSyncEnabled { get; set; } = true;
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    public static async Task<AppConfig> LoadAsync(string path)
    {
        if (File.Exists(path)) { await using var f=File.OpenRead(path); return (await JsonSerializer.DeserializeAsync<AppConfig>(f, JsonOptions))!; }
        // A first run gets a random GUID as device id, the machine name, and a "Phone Backup"
        // folder under the user's Pictures.
        var c=new AppConfig(Guid.NewGuid().ToString(), Environment.MachineName, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),"Phone Backup"),47832);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!); await c.SaveAsync(path); return c;
    }
    /// <summary>
    /// Writing to a ".tmp" sibling and then moving it over the target means an interrupted write
    /// leaves the previous file whole.
    /// </summary>
    public async Task SaveAsync(string path) { var tmp=path+".tmp"; await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(this, JsonOptions)); File.Move(tmp,path,true); }
    /// <summary>
    /// Lets deserialization fill the get-only DeviceId and Port; JSON without a port gets 47832.
    /// </summary>
    [JsonConstructor] public AppConfig(string deviceId,string deviceName,string backupRoot,int port=47832){DeviceId=deviceId;DeviceName=deviceName;BackupRoot=backupRoot;Port=port;}
    public string DeviceId{get;} public string DeviceName{get;set;} public string BackupRoot{get;set;} public int Port{get;}
}
public sealed record PairRequest(string Id,string Nonce,string ClientId,string ClientName,DateTimeOffset ExpiresAt);
public sealed record BackupSession(string Id,string DeviceId,string ClientSessionId,DateTimeOffset StartedAt,DateTimeOffset? CompletedAt,string Status,int FileCount,long TotalBytes,int FailedCount=0);
