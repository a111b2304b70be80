using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Fragmenting UDP transport backend.
/// Provides connectionless, non-blocking packet delivery with message
/// fragmentation/reassembly for payloads exceeding the datagram MTU.
///
/// Wire protocol per datagram:
///   [2 bytes] message ID (big-endian uint16)
///   [2 bytes] fragment index (0-based)
///   [2 bytes] total fragments in this message
///   [N bytes] fragment payload
/// </summary>
public sealed partial class UdpTransportBackend : ITransportBackend, IAsyncDisposable
{
    public async Task SendAsync(byte[] data, int offset, int length, PaceLane lane, CancellationToken ct = default)
    {
        if (_udpClient is null || _peerEndPoint is null || !_active)
        {
            // Every drop is counted, but only the first three and every hundredth are logged.
            var dropped = Interlocked.Increment(ref _sendDropped);
            if (dropped <= 3 || dropped % 100 == 0)
                _logger.LogWarning(
                    "UDP send dropped: backend not ready (dropped={Count}, peer={Peer}, active={Active}, socket={HasSocket})",
                    dropped,
                    _peerEndPoint,
                    _active,
                    _udpClient is not null);
            return;
        }

        // This check comes before any ID is drawn or any copy is cached, so a refused message
        // consumes neither.
        if (length > MaxMessageSize)
        {
            var refused = Interlocked.Increment(ref _sendDropped);
            _logger.LogError(
                "UDP message too large: {Size}KB exceeds {Max}KB limit — dropping (dropped={Count}, reason={Code})",
                length / 1024,
                MaxMessageSize / 1024,
                refused,
                "UDP_SOCKET_ERROR");
            return;
        }

        // Read once, so every fragment, parity buffer and NACK cache entry of this message uses
        // the same size even if the estimate narrows mid-send.
        var payload = EffectiveFragmentPayloadBytes;
        var msgId = NextMessageId();
        // Ceiling division. For example, 3,000 bytes at a 1,200-byte payload gives 3 fragments of
        // 1,200, 1,200 and 600 bytes.
        var totalFragments = (length + payload - 1) / payload;
        Volatile.Write(ref _lastFragmentCount, totalFragments);
        if (totalFragments > 10)
            _logger.LogTrace(
                "UDP sending {Size}KB message in {Fragments} fragments (msgId={MsgId})",
                length / 1024,
                totalFragments,
                msgId);

        var fecScale = EffectiveFecScale;
        // The minimum is clamped to 1..64 whatever the setting says, and a scale of zero turns
        // parity off.
        var wantsFec = totalFragments >= Math.Clamp(_udpSettings.FecMinFragments, 1, 64) && fecScale > 0;
        var matrix = wantsFec
            ? FecMatrixLayout.Choose(totalFragments, fecScale, _udpSettings.FecMaxOverheadRatio)
            : FecMatrix.None;
        var rows = matrix.Rows;
        var cols = matrix.Cols;
        byte[][]? rowParities = null;
        byte[][]? colParities = null;

        if (!matrix.IsEmpty)
        {
            _logger.LogTrace(
                "FEC: {Matrix} for {Frags} fragments (+{Extra} parity, {Overhead:P0} of the frame)",
                matrix,
                totalFragments,
                matrix.Parity,
                (double)matrix.Parity / totalFragments);

            rowParities = new byte[rows][];
            for (var r = 0; r < rows; r++)
            {
                var parity = new byte[payload];
                for (var c = 0; c < cols; c++)
                {
                    // Fragments fill the matrix row by row. For example, 10 fragments in 3 rows of
                    // 4 put fragments 8 and 9 in row 2 and leave its last two cells empty.
                    var idx = (r * cols) + c;
                    if (idx >= totalFragments)
                        break;
                    XorFragmentFromSource(parity, data, offset, length, idx, payload);
                }
                rowParities[r] = parity;
            }

            if (matrix.EmitCols)
            {
                colParities = new byte[cols][];
                for (var c = 0; c < cols; c++)
                {
                    var parity = new byte[payload];
                    for (var r = 0; r < rows; r++)
                    {
                        var idx = (r * cols) + c;
                        // Only the last row can be short, so once a cell is past the end, every
                        // later row's cell in this column is past the end too.
                        if (idx >= totalFragments)
                            break;
                        XorFragmentFromSource(parity, data, offset, length, idx, payload);
                    }
                    colParities[c] = parity;
                }
            }
        }
        else if (wantsFec)
        {
            _logger.LogTrace(
                "FEC: {Frags} fragments need more parity than the {Budget:P0} budget allows — sent unprotected",
                totalFragments,
                _udpSettings.FecMaxOverheadRatio);
        }

        // Single-datagram messages are never cached, so a NACK naming one goes unanswered. The
        // cache entry is made before the first fragment leaves, so a NACK arriving mid-send can
        // already find it.
        if (totalFragments > 1)
            RememberSentMessage(msgId, data, offset, length, payload, totalFragments);

        for (var i = 0; i < totalFragments; i++)
        {
            var fragOffset = i * payload;
            var fragLen = Math.Min(payload, length - fragOffset);
            var packet = new byte[UdpWireProtocol.FragmentHeaderSize + fragLen];
            WriteFragmentHeader(packet, msgId, i, totalFragments);
            Buffer.BlockCopy(data, offset + fragOffset, packet, UdpWireProtocol.FragmentHeaderSize, fragLen);
            await SendRawPacketAsync(packet, lane, ct);

            // Each full row's parity goes out right after that row's last fragment, interleaved
            // with the data. With 4 columns, that is after fragments 3, 7 and so on.
            if (!matrix.IsEmpty && matrix.EmitRows && (i + 1) % cols == 0)
            {
                var r = i / cols;
                // Row parity takes fragment indices totalFragments + r, and column parity takes
                // totalFragments + rows + c, so the receiver tells them apart by index alone. For
                // example, 10 fragments in 3 rows of 4 use indices 10 to 12 for rows and 13 to 16
                // for columns.
                var fecPkt = BuildFecPacket(msgId, totalFragments + r, totalFragments, (byte)cols, (byte)rows, length, rowParities![r]);
                await SendRawPacketAsync(fecPkt, lane, ct);
            }
        }

        if (!matrix.IsEmpty)
        {
            // The last row is short, so its parity was not sent inside the loop.
            if (matrix.EmitRows && totalFragments % cols != 0)
            {
                // With 10 fragments and 4 columns this is row 2, which holds fragments 8 and 9.
                var r = totalFragments / cols;
                var fecPkt = BuildFecPacket(msgId, totalFragments + r, totalFragments, (byte)cols, (byte)rows, length, rowParities![r]);
                await SendRawPacketAsync(fecPkt, lane, ct);
            }

            if (matrix.EmitCols)
            {
                for (var c = 0; c < cols; c++)
                {
                    var fecPkt = BuildFecPacket(msgId, totalFragments + rows + c, totalFragments, (byte)cols, (byte)rows, length, colParities![c]);
                    await SendRawPacketAsync(fecPkt, lane, ct);
                }
            }
        }
    }

    private ushort NextMessageId()
    {
        ushort id;
        do
            id = (ushort)(Interlocked.Increment(ref _nextMessageId) & 0xFFFF);
        while (id == UdpWireProtocol.ReservedMessageId);
        return id;
    }

    /// <summary>
    /// Keep a sender-side copy of a fragmented message so a NACK can name the fragments
    /// that never arrived and have exactly those resent.
    /// </summary>
    private void RememberSentMessage(ushort msgId, byte[] data, int offset, int length, int payload, int totalFragments)
    {
        // The copy keeps resends independent of the caller's buffer after SendAsync returns. Its
        // full length counts against NackCacheMaxBytes.
        var copy = new byte[length];
        Buffer.BlockCopy(data, offset, copy, 0, length);
        lock (_sentCacheGate)
        {
            // After the 16-bit ID wraps, a reused ID replaces the older entry. Its bytes leave the
            // running total first, so the budget stays exact.
            if (_sentMessages.Remove(msgId, out var previous))
                _sentMessageBytes -= previous.Payload.Length;
            _sentMessages[msgId] = new SentMessage(copy, totalFragments, payload);
            _sentMessageBytes += copy.Length;
            EvictSentMessages(Environment.TickCount64);
        }
    }

    /// <summary>Drop the oldest cached messages while the cache is over budget or holds an expired one.</summary>
    private void EvictSentMessages(long now)
    {
        var holdMs = NackHoldMs;
        while (_sentMessages.Count > 0)
        {
            var overBudget = _sentMessages.Count > NackCacheMaxMessages || _sentMessageBytes > NackCacheMaxBytes;
            // The oldest entry has the greatest age. If any entry has expired, the oldest has too,
            // so evicting oldest-first clears expired entries as well as excess ones.
            if (!overBudget && !_sentMessages.Any(kvp => now - kvp.Value.CreatedAt > holdMs))
                return;

            ushort? oldest = null;
            var oldestTick = long.MaxValue;
            foreach (var (id, message) in _sentMessages)
            {
                if (message.CreatedAt < oldestTick)
                {
                    oldestTick = message.CreatedAt;
                    oldest = id;
                }
            }

            // This cannot be null while the cache is non-empty; the check keeps the loop from
            // spinning regardless.
            if (oldest is null)
                return;
            if (_sentMessages.Remove(oldest.Value, out var evicted))
                _sentMessageBytes -= evicted.Payload.Length;
        }
    }

    private async Task HandleNackAsync(byte[] data, int length, IPEndPoint source)
    {
        if (_udpClient is null || _peerEndPoint is null) return;

        Interlocked.Increment(ref _nackRequestsReceived);
        var entries = UdpWireProtocol.NackEntryCount(length);
        long resent = 0;
        long unanswered = 0;
        long throttled = 0;

        for (var i = 0; i < entries; i++)
        {
            var (msgId, fragIndex) = UdpWireProtocol.ReadNackEntry(data, length, i);

            SentMessage? message;
            lock (_sentCacheGate)
            {
                _sentMessages.TryGetValue(msgId, out message);
                // An entry past the hold time counts as gone even before eviction removes it, so
                // an expired message is never resent.
                if (message is not null && Environment.TickCount64 - message.CreatedAt > NackHoldMs)
                    message = null;
            }

            if (message is null || fragIndex < 0 || fragIndex >= message.TotalFragments)
            {
                unanswered++;
                continue;
            }

            var fragOffset = fragIndex * message.FragmentPayload;
            if (fragOffset >= message.Payload.Length)
            {
                unanswered++;
                continue;
            }

            var fragLen = Math.Min(message.FragmentPayload, message.Payload.Length - fragOffset);
            var packet = new byte[UdpWireProtocol.FragmentHeaderSize + fragLen];
            WriteFragmentHeader(packet, msgId, fragIndex, message.TotalFragments);
            Buffer.BlockCopy(message.Payload, fragOffset, packet, UdpWireProtocol.FragmentHeaderSize, fragLen);

            // The packet is wrapped here only to measure it, so the repair budget is charged the
            // bytes that actually go on the wire, relay framing included. SendRawPacketAsync wraps
            // the packet again itself.
            var wireBytes = WrapForPath(packet, _peerEndPoint).Data.Length;
            // A refused fragment is counted as throttled and dropped. It is not retried here, so
            // the peer has to ask again.
            if (!_nackRepairLimiter.TryAdmit(msgId, fragIndex, wireBytes, SendRateBps, Environment.TickCount64))
            {
                throttled++;
                continue;
            }

            // Resends ignore the caller's token and always use the Link lane, whatever lane the
            // original send used.
            await SendRawPacketAsync(packet, PaceLane.Link).ConfigureAwait(false);
            resent++;
        }

        if (resent > 0)
            Interlocked.Add(ref _nackRetransmitted, resent);

        if (throttled > 0)
        {
            var totalThrottled = Interlocked.Add(ref _nackRepairThrottled, throttled);
            // Logged for the first three suppressions and every two-hundredth after that, so a
            // repair storm cannot flood the log.
            if (totalThrottled <= 3 || totalThrottled % 200 == 0)
                _logger.LogDebug(
                    "[UDP] NACK repair budget/coalescing suppressed {Count} fragment(s) from {Source} (total={Total})",
                    throttled,
                    source,
                    totalThrottled);
        }

        if (unanswered > 0)
        {
            var total = Interlocked.Add(ref _nackUnanswered, unanswered);
            if (total <= 3 || total % 200 == 0)
                _logger.LogDebug(
                    "[UDP] Repair request from {Source} named {Unanswered} fragment(s) this side could no longer produce (total={Count}, held={Held}); the frame was forgotten before the request arrived",
                    source,
                    unanswered,
                    total,
                    _sentMessages.Count);
        }
    }

    /// <summary>
    /// A permitted TURN peer is answered through the relay even before the session moves onto it:
    /// its allocation admits only this side's relayed address.
    /// </summary>
    private (byte[] Data, IPEndPoint Destination) WrapForPath(byte[] packet, IPEndPoint peer) =>
        (_useTurnRelay || _turnPeers.ContainsKey(peer)) && _turnServerEndPoint is not null
            ? WrapForRelay(packet, peer)
            : (packet, peer);

    private (byte[] Data, IPEndPoint Destination) WrapForRelay(byte[] packet, IPEndPoint peer)
    {
        if (_turnServerEndPoint is null)
            return (packet, peer);

        // A bound channel carries the datagram in ChannelData; otherwise a Send indication.
        if (TurnChannelOf(peer) is { } channel && packet.Length <= ushort.MaxValue)
            return (UdpWireProtocol.BuildTurnChannelData(channel, packet), _turnServerEndPoint);

        return (BuildSendIndication(peer, packet), _turnServerEndPoint);
    }

    /// <summary>Highest number of socket writes seen in flight at once; above 1 means
    /// datagrams may have left in each other's order.</summary>
    public int MaxConcurrentSocketWrites => Volatile.Read(ref _maxConcurrentSocketWrites);

    /// <summary>Socket writes in flight right now.</summary>
    public int SocketWritesInFlight => Volatile.Read(ref _socketWritesInFlight);

    /// <summary>Socket writes started (cumulative).</summary>
    public long SocketWrites => Interlocked.Read(ref _socketWrites);

    private void TrackSocketWriteStart()
    {
        Interlocked.Increment(ref _socketWrites);
        var inFlight = Interlocked.Increment(ref _socketWritesInFlight);
        // Compare-and-swap loop: it retries only when another writer changed the maximum between
        // the read and the swap. It stops once the current maximum already covers this count.
        while (true)
        {
            var max = Volatile.Read(ref _maxConcurrentSocketWrites);
            if (inFlight <= max)
                return;
            if (Interlocked.CompareExchange(ref _maxConcurrentSocketWrites, inFlight, max) == max)
                return;
        }
    }

    private async Task SendRawPacketAsync(byte[] packet, PaceLane lane = PaceLane.None, CancellationToken ct = default)
    {
        var (data, destination) = WrapForPath(packet, _peerEndPoint!);
        // Pacing is charged the wrapped size; PaceLane.None skips pacing entirely.
        if (lane != PaceLane.None)
            await PaceAsync(data.Length, lane, ct).ConfigureAwait(false);

        TrackSocketWriteStart();
        try
        {
            await _udpClient!.Client.SendToAsync(data, SocketFlags.None, destination, ct).ConfigureAwait(false);
            Interlocked.Add(ref _bytesSent, data.Length);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.MessageSize)
        {
            var seen = Interlocked.Increment(ref _mtuSendFailures);
            // This narrows by the framed size that reached the socket, relay wrapping included.
            // The log below reports the unwrapped packet size instead.
            NarrowPathCapacityAfter(data.Length, "a media send");
            if (seen <= 3 || seen % 100 == 0)
                _logger.LogWarning(
                    "[UDP-DIAG] {Size}B datagram refused by the socket (reason={Code}, count={Count}) — payload exceeds the path MTU",
                    packet.Length,
                    "UDP_MTU_FAILURE",
                    seen);
            // The rethrow ends the calling SendAsync or NACK pass, so the remaining fragments and
            // parity of that message are not sent. The capacity estimate has already been narrowed
            // for the next message.
            throw;
        }
        finally
        {
            // Decremented even when the send throws, so the in-flight count does not drift upward
            // after refusals or cancellation.
            Interlocked.Decrement(ref _socketWritesInFlight);
        }
    }

    /// <summary>
    /// The ceiling the fragment is carved to. It tracks the receive buffer rather than being
    /// carved once at construction.
    /// </summary>
    public int EffectiveFragmentPayloadBytes
    {
        get
        {
            var osReported = Volatile.Read(ref _maxFragmentPayload);
            var fallback = FragmentPayloadCeilingBytes;
            // A ceiling of zero means path capacity is still unknown and imposes no limit. For
            // example, an OS figure of 1,472, a ceiling of 1,200 and no peer figure give 1,200
            // before the receive-buffer cap.
            var usable = fallback > 0 && fallback < osReported ? fallback : osReported;
            var acceptedFragment = Volatile.Read(ref _peerAcceptedFragmentPayload);
            // A peer figure of zero likewise means no limit.
            if (acceptedFragment > 0 && acceptedFragment < usable)
                usable = acceptedFragment;
            return FragmentSizePolicy.CapForReceiveBuffer(usable, _udpSettings.ReceiveBufferBytes);
        }
    }

    /// <summary>
    /// Largest fragment this path can apparently carry, if capacity is known.
    /// </summary>
    /// <remarks>
    /// Exposed so a caller can tell the difference between the transport's ideal size and what
    /// the link currently allows.
    /// </remarks>
    public int FragmentPayloadCeilingBytes
    {
        get
        {
            var observed = ObservedPathMtuBytes;
            // A refused send is better evidence than silence: physics decided, so a
            // failed bracket floors at 1280 rather than waiting out to the fallback MTU.
            var mtu = observed > 0 ? observed : PathCapacityProbeFailed ? 1280 : 0;
            return mtu <= 0 ? 0 : UdpWireProtocol.FragmentPayloadForPath(mtu, CurrentRelayFramingBytes(), SocketAddressFamily);
        }
    }

    /// <summary>True after a smaller capacity rung also failed — a healthy path cannot get here.</summary>
    public bool PathCapacityProbeFailed => Volatile.Read(ref _capacityProbeFailed) != 0;

    /// <summary>
    /// Act on a send the socket refused as too large: narrow the capacity estimate to the
    /// largest rung below the refused size.
    /// </summary>
    private void NarrowPathCapacityAfter(int refusedFramedBytes, string cause)
    {
        var fallback = UdpWireProtocol.LargestCapacityRungBelow(refusedFramedBytes, SocketAddressFamily);
        if (fallback <= 0)
        {
            _logger.LogWarning(
                "[UDP-DIAG] {Size}B refused by the socket during {Cause}, below the smallest " +
                "probeable size — the capacity estimate stays {Kept}B rather than a guess",
                refusedFramedBytes,
                cause,
                Volatile.Read(ref _pathCapacityBytes));
            return;
        }

        var current = Volatile.Read(ref _pathCapacityBytes);
        // The estimate only ever narrows here, so a rung at or above the current estimate is
        // ignored. A current value of zero means unknown, so any rung is accepted.
        if (current > 0 && fallback >= current)
            return; // never a confirmed grow from here

        Volatile.Write(ref _pathCapacityBytes, fallback);
        // A refusal is a verdict rather than circumstantial evidence, so the observation
        // becomes due now.
        Interlocked.Exchange(ref _pathRemeasureDueTick, Environment.TickCount64);
        Interlocked.Increment(ref _capacityNarrowed);
        _logger.LogWarning(
            "[UDP-DIAG] Path capacity narrowed to {Size}B (observed MTU {Mtu}B) after {Cause} refused a " +
            "{Refused}B datagram — the path will be measured again (reason={Code})",
            fallback,
            ObservedPathMtuBytes,
            cause,
            refusedFramedBytes,
            "UDP_MTU_FAILURE");
    }

    /// <summary>
    /// Ask for a receive buffer large enough for an entire burst of fragments instead of whatever
    /// the OS default happens to be. A datagram that finds the kernel queue full is dropped
    /// where no retransmission happens, which is exactly the behaviour NACKs then have to report.
    /// </summary>
    /// <remarks>
    /// Some platforms refuse large buffers without extra process privileges and some clamp what
    /// they are given — so we count what we *asked* against what we are *offered*.
    /// </remarks>
    private void ApplyReceiveBuffer(UdpClient socket)
    {
        var wanted = FragmentSizePolicy.ReceiveBufferFor(
            EffectiveFragmentPayloadBytes,
            _udpSettings.ReceiveBufferBytes);
        // Logged when the fragment size demands more than the configured buffer.
        if (wanted > _udpSettings.ReceiveBufferBytes)
        {
            _logger.LogInformation(
                "[UDP-DIAG] Receive buffer raised from the configured {Configured}B to {Requested}B " +
                "so one {Payload}B-fragment burst fits the kernel queue",
                _udpSettings.ReceiveBufferBytes,
                wanted,
                EffectiveFragmentPayloadBytes);
        }
        try
        {
            socket.Client.ReceiveBufferSize = wanted;

            // Read back what the kernel actually granted; it may clamp the value or,
            // on Linux, double it for bookkeeping.
            var actual = socket.Client.ReceiveBufferSize;
            if (actual != wanted)
            {
                _logger.LogInformation(
                    "[UDP-DIAG] Receive buffer asked for {Requested}B; the kernel keeps {Kept}B",
                    wanted,
                    actual);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "[UDP-DIAG] Receive buffer of {Requested}B could not be set — the socket keeps its own default",
                wanted);
        }
    }

    public int ReceiveBufferBytes => _udpClient?.Client.ReceiveBufferSize ?? 0;

    /// <summary>Whether this socket refuses to fragment oversized datagrams, so a send beyond
    /// the route capability's observed MTU is rejected outright rather than fragmented.</summary>
    public bool SocketRefusesToFragment => _dontFragment;

    /// <summary>How many sends the operating system refused as too large to send (cumulative). Nonzero means the
    /// fragment size exceeded the path's actual capacity on the current connection — a capability regression.</summary>
    public long MtuSendFailures => Interlocked.Read(ref _mtuSendFailures);

    /// <summary>Number of times the capacity estimate was narrowed after a confirmed MTU refusal
    /// (cumulative per backend instance).</summary>
    public long PathCapacityNarrowed => Interlocked.Read(ref _capacityNarrowed);

    /// <summary>Number of regrows confirmed by the regrow policy (cumulative).</summary>
    public long PathCapacityRegrown => Interlocked.Read(ref _capacityRegrown);

    /// <summary>Largest fragment payload this path is currently believed to carry, or zero before any probing.</summary>
    public int PathCapacityBytes => Volatile.Read(ref _pathCapacityBytes);

    /// <summary>
    /// Largest IP datagram this path has been observed to carry for media, or zero before any
    /// observation.
    /// </summary>
    /// <remarks>
    /// Derived rather than stored separately: one number describes the capacity and this one derives
    /// from it by adding the path's header size, so the two can never disagree after one of them is
    /// narrowed on a refusal or raised later.
    /// </remarks>
    public int ObservedPathMtuBytes
    {
        get
        {
            var fragment = Volatile.Read(ref _pathCapacityBytes);
            // For example, a 1,472-byte capacity on IPv4 reads as a 1,500-byte MTU. Zero stays
            // zero, meaning not yet observed.
            return fragment <= 0 ? 0 : fragment + PathHeaderBytes;
        }
    }

    /// <summary>How long ago path capacity was last observed, in milliseconds; <see cref="long.MaxValue"/> if never.</summary>
    public long MillisecondsSinceCapacityProbe
    {
        get
        {
            var tick = Interlocked.Read(ref _pathCapacityProbedTick);
            // A tick of zero marks a path that has never been probed.
            return tick == 0 ? long.MaxValue : Environment.TickCount64 - tick;
        }
    }

    /// <summary>
    /// The address family of this socket: IPv6 when the socket is bound as IPv6, IPv4 otherwise.
    /// </summary>
    private AddressFamily SocketAddressFamily =>
        _udpClient?.Client.AddressFamily == AddressFamily.InterNetworkV6
            ? System.Net.Sockets.AddressFamily.InterNetworkV6
            : System.Net.Sockets.AddressFamily.InterNetwork;

    // IP plus UDP header bytes for this socket's address family.
    private int PathHeaderBytes => SocketAddressFamily == AddressFamily.InterNetworkV6 ? UdpWireProtocol.Ipv6UdpHeaderBytes : UdpWireProtocol.Ipv4UdpHeaderBytes;

    public int CurrentRelayFramingBytes()
    {
        if (!_useTurnRelay || _turnServerEndPoint is null)
            return 0;
        return TurnChannelOf(_peerEndPoint!) is not null
            ? UdpWireProtocol.TurnChannelFramingBytes // ChannelData binding — the relay leg costs 4 bytes per datagram
            : UdpWireProtocol.TurnSendIndicationFramingBytes(SocketAddressFamily);
    }

    private static void WriteFragmentHeader(byte[] packet, ushort msgId, int fragIdx, int totalFrags)
    {
        // The header is big-endian, 16 bits per field, so only the low 16 bits of the index and
        // total are kept.
        packet[0] = (byte)(msgId >> 8);
        packet[1] = (byte)(msgId & 0xFF);
        packet[2] = (byte)(fragIdx >> 8);
        packet[3] = (byte)(fragIdx & 0xFF);
        packet[4] = (byte)(totalFrags >> 8);
        packet[5] = (byte)(totalFrags & 0xFF);
    }

    /// <summary>A recovery packet: the parity of one row or column group of the message. Its fragment
    /// index is the data-fragment count plus the group index, so a pre-FEC receiver drops the whole
    /// datagram through its existing <c>fragIndex &gt;= totalFrags</c> validation. The FEC header
    /// carries the matrix shape and the 3-byte message length.</summary>
    private static byte[] BuildFecPacket(
        ushort msgId,
        int fecFragIdx,
        int totalDataFrags,
        byte cols,
        byte rows,
        int totalMsgLen,
        byte[] parity)
    {
        // The layout is the 6-byte fragment header, then cols, rows and a 24-bit message length,
        // so only the low 24 bits of the length survive. The total field holds the data-fragment
        // count, without parity.
        var packet = new byte[UdpWireProtocol.FragmentHeaderSize + UdpWireProtocol.FecMetaSize + parity.Length];
        WriteFragmentHeader(packet, msgId, fecFragIdx, totalDataFrags);
        packet[6] = cols;
        packet[7] = rows;
        packet[8] = (byte)(totalMsgLen >> 16);
        packet[9] = (byte)(totalMsgLen >> 8);
        packet[10] = (byte)(totalMsgLen & 0xFF);
        Buffer.BlockCopy(parity, 0, packet, 11, parity.Length);
        return packet;
    }

    /// <summary>
    /// XOR one data fragment into a group's parity buffer. The parity covers the fragment's bytes at their
    /// native length; the receiver zero-pads to the uniform payload before recovering, so the
    /// XOR identity still holds for shorter trailing fragments.
    /// </summary>
    private static void XorFragmentFromSource(
        byte[] parity,
        byte[] data,
        int dataOffset,
        int dataLength,
        int fragIdx,
        int payload)
    {
        var fragOffset = dataOffset + (fragIdx * payload);
        var fragLen = Math.Min(payload, dataLength - (fragIdx * payload));
        // A cell past the end of the message contributes nothing to the parity.
        if (fragLen <= 0)
            return;
        for (var b = 0; b < fragLen; b++)
            parity[b] ^= data[fragOffset + b];
    }

    private void HandleMediaDatagram(byte[] data, int length)
    {
        var msgId = (ushort)((data[0] << 8) | data[1]);
        var fragIndex = (data[2] << 8) | data[3];
        var totalFrags = (data[4] << 8) | data[5];

        // A single-fragment message bypasses reassembly entirely.
        if (fragIndex == 0 && totalFrags == 1)
            DeliverSingleFragment(data, length, msgId);
        else if (fragIndex >= totalFrags)
            // An index past the data fragments marks an FEC parity packet: cols/rows are
            // at data[6]/data[7], the message length at data[8..10].
            HandleFecParityPacket(data, length, msgId, fragIndex, totalFrags);
        else
            HandleDataFragment(data, length, msgId, fragIndex, totalFrags);
    }

    private void HandleReaderStopped(Exception error)
    {
        if (error is null || _disposed)
            return;

        // Set before the activity check, so the stop is recorded even when the backend was already
        // inactive.
        Interlocked.Exchange(ref _readerStopped, 1);

        _logger.LogWarning(
            error,
            "UDP receive loop stopped after the socket came up: {Message} (active={Active}, reason={Code})",
            error.Message,
            _active,
            "UDP_SOCKET_ERROR");

        if (!_active)
            return;

        // Cleared before the callback, so a later reader failure returns above instead of raising
        // the disconnect again.
        _active = false;

        try
        {
            OnDisconnected?.Invoke();
        }
        catch (Exception callbackError)
        {
            _logger.LogWarning(callbackError, "UDP disconnect handler threw");
        }
    }

    private async Task HandleControlAsync(byte[] data, int length, System.Net.IPEndPoint src)
    {
        if (_udpClient is null) return;

        switch (data[0])
        {
            case UdpWireProtocol.CtrlProbe: // Probe — echo it back
                LastProbeReceivedFrom = src;
                _logger.LogDebug("[UDP-DIAG] echoing probe from {Source}", src);
                // Only the exact correlated length or a bare probe byte gets an echo. Any other
                // length is noted but not answered.
                if (length == 1 + ProbeRunHeaderBytes)
                {
                    NotePeerPathToken(data.AsSpan(1, ProbeRunHeaderBytes));
                    await SendControlAsync(
                        UdpWireProtocol.BuildCorrelatedProbe(
                            UdpWireProtocol.CtrlProbeEcho,
                            data.AsSpan(1, ProbeRunHeaderBytes)),
                        src,
                        "correlated probe echo");
                }
                else if (length == 1)
                    await SendControlAsync(new byte[] { UdpWireProtocol.CtrlProbeEcho }, src, "legacy probe echo");
                return;

            case UdpWireProtocol.CtrlKeepalivePing: // Keepalive ping — respond with pong, echo peer's sequence number
            {
                // The four sequence bytes go back exactly as received, so the peer matches its own
                // ping without this side interpreting them.
                var pong = length >= 1 + 4
                    ? new byte[] { UdpWireProtocol.CtrlKeepalivePong, data[1], data[2], data[3], data[4] }
                    : new byte[] { UdpWireProtocol.CtrlKeepalivePong }; // Legacy client — pong without echo
                await SendControlAsync(pong, src, "keepalive pong");
                return;
            }

            case UdpWireProtocol.CtrlKeepalivePong: // Keepalive pong — match its sequence to a ping in flight; compute RTT
                RecordKeepaliveResponse(data, length);
                return;

            case UdpWireProtocol.CtrlNack: // NACK — the peer names fragments it never received
                await HandleNackAsync(data, length, src);
                return;

            case UdpWireProtocol.CtrlConfirm: // in-band confirmation
                // Only a bare one-byte datagram counts as confirmation; longer ones with this type
                // are ignored.
                if (length == 1)
                    RaiseInBandConfirmed();
                return;
        }
    }

    private void RecordKeepaliveResponse(byte[] data, int length)
    {
        // Any pong counts as liveness, including one that matches no ping or carries no sequence.
        Interlocked.Exchange(ref _lastResponseTick, Environment.TickCount64);

        if (length < 5)
        {
            // No sequence number. A partner that never introduced itself is one we cannot
            // verify, so its samples are kept out rather than folded into the series.
            Volatile.Write(ref _legacyPeerResponses, 1);
            _pings.NoteUnattributedAnswer();
            return;
        }

        var seen = BitConverter.ToUInt32(data, 1);
        if (_pings.TryAnswer(seen, Stopwatch.GetTimestamp(), out var sample, out var reordered))
            RecordKeepaliveRtt(sample, reordered);
        else
        {
            _pings.NoteStaleSequencedAnswer();
            _logger.LogDebug(
                "[UDP-DIAG] Keepalive pong for sequence {Seen} matches no ping in flight — {Verdict} (unanswered now {Unanswered})",
                seen,
                _pings.UnansweredCount > 0 ? "not clearing the miss streak" : "counted as a late answer",
                _pings.UnansweredCount);
        }
    }

    private void RecordKeepaliveRtt(double sample, bool reordered = false)
    {
        if (reordered)
        {
            // A higher ping was already answered, so this answer predates it and its elapsed
            // figure charges the path for time this side spent on the keepalive's own timer.
            Interlocked.Increment(ref _keepaliveReorderSamples);
            _logger.LogDebug(
                "[UDP-DIAG] Keepalive RTT sample {Rtt:F1}ms discarded: it answered an older ping than one already answered (reordered, smoothed stays {Smoothed:F1}ms, total {Count})",
                sample,
                _keepaliveRttMs,
                Interlocked.Read(ref _keepaliveReorderSamples));
            return;
        }

        // NaN marks the absence of any sample. The first sample seeds the average directly, with
        // jitter at zero.
        if (double.IsNaN(_keepaliveRttMs))
        {
            _keepaliveRttMs = sample;
            _keepaliveJitterMs = 0;
            _keepaliveJitterSampleMs = 0;
            _logger.LogInformation("[UDP-DIAG] Keepalive RTT first sample: {Rtt:F1}ms", sample);
        }
        else
        {
            // Jitter is measured against the smoothed RTT before this sample updates it. Updating
            // the RTT first would shrink every jitter sample.
            var delta = Math.Abs(sample - _keepaliveRttMs);
            _keepaliveJitterSampleMs = delta;
            // The old value keeps a weight of 0.75, and the new sample takes
            // IngressSmoothingAlpha.
            _keepaliveJitterMs = (_keepaliveJitterMs * 0.75) + (delta * IngressSmoothingAlpha);
            _keepaliveRttMs = (_keepaliveRttMs * 0.75) + (sample * IngressSmoothingAlpha);
        }
    }

    /// <summary>
    /// Send a small keepalive/control datagram (ping, pong, etc.) that doesn't
    /// need fragmentation.
    /// </summary>
    private Task SendControlAsync(byte[] packet, System.Net.IPEndPoint peer, string what) =>
        SendToPeerAsync(packet, peer, what);

    private async Task SendToPeerAsync(byte[] packet, IPEndPoint peer, string what)
    {
        if (_udpClient is null) return;
        try
        {
            var (data, destination) = WrapForPath(packet, peer);
            // Control datagrams go through UdpClient directly, so they are not paced and not
            // counted in socket writes or bytes sent. A too-large refusal here does not narrow the
            // capacity estimate, and any failure is logged and swallowed.
            await _udpClient.SendAsync(data, data.Length, destination).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            var failures = Interlocked.Increment(ref _keepaliveSendFailures);
            if (failures <= 3 || failures % CleanupIntervalMs == 0)
                _logger.LogWarning(
                    "UDP {What} to {Peer} failed ({Count} such failures): {Error}",
                    what,
                    peer,
                    failures,
                    ex.Message);
        }
    }

    private void DeliverSingleFragment(byte[] data, int length, ushort msgId)
    {
        // Retransmitted or a late duplicate of a frame already surfaced.
        if (IsRecentlyCompleted(msgId))
        {
            RecordLateDuplicateOfCompleted(msgId, 0, 1);
            return;
        }

        NoteMessageCompleted();
        // The message is marked completed before the handler runs, so a later duplicate is counted
        // as late rather than delivered twice.
        RememberCompleted(msgId);
        // The payload is everything after the 6-byte header.
        var payload = new byte[length - UdpWireProtocol.FragmentHeaderSize];
        Buffer.BlockCopy(data, UdpWireProtocol.FragmentHeaderSize, payload, 0, payload.Length);
        RaiseDataReceived(payload, payload.Length, new ReassemblyEvidence(1, 1, 0, false, msgId, _lastSourceEndPoint));
    }

    private void RaiseDataReceived(
        byte[] payload,
        int length,
        ReassemblyEvidence evidence)
    {
        try
        {
            OnDataReceived?.Invoke(payload, length, evidence);
        }
        catch (Exception handlerError)
        {
            // The receive loop outlives its subscriber. An escaping handler
            // exception terminates the loop, and the connection's own watchdog
            // cannot tell that has happened — its consumer keeps reporting
            // connected for a path that has gone silent.
            _logger.LogWarning(handlerError, "UDP data handler threw — receive loop kept alive");
        }
    }

    private void HandleFecParityPacket(byte[] data, int length, ushort msgId, int fragIndex, int totalFrags)
    {
        // This method never creates a reassembly buffer, so parity only helps a message that
        // already has one. Parity for an unknown ID is counted and dropped.
        if (!_reassemblyBuffers.TryGetValue(msgId, out var buffer))
        {
            var late = Interlocked.Increment(ref _lateParityDropped);
            if (late <= 3 || late % 100 == 0)
                _logger.LogDebug(
                    "[UDP] FEC parity for message {MsgId} arrived after that message was finished or expired (count={Count}, reason={Code})",
                    msgId,
                    late,
                    "FRAME_REASSEMBLY_FAILED");
            return;
        }

        if (length < UdpWireProtocol.FragmentHeaderSize + UdpWireProtocol.FecMetaSize)
        {
            var malformed = Interlocked.Increment(ref _malformedFecDropped);
            if (malformed <= 3 || malformed % 100 == 0)
                _logger.LogWarning(
                    "[UDP] FEC parity for message {MsgId} is {Length} byte(s), too short to carry its matrix — discarded (count={Count}, reason={Code})",
                    msgId,
                    length,
                    malformed,
                    "FRAME_REASSEMBLY_FAILED");
            return;
        }

        // Groups 0 to rows-1 are row parity and the rest are column parity, matching the sender's
        // index layout.
        var parityGroup = fragIndex - totalFrags;
        var cols = data[6];
        var rows = data[7];
        var declaredMessageLength = (data[8] << 16) | (data[9] << 8) | data[10];
        var parityLen = length - UdpWireProtocol.FragmentHeaderSize - UdpWireProtocol.FecMetaSize;
        var parity = new byte[parityLen];
        Buffer.BlockCopy(data, 11, parity, 0, parityLen);

        long deltaParity = 0;
        // Both dimensions must be 1..30, and the matrix must have a cell for every data fragment;
        // otherwise the parity is discarded.
        if (cols >= 1 && cols <= FecMatrixLayout.MaxSide && rows >= 1 && rows <= FecMatrixLayout.MaxSide && (rows * cols) >= totalFrags)
        {
            deltaParity = buffer.AddFecPacket(parityGroup, parity, cols, rows, declaredMessageLength);
        }
        else
        {
            var malformed = Interlocked.Increment(ref _malformedFecDropped);
            if (malformed <= 3 || malformed % 100 == 0)
                _logger.LogWarning(
                    "[UDP] FEC parity for message {MsgId} declares an unusable matrix ({Rows}x{Cols} for {Frags} fragment(s) — discarded (count={Count}, reason={Code})",
                    msgId,
                    rows,
                    cols,
                    totalFrags,
                    malformed,
                    "FRAME_REASSEMBLY_FAILED");
        }

        // Track the repair packet's own footprint so a parity burst counts against the
        // buffered bytes too.
        if (deltaParity > 0)
            Interlocked.Add(ref _bufferedFragmentBytes, deltaParity);
        // TryRecover runs even when this packet's parity was discarded above.
        var deltaRecovery = buffer.TryRecover();
        if (deltaRecovery > 0)
            Interlocked.Add(ref _bufferedFragmentBytes, deltaRecovery);

        if (buffer.IsComplete)
            CompleteMessage(msgId, buffer, totalFrags, true);
    }
}
