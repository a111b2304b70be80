using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// LastSeen is the receive time, not a time sent by the peer.
/// </summary>
public record DiscoveredPeer(string ClientId, IPEndPoint Endpoint, DateTimeOffset LastSeen);

/// <summary>
/// Finds RD peers without talking to the signaling server. Mutual discovery still
/// runs the normal pairing handshake afterwards. This keeps identity verification,
/// consent and side-independent call activation exactly the same as internet pairing.
/// </summary>
public sealed class LanPeerDiscovery : IAsyncDisposable
{
	/// <summary>
	/// Broadcasts always target this port, whatever listenPort is. Peers hear them only when
	/// listening here.
	/// </summary>
	public const int DiscoveryPort = 5359;
	public const int AnnouncementVersion = 1;
	public const int MaxPeers = 64;
	public static readonly TimeSpan PeerTtl = TimeSpan.FromMinutes(5);
	/// <summary>
	/// The receive buffer is larger, so datagrams of 1025 to 2048 bytes arrive whole and are
	/// rejected by length rather than parsed truncated.
	/// </summary>
	private const int MaxAnnouncementBytes = 1024;
	private const int ReceiveBufferBytes = 2048;

	private readonly string _clientId;
	private readonly int _listenPort;
	private readonly IPAddress _localAddress;
	private readonly ILogger _logger;
	private readonly object _gate = new();
	/// <summary>
	/// Ordinal id keys: a later announcement from the same id replaces the older endpoint.
	/// </summary>
	private readonly Dictionary<string, DiscoveredPeer> _peers = new(StringComparer.Ordinal);
	private readonly CancellationTokenSource _lifetime = new();
	private CancellationTokenSource? _linkedLifetime;
	private Socket? _socket;
	private Task? _receiveLoop;
	private bool _started;
	private bool _disposed;

	public IPAddress LocalAddress => _localAddress;
	public IPEndPoint? AnnounceEndPoint { get; set; }

	public IReadOnlyList<DiscoveredPeer> Peers
	{
		get
		{
			lock (_gate)
			{
				// Reading prunes as a side effect, so the snapshot never holds expired entries. It
				// is sorted by id.
				PruneLocked(DateTimeOffset.UtcNow);
				return _peers.Values.OrderBy(p => p.ClientId, StringComparer.Ordinal).ToArray();
			}
		}
	}

	public LanPeerDiscovery(string clientId, int listenPort, ILogger? logger = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
		if (listenPort is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(listenPort));
		_clientId = clientId;
		_listenPort = listenPort;
		_logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
		// Resolved once. Later network changes are not picked up unless AnnounceEndPoint is set.
		_localAddress = ResolveLocalIPv4();
	}

	/// <summary>
	/// Starts the receive loop. Safe to call repeatedly. The socket is disposed when
	/// the service itself is disposed; callers must not dispose it directly.
	/// </summary>
	public Task StartAsync(CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		lock (_gate)
		{
			if (_disposed) throw new ObjectDisposedException(nameof(LanPeerDiscovery));
			if (_started) return Task.CompletedTask;
		}

		var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		try
		{
			// Allow another RD instance or test on the same normal fixed port.
			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			// Without this, sending to the limited-broadcast address fails.
			socket.EnableBroadcast = true;
			socket.Bind(new IPEndPoint(IPAddress.Any, _listenPort));
		}
		catch
		{
			// The socket is published only after bind succeeds. A failure leaves the service
			// unstarted, so a later call can try again.
			socket.Dispose();
			throw;
		}

		_socket = socket;
		// The loop stops only when disposal is cancelled; this start's token does not end it.
		// _started stays true afterwards, so later calls do not restart it.
		_linkedLifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
		// Not awaited here. DisposeAsync observes the task.
		_receiveLoop = ReceiveLoopAsync(socket, _linkedLifetime.Token);
		lock (_gate) _started = true;
		LogDebug("LAN discovery started on UDP port {Port}.", _listenPort);
		return Task.CompletedTask;
	}

	/// <summary>
	/// Sends one privacy-minimal announcement. A caller can use a unique or loopback
	/// endpoint; production callers normally use the limited-broadcast overload.
	/// </summary>
	public async Task AdvertiseOnceAsync(IPEndPoint endpoint, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(endpoint);
		ct.ThrowIfCancellationRequested();
		await StartAsync(ct).ConfigureAwait(false);
		// Null means disposal has already taken the socket.
		var socket = Volatile.Read(ref _socket) ?? throw new ObjectDisposedException(nameof(LanPeerDiscovery));
		// With no private IPv4 this falls back to loopback, which receivers reject in
		// IsAcceptableEndpoint.
		var payload = SerializeAnnouncement(_clientId, AnnounceEndPoint ?? new IPEndPoint(_localAddress, _listenPort));
		try
		{
			await socket.SendToAsync(new ArraySegment<byte>(payload), SocketFlags.None, endpoint, ct).ConfigureAwait(false);
			PruneRegistry();
			LogDebug("LAN discovery advertised {Id} to {Endpoint}.", _clientId, endpoint);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw;
		}
		catch (SocketException ex)
		{
			// No peer, a firewall prompt, or an offline network is not a user-visible
			// failure. The option simply has no one to show right now.
			LogDebug("LAN discovery could not advertise: {Reason}", ex.Message);
		}
	}

	/// <summary>
	/// Broadcasts one announcement and returns all acceptable, non-expired unicast RD
	/// peers discovered inside the given window. Duplicate senders are collapsed by id;
	/// the newest endpoint wins. A zero window remains useful when race results predate
	/// server signalling and need to perform a last instant refresh.
	/// </summary>
	public async Task<IReadOnlyList<DiscoveredPeer>> DiscoverAsync(TimeSpan window, CancellationToken ct = default)
	{
		// A zero window is allowed and skips the delay.
		if (window < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(window));
		await StartAsync(ct).ConfigureAwait(false);
		PruneRegistry();
		await AdvertiseOnceAsync(new IPEndPoint(IPAddress.Broadcast, DiscoveryPort), ct).ConfigureAwait(false);
		// The receive loop records replies during this delay.
		if (window > TimeSpan.Zero) await Task.Delay(window, ct).ConfigureAwait(false);
		PruneRegistry();
		// Returns the whole unexpired registry, including peers learned before this call.
		return Peers;
	}

	public async ValueTask DisposeAsync()
	{
		lock (_gate)
		{
			if (_disposed) return;
			_disposed = true;
		}
		// Cancel before closing the socket so the loop's filtered catches see cancellation and
		// exit quietly.
		_lifetime.Cancel();
		// The exchange makes later reads of _socket in AdvertiseOnceAsync see null.
		var socket = Interlocked.Exchange(ref _socket, null);
		socket?.Dispose();
		var loop = _receiveLoop;
		if (loop is not null)
		{
			try { await loop.ConfigureAwait(false); }
			catch (OperationCanceledException) { }
			// Linux can deliver its pending ICMP port-unreachable notification after we
			// have cleanly closed our own socket. That is an artefact of disposal, not
			// a useful shutdown failure; it must not surface as an unobserved task.
			catch (ObjectDisposedException) { }
			catch (SocketException) { }
		}
		_linkedLifetime?.Dispose();
		_lifetime.Dispose();
		lock (_gate) _peers.Clear();
	}

	private async Task ReceiveLoopAsync(Socket socket, CancellationToken ct)
	{
		var buffer = new byte[ReceiveBufferBytes];
		while (!ct.IsCancellationRequested)
		{
			// The sender address is never used. The peer endpoint comes from the payload's ip
			// field.
			EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
			try
			{
				var result = await socket.ReceiveFromAsync(new ArraySegment<byte>(buffer), SocketFlags.None, remote, ct).ConfigureAwait(false);
				if (!TryParseAnnouncement(buffer.AsSpan(0, result.ReceivedBytes), _clientId, out var peer) || peer is null)
					continue;
				Record(peer);
				LogDebug("LAN discovery learned about {Id} at {Endpoint}.", peer.ClientId, peer.Endpoint);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
			catch (SocketException) when (ct.IsCancellationRequested) { break; }
			catch (ObjectDisposedException) when (ct.IsCancellationRequested) { break; }
			catch (Exception ex)
			{
				// Race the passive socket against normal cancellation. Never let a malicious
				// UDP datagram take discovery or the client down.
				LogDebug("LAN discovery ignored a datagram: {Reason}", ex.Message);
			}
		}
	}

	public static byte[] SerializeAnnouncement(string clientId, IPEndPoint endpoint)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
		ArgumentNullException.ThrowIfNull(endpoint);
		return JsonSerializer.SerializeToUtf8Bytes(new
		{
			v = AnnouncementVersion,
			id = clientId,
			ip = endpoint.Address.ToString(),
			port = endpoint.Port
		});
	}

	/// <summary>
	/// Strictly parses one announcement and validates RD identity, local-network IP
	/// class and port. Malformed or unexpected datagrams are ignored by returning false.
	/// </summary>
	public static bool TryParseAnnouncement(ReadOnlySpan<byte> payload, string selfClientId, out DiscoveredPeer? peer)
	{
		peer = null;
		if (payload.IsEmpty || payload.Length > MaxAnnouncementBytes) return false;
		try
		{
			using var document = JsonDocument.Parse(payload.ToArray());
			var root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object) return false;
			if (!root.TryGetProperty("v", out var version) || version.ValueKind != JsonValueKind.Number ||
				!version.TryGetInt32(out var protocolVersion) || protocolVersion != AnnouncementVersion) return false;
			if (!root.TryGetProperty("id", out var idNode) || idNode.ValueKind != JsonValueKind.String) return false;
			var id = idNode.GetString();
			// Drops our own broadcasts echoed back, by ordinal id.
			if (string.IsNullOrWhiteSpace(id) || string.Equals(id, selfClientId, StringComparison.Ordinal)) return false;
			if (!root.TryGetProperty("ip", out var ipNode) || ipNode.ValueKind != JsonValueKind.String ||
				!IPAddress.TryParse(ipNode.GetString(), out var address)) return false;
			if (!root.TryGetProperty("port", out var portNode) || portNode.ValueKind != JsonValueKind.Number ||
				!portNode.TryGetInt32(out var port) || port is < 1 or > 65535) return false;
			var endpoint = new IPEndPoint(address, port);
			// The announced address must be private or link-local, whatever the datagram's source.
			if (!IsAcceptableEndpoint(endpoint)) return false;
			peer = new DiscoveredPeer(id, endpoint, DateTimeOffset.UtcNow);
			return true;
		}
		catch (JsonException)
		{
			return false;
		}
	}

	/// <summary>
	/// Only RFC1918 private and link-local IPv4 addresses are acceptable. IPv4 loopback,
	/// IPv6, broadcast, multicast, carrier-grade NAT, public addresses, etc. are not.
	/// </summary>
	public static bool IsAcceptableAddress(IPAddress? address)
	{
		if (address is null || address.AddressFamily != AddressFamily.InterNetwork) return false;
		var b = address.GetAddressBytes();
		if (b.Length != 4) return false;
		// 10.0.0.0/8 and 192.168.0.0/16 are ordinary LANs. 172.16-31 private
		// and APIPA/link-local addresses are also local-network uses.
		if (b[0] == 10) return true;
		if (b[0] == 172 && b[1] is >= 16 and <= 31) return true;
		if (b[0] == 192 && b[1] == 168) return true;
		if (b[0] == 169 && b[1] == 254) return true;
		return false;
	}

	public static bool IsAcceptableEndpoint(IPEndPoint? endpoint) => endpoint is not null && IsAcceptableAddress(endpoint.Address);

	/// <summary>
	/// Filters expired entries, returns newest first within the given cap. Kept public
	/// for deterministic unit tests.
	/// </summary>
	public static IReadOnlyList<DiscoveredPeer> Prune(IEnumerable<DiscoveredPeer> peers, DateTimeOffset now, TimeSpan ttl, int maxPeers)
	{
		ArgumentNullException.ThrowIfNull(peers);
		if (maxPeers < 0) throw new ArgumentOutOfRangeException(nameof(maxPeers));
		// An age exactly equal to ttl is kept. When over the cap, the oldest LastSeen is dropped
		// first. maxPeers 0 yields nothing.
		return peers
			.Where(p => p.ClientId is not null && p.Endpoint is not null && now - p.LastSeen <= ttl)
			.OrderByDescending(p => p.LastSeen)
			.Take(maxPeers)
			.ToArray();
	}

	private void Record(DiscoveredPeer peer)
	{
		lock (_gate)
		{
			// Pruning right after insert caps the registry at MaxPeers by evicting the stalest
			// peers, which may not be this one.
			_peers[peer.ClientId] = peer;
			PruneLocked(DateTimeOffset.UtcNow);
		}
	}

	private void PruneRegistry()
	{
		lock (_gate) PruneLocked(DateTimeOffset.UtcNow);
	}

	private void PruneLocked(DateTimeOffset now)
	{
		var kept = Prune(_peers.Values, now, PeerTtl, MaxPeers);
		// kept is a subset of the dictionary, so an equal count means nothing was dropped and no
		// rebuild is needed.
		if (kept.Count != _peers.Count)
		{
			_peers.Clear();
			foreach (var p in kept) _peers[p.ClientId] = p;
		}
	}

	private void LogDebug(string message, params object[] args) => _logger.LogDebug(message, args);

	private static IPAddress ResolveLocalIPv4()
	{
		try
		{
			foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
			{
				// The first acceptable address on the first up, non-loopback interface wins, in
				// enumeration order.
				if (network.OperationalStatus != OperationalStatus.Up || network.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					continue;
				foreach (var unicast in network.GetIPProperties().UnicastAddresses)
				{
					if (IsAcceptableAddress(unicast.Address)) return unicast.Address;
				}
			}
		}
		catch (NetworkInformationException)
		{
			// Discovery can still run just to receive other peers.
		}
		// Loopback fails IsAcceptableAddress, so other peers ignore announcements built from this
		// fallback.
		return IPAddress.Loopback;
	}
}
