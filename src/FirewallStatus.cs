/*
 * Checks without elevation whether the transfer and discovery firewall rules exist, running one
 * netsh query per rule, and turns the pair into a Korean status line for display.
 */
using System.Diagnostics;

namespace PhoneBackup.Windows;

// 방화벽 규칙 존재 확인: netsh로 규칙 유무만 보고, UAC 상승 없이 파악한다.
public static class FirewallStatus
{
    public sealed record Result(bool Transfer, bool Discovery)
    {
        public bool AllAllowed => Transfer && Discovery;
    }

    public static async Task<Result> CheckAsync()
    {
        // Both checks start before either is awaited, so the two netsh runs overlap.
        var transfer = RuleExistsAsync("Phone Backup");
        var discovery = RuleExistsAsync("Phone Backup (discovery)");
        return new Result(await transfer, await discovery);
    }

    private static async Task<bool> RuleExistsAsync(string name)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("netsh.exe", $"advfirewall firewall show rule name=\"{name}\"")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            });
            if (p is null) return false;
            // Output is drained before waiting so the child cannot stall on a full pipe.
            await p.StandardOutput.ReadToEndAsync();
            // A run longer than ten seconds throws TimeoutException, which the catch reports as
            // not allowed.
            await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            return p.ExitCode == 0; // "규칙을 찾을 수 없습니다"가 나오면 종료 코드 1
        }
        catch
        {
            return false; // 확인 실패는 미허용으로 보되, 앱을 막지는 않는다
        }
    }

    /// <summary>
    /// Order matters: the all-allowed case is matched first, then a missing transfer rule whatever
    /// the discovery state, leaving only the transfer-without-discovery case.
    /// </summary>
    public static string Describe(Result r) => r switch
    {
        { AllAllowed: true } => "방화벽: 허용되어 있습니다 (같은 Wi-Fi 의 스마트폰이 연결할 수 있습니다)",
        { Transfer: false } => "방화벽: 아직 허용하지 않았습니다 (일부 환경에서는 허용해야 스마트폰이 연결됩니다)",
        _ => "방화벽: 전송은 허용, 'PC 찾기'는 허용되지 않았습니다 (연결이 안 되면 아래 버튼으로 허용)"
    };
}
