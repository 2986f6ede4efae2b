/*
 * Lists IPv4 addresses on adapters that are up, not loopback or tunnel, not matched as virtual by
 * description, and have an IPv4 gateway. PrimaryAddress takes the first of these as a string.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PhoneBackup.Windows;

public static class LanNetwork
{
    public static IReadOnlyList<IPAddress> Addresses()
    {
        var result = new List<IPAddress>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            // Skip Hyper-V / VMware / WSL / VPN virtual adapters — a phone can never be on those subnets
            var desc = ni.Description;
            // The match is a case-insensitive substring check on the adapter description, so any
            // physical adapter whose description contains one of these words is also skipped.
            if (desc.Contains("Virtual", StringComparison.OrdinalIgnoreCase) || desc.Contains("VMware", StringComparison.OrdinalIgnoreCase)
                || desc.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase) || desc.Contains("VPN", StringComparison.OrdinalIgnoreCase)
                || desc.Contains("WSL", StringComparison.OrdinalIgnoreCase)) continue;
            var props = ni.GetIPProperties();
            if (!props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork)) continue; // real LANs have a gateway
            result.AddRange(props.UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork).Select(u => u.Address));
        }
        return result;
    }

    /// <summary>
    /// Returns null when no adapter qualifies; "first" follows the order in which
    /// GetAllNetworkInterfaces lists adapters.
    /// </summary>
    public static string? PrimaryAddress() => Addresses().FirstOrDefault()?.ToString();
}
