/*
 * Tracks the latest run report from each device and passes commands back to devices. Send attaches
 * a command to each recently seen client. The next Report from the same run returns that command
 * once, because Report replaces the entry with one that has no command. Both methods share one
 * dictionary under a single lock.
 */
namespace PhoneBackup.Windows;

public sealed record ControlReport(string RunId, bool Syncing);

public static class TransferControl
{
    private sealed record Client(
        string RunId,
        bool Syncing,
        DateTime Seen,
        string? Command = null);

    private static readonly Dictionary<string, Client> Clients = new();
    private static readonly object Gate = new();

    public static (bool Enabled, string? Command) Report(
        string device,
        ControlReport report,
        bool enabled)
    {
        lock (Gate) {
            Clients.TryGetValue(device, out var previous);
            // A command queued for an earlier run is dropped when the run id changes.
            var queued = previous?.RunId == report.RunId
                ? previous.Command
                : null;
            Clients[device] = new(report.RunId, report.Syncing, DateTime.UtcNow);
            return (enabled, queued);
        }
    }

    public static int Send(string command, bool syncOnly = false)
    {
        lock (Gate) {
            var sent = 0;
            // The loop walks a snapshot array, so entries can be replaced while it runs.
            foreach (var (device, client) in Clients.ToArray()) {
                if (client.RunId.Length == 0 ||
                    DateTime.UtcNow - client.Seen > TimeSpan.FromSeconds(10))
                    continue;
                if (syncOnly && !client.Syncing) continue;
                Clients[device] = client with { Command = command };
                ++sent;
            }
            return sent;
        }
    }
}
