// Stand-in for Microsoft.Maui.Networking.Connectivity: the change event comes from the OS's
// network-address notifications, with the access the remaining interfaces give.
using System.Net.NetworkInformation;

namespace Microsoft.Maui.Networking;

public enum NetworkAccess
{
    Unknown,
    None,
    Local,
    ConstrainedInternet,
    Internet
}

public sealed class ConnectivityChangedEventArgs(NetworkAccess access) : EventArgs
{
    public NetworkAccess NetworkAccess { get; } = access;
}

public sealed class Connectivity
{
    public static Connectivity Current { get; } = new();

    private EventHandler<ConnectivityChangedEventArgs>? _changed;

    /// <summary>The OS notification is hooked while anyone listens.</summary>
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged
    {
        add
        {
            if (_changed is null) NetworkChange.NetworkAddressChanged += OnAddressChanged;
            _changed += value;
        }
        remove
        {
            _changed -= value;
            if (_changed is null) NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        }
    }

    /// <summary>
    /// Here any non-loopback interface that is up counts as Internet, and anything else as None.
    /// MAUI takes the access from the platform's own connectivity check, which can also report
    /// Local or ConstrainedInternet.
    /// </summary>
    public NetworkAccess NetworkAccess =>
        NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                                                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            ? NetworkAccess.Internet
            : NetworkAccess.None;

    private void OnAddressChanged(object? sender, EventArgs e) =>
        _changed?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess));
}
