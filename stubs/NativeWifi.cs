// Stand-in for ManagedNativeWifi, the Windows Native Wi-Fi wrapper (not served here). The machine's
// Wi-Fi list is the setting PRINEVAN_WIFI_NETWORKS: the SSIDs that it sees, separated by commas.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManagedNativeWifi
{
    public class AvailableNetwork
    {
        public string Ssid { get; set; }
    }

    public static class NativeWifi
    {
        public static IEnumerable<AvailableNetwork> EnumerateAvailableNetworks()
        {
            var networks = Environment.GetEnvironmentVariable("PRINEVAN_WIFI_NETWORKS") ?? "";
            return networks.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(ssid => new AvailableNetwork { Ssid = ssid.Trim() });
        }
    }
}
