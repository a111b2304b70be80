// Stand-in for Microsoft.Maui.Networking.Connectivity (MAUI Essentials, which throws on plain
// net10.0): ConnectivityChanged is raised from System.Net.NetworkInformation's address and
// availability changes, with the access read from the machine's interfaces.
using System.Net.NetworkInformation;

namespace Microsoft.Maui.Networking;

public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

public sealed class ConnectivityChangedEventArgs(NetworkAccess access) : EventArgs
{
    public NetworkAccess NetworkAccess { get; } = access;
}

public sealed class Connectivity
{
    public static Connectivity Current { get; } = new();

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    private Connectivity()
    {
        NetworkChange.NetworkAddressChanged += (_, _) => Raise();
        NetworkChange.NetworkAvailabilityChanged += (_, _) => Raise();
    }

    public NetworkAccess NetworkAccess
    {
        get
        {
            // An interface that is up and routes somewhere (a gateway) counts as internet; one that
            // is only up, as the local network.
            var up = NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();
            if (up.Count == 0) return NetworkAccess.None;
            return up.Any(n => n.GetIPProperties().GatewayAddresses.Count > 0) ? NetworkAccess.Internet : NetworkAccess.Local;
        }
    }

    private void Raise() => ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess));
}
