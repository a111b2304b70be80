using Priretec.RD.Client.Core.Network;
using Priretec.RD.Client.Core.Network.Tcp;
using Priretec.RD.App.Services.Models;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.App.Services;

/// <summary>
/// NETWORK DIAGNOSTIC SERVICE — bridges the live session state and the configuration
/// service for the diagnostic UI and the next-connection suggestion.
/// </summary>
public sealed class NetworkDiagnosticService
{
    private readonly NetworkConfigService _config;
    private readonly HostSessionManager _hosts;
    private readonly ViewerSessionManager _viewers;
    private readonly ILogger<NetworkDiagnosticService> _logger;
    private long _lastRelayBytesIn;
    private long _lastRelayBytesOut;
    private long _lastUdpBytesIn;
    private long _lastUdpBytesOut;
    private long _lastMediaFramesReceived;
    private long _lastPeerRendered;
    private StreamTransport? _sampled;
    private DateTime _lastNetworkChangeUtc;
    // An endpoint count at or above this marks the NAT mapping unstable.
    // WHERE IT IS USED: `Observe`.
    private const int UnstableEndpointChanges = 3;
    private DateTime _lastThroughputUtc = DateTime.UtcNow;
    private string _lastNetworkChange = "";

    public NetworkDiagnosticService(
        NetworkConfigService config,
        HostSessionManager hosts, ViewerSessionManager viewers,
        ILogger<NetworkDiagnosticService> logger)
    {
        _config = config;
        _hosts = hosts;
        _viewers = viewers;
        _logger = logger;
        // The OS reporting a connectivity change is recorded, so later readings
        // can tell how long ago the network moved.
        Microsoft.Maui.Networking.Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
    }

    private void OnConnectivityChanged(
        object? sender, Microsoft.Maui.Networking.ConnectivityChangedEventArgs e)
    {
        // The time and name are stored before the reset and before ReportChanged, so handlers and
        // later readings already see the new change.
        _lastNetworkChangeUtc = DateTime.UtcNow;
        _lastNetworkChange = e.NetworkAccess.ToString();
        _logger.LogWarning(
            "[TRANSPORT] Network access changed to {Change} (reason={Code}, kind={Kind}) " +
            "— UDP measurements from before this moment describe a network that is gone",
            _lastNetworkChange, "NETWORK_CHANGED", "TRANSPORT");
        ResetFileLinkBudgets(_lastNetworkChange);

        // This is raised only after the budget reset has run.
        ReportChanged?.Invoke();
    }

    // A network switch need not drop the file link, so without this the budgets
    // measured on the old network survive the switch.
    // WHERE IT IS USED: the connectivity handler.
    private void ResetFileLinkBudgets(string change)
    {
        List<TcpFileLinkCoordinator> links = new();
        try
        {
            TcpFileLinkCoordinator? host = _hosts.CurrentSession?.TcpFileLink;
            if (host is not null) links.Add(host);
            foreach (var viewer in _viewers.Sessions)
            {
                TcpFileLinkCoordinator? link = viewer.TcpFileLink;
                if (link is not null) links.Add(link);
            }
        }
        catch (Exception ex)
        {
            // If enumerating the sessions throws, no coordinator is reset, not even those already
            // collected.
            _logger.LogDebug("Could not enumerate file links for a budget reset: {Error}", ex.Message);
            return;
        }

        // Distinct drops repeated coordinators, so each is notified once. A failure on one is
        // logged and the rest are still notified.
        foreach (TcpFileLinkCoordinator coordinator in links.Distinct())
        {
            // Only NetworkAccess.None, meaning no connectivity at all, flags the reset as
            // untrusted. The comparison is against the enum name as recorded by the handler.
            bool untrusted = string.Equals(change, "None", StringComparison.Ordinal);
            try { coordinator.NotifyNetworkChanged("connectivity:" + change, untrusted); }
            catch (Exception ex)
            {
                _logger.LogDebug("File-link budget reset failed: {Error}", ex.Message);
            }
        }
    }

    public NetworkDiagnosticReport? LastReport { get; private set; }

    /// <summary>
    /// SAVE A SESSION REPORT — writes every fact available about the current
    /// connection to a file in the local diagnostics folder and returns its path,
    /// or null with an error message.
    /// </summary>
    public string? SaveSessionReport(out string? error)
    {
        // On success the error stays empty rather than null.
        error = "";
        (StreamTransport? transport, bool isHost) = PickSession();
        // With no connected transport, nothing is written.
        if (transport is null) { error = "اتصال فعالی برای گزارش وجود ندارد."; return null; }

        DateTime now = DateTime.UtcNow;
        // Side combines the role and the UTC time, as in "viewer-yyyyMMdd-HHmmss".
        SessionDiagnosticsInput input = new(
            now, $"{(isHost ? "host" : "viewer")}-{now:yyyyMMdd-HHmmss}",
            null, _config.Optimizer?.Profile ?? Priretec.RD.Client.Core.Network.LinkProfile.Normal,
            transport.ActiveLayer.ToString(), transport.LastHealth,
            null, null,
            _config.Optimizer?.History)
        {
            TransferTimeline = TransferTimeline()
        };
        string directory = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Priretec.RD", "diagnostics");
        string? path = SessionDiagnosticsReport.Write(directory, input);
        // Write returns null when the file could not be written; the message names the folder.
        if (path is null) error = $"نوشتن فایل در «{directory}» ممکن نشد.";
        return path;
    }

    // Raised when the network changes or a diagnostic run completes.
    public event Action? ReportChanged;

    // A file transfer plays out on the file link and not the stream link.
    // Host before viewers. WHERE IT IS USED: SaveSessionReport.
    private IReadOnlyList<string>? TransferTimeline()
    {
        TcpFileLinkCoordinator? host = _hosts.CurrentSession?.TcpFileLink;
        if (host is not null)
        {
            IReadOnlyList<string>? rendered = host.Session?.Timeline.Render(20);
            // An empty timeline is skipped, so a viewer's entries are returned when the host has
            // none. Only the first non-empty timeline is returned.
            if (rendered is { Count: > 0 }) return rendered;
        }
        foreach (ViewerSession viewer in _viewers.Sessions)
        {
            TcpFileLinkCoordinator? link = viewer.TcpFileLink;
            if (link is null) continue;
            IReadOnlyList<string>? rendered = link.Session?.Timeline.Render(20);
            if (rendered is { Count: > 0 }) return rendered;
        }
        return null;
    }

    /// <summary>
    /// The host session wins over viewers, and only a connected transport counts. Among viewers the
    /// first connected one is taken. With none, the result is (null, false).
    /// </summary>
    private (StreamTransport? Transport, bool IsHost) PickSession()
    {
        StreamTransport? host = _hosts.CurrentSession?.CurrentTransport;
        if (host is not null && host.IsConnected) return (host, true);

        foreach (ViewerSession viewer in _viewers.Sessions)
        {
            StreamTransport? transport = viewer.CurrentTransport;
            if (transport is not null && transport.IsConnected) return (transport, false);
        }
        return (null, false);
    }

    /// <summary>
    /// ENGINEER'S VIEW — reads the live session and the configuration service's
    /// effective parameters directly, so the diagnostic page can show what the
    /// transport is actually using.
    /// </summary>
    public LiveLinkStats CaptureLiveStats()
    {
        // This is filled in only when TryParse accepts the dialled URI. TurnTransport stays null
        // otherwise.
        TurnEndpoint dialled = default;
        var (transport, isHost) = PickSession();
        EffectiveNetworkConfig effective = _config.Effective;
        AutoNetworkOptimizer? optimizer = _config.Optimizer;
        // Without a session the stats still carry the configured bitrate, fragment payload, TURN
        // mode and optimizer rung, so the page can show the settings.
        if (transport is null)
        {
            return new LiveLinkStats
            {
                HasSession = false,
                MediaState = MediaSessionState.Unsupported,
                MediaPhase = MediaDisplayPhase.Idle,
                QualityRung = optimizer?.CurrentRung ?? 0,
                QualityRungCount = optimizer?.RungCount ?? 1,
                EffectiveBitrateBps = effective.Video.MaxBitrateBps,
                MaxFragmentPayload = effective.Udp.MaxFragmentPayload,
                TurnMode = effective.Turn.Mode,
            };
        }

        // This is null when the active backend is not UDP. Every UDP-only field then falls back to
        // 0, false, null or the configured value.
        UdpTransportBackend? udp = transport.ActiveBackend as UdpTransportBackend;
        ConnectionQualityMonitor? monitor = transport.QualityMonitor;
        QualitySnapshot? snapshot = monitor?.Snapshot;
        DateTime now = DateTime.UtcNow;
        // Throughput is a RATE, so it needs a re-base on every sample — a
        // one-second poll taken five seconds after the last one must not count
        // five seconds of traffic as one second's worth.
        double span = Math.Max(0.25, (now - _lastThroughputUtc).TotalSeconds);
        // Rates are only taken when the previous sample came from this same transport. After a
        // switch, the stored counters belong to another connection, so the first sample reports 0
        // for throughput and frame rate.
        bool sampledPrevious = ReferenceEquals(_sampled, transport);
        // Relayed bytes are what rode the relay allocation; the share is taken
        // against everything observed on both paths.
        long udpIn = udp?.BytesReceived ?? 0, udpOut = udp?.BytesSent ?? 0;
        long relayIn = transport.RelayBytesReceived, relayOut = transport.RelayBytesSent;
        // Negative counters are clamped to 0, so they cannot shrink the total or push the share
        // outside 0 to 1.
        long relayed = Math.Max(0, relayIn) + Math.Max(0, relayOut);
        long totalBytes = relayed + Math.Max(0, udpIn) + Math.Max(0, udpOut);
        // The share is only defined once something moved — a freshly connected
        // session has no split to report. WHERE IT IS USED: `RelayedByteShare`.
        double? share = totalBytes <= 0 ? null : (double)relayed / totalBytes;
        long media = transport.MediaFramesReceived;
        // Frames the peer reports having rendered. WHERE IT IS USED: VideoFps on the host.
        long peerRendered = transport.LastHealth?.PeerRenderedFrames ?? 0;
        // Throughput is the counter change divided by span, in bytes per second. It uses the UDP
        // counters when a UDP backend is active and the relay counters otherwise: 600000 more
        // bytes over 2 s gives 300000. The 0.25 s floor on span means a poll 0.1 s after the last
        // one divides by 0.25. VideoFps works the same way on frames, rounded to one decimal: 45
        // frames over 1.5 s is 30.0. A MediaSilenceMs of int.MaxValue and a negative renewal time
        // both show as null.
        LiveLinkStats stats = new()
        {
            HasSession = true,
            Side = isHost ? "میزبان" : "بیننده",
            Transport = transport.LayerDisplay,
            State = transport.State,
            MediaState = transport.MediaState,
            MediaPhase = transport.MediaPhase,
            MediaReason = transport.MediaReason,
            FirstFrameAckMs = transport.FirstFrameAckMs,
            Health = monitor?.Health ?? (transport.LastHealth?.PeerReportsDeadPath == true
                ? Priretec.RD.Client.Core.Network.PathHealth.Dead : Priretec.RD.Client.Core.Network.PathHealth.Unknown),
            RttMs = snapshot is { SmoothedRttMs: > 0 } ? snapshot.SmoothedRttMs : null,
            JitterMs = snapshot?.SmoothedJitterMs,
            LossRate = snapshot is { SmoothedLossRate: > 0 } or { Health: Priretec.RD.Client.Core.Network.PathHealth.Dead }
                ? snapshot.SmoothedLossRate : null,
            DownloadBps = sampledPrevious ? (long)Math.Max(0, ((udp is not null ? udpIn : relayIn) - (udp is not null ? _lastUdpBytesIn : _lastRelayBytesIn)) / span) : 0,
            UploadBps = sampledPrevious ? (long)Math.Max(0, ((udp is not null ? udpOut : relayOut) - (udp is not null ? _lastUdpBytesOut : _lastRelayBytesOut)) / span) : 0,
            RelayedBytes = relayed,
            RelayedByteShare = share,
            ObservedBytes = totalBytes,
            DirectAttempts = transport.DirectAttempts,
            DirectSuccessRate = transport.DirectSuccessRate,
            // On the host the frames the peer rendered, on a viewer the frames
            // this side received.
            VideoFps = Math.Round((sampledPrevious ? Math.Max(0, (isHost ? peerRendered : media) - (isHost ? _lastPeerRendered : _lastMediaFramesReceived)) : 0) / span, 1),
            FrameDeliveryRatio = transport!.PeerDeliveryRatio,
            LastUdpPacketMs = udp?.MillisecondsSinceLastPacket,
            LastVideoFrameMs = transport.MediaSilenceMs == int.MaxValue ? null : (int?)transport.MediaSilenceMs,
            LastKeepaliveMs = udp?.MillisecondsSinceLastResponse,
            LastFallbackReason = transport.LastFailureReason,
            TransportFailures = transport.TransportFailures,
            EndpointChanges = udp?.EndpointChanges ?? 0,
            // SINCE A NETWORK EVENT — derived at reading time from the latest
            // connectivity signal and the socket's own record.
            NetworkChangeAgoMs = NetworkChangeAgoMs(transport),
            NetworkChange = _lastNetworkChange,
            NetworkAvailable = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(),
            BoundSocketAddress = transport.BoundSocketAddress,
            ReflexiveAddress = transport.ReflexiveAddress,
            NatType = transport.NatClassification.Type,
            NatReason = transport.NatClassification.Reason,
            NatEndpointIndependent = transport.NatClassification.EndpointIndependentMapping,
            NatMappingChanges = transport.NatMappingChangeCount,
            InterfaceChanges = transport.NetworkChangeCount,
            // The transport's own catalogue, or a fresh snapshot when it has none.
            InterfaceList = NetworkInterfaceCatalog.Summarize(
                transport.LocalInterfaces.Count > 0 ? transport.LocalInterfaces : NetworkInterfaceCatalog.Snapshot()),
            InterfaceTrace = transport.InterfaceSelectionTrace,
            MtuEstimate = udp?.ObservedPathMtuBytes ?? 0,
            QualityRung = optimizer?.CurrentRung ?? 0,
            QualityRungCount = optimizer?.RungCount ?? 1,
            EffectiveBitrateBps = effective.Video.MaxBitrateBps,
            MaxFragmentPayload = effective.Udp.MaxFragmentPayload,
            EffectiveFragmentPayload = udp?.EffectiveFragmentPayloadBytes ?? effective.Udp.MaxFragmentPayload,
            TurnMode = effective.Turn.Mode,
            // What was dialled.
            TurnServerUri = udp?.TurnDialledUri,
            TurnTransport = udp?.TurnDialledUri is not null && TurnEndpoint.TryParse(udp.TurnDialledUri, out dialled)
                ? TurnEndpoint.TransportName(dialled.Transport) : null,
            TurnAllocated = udp?.TurnIsAllocated ?? false,
            TurnRelayAddress = udp?.TurnRelayEndPoint?.ToString(),
            TurnPermissionActive = udp?.TurnPermissionActive ?? false,
            TurnFraming = udp?.TurnFraming,
            TurnRelayRttMs = udp?.RelayProbeRtt?.TotalMilliseconds,
            TurnLifetimeSeconds = udp is { TurnIsAllocated: true } ? udp.TurnLifetimeSeconds : null,
            TurnRenewalDueMs = udp?.TurnRenewalDueMs is int due && due >= 0 ? due : null,
            TurnRefreshCount = udp?.TurnRefreshCount,
            TurnLastError = udp?.TurnLastError,
            Utc = now
        };
        // Every sample re-bases the counters for the next poll's `span`.
        _lastUdpBytesIn = udpIn; _lastUdpBytesOut = udpOut;
        // These stores must run after the stats above are built, because those read the previous
        // values.
        _lastRelayBytesIn = relayIn; _lastRelayBytesOut = relayOut;
        _lastMediaFramesReceived = media;
        _lastPeerRendered = peerRendered;
        _lastThroughputUtc = now;
        // Remembering the transport lets the next poll check that the counters it subtracts belong
        // to the same connection.
        _sampled = transport;
        return stats;
    }

    // WHERE IT IS USED: CaptureLiveStats ("مدت از آخرین رویداد شبکه") and Observe.
    private double? NetworkChangeAgoMs(StreamTransport? transport)
    {
        // A default DateTime means no connectivity event has arrived since construction.
        double? fromSignal = _lastNetworkChangeUtc == default
            ? null : Math.Max(0, (DateTime.UtcNow - _lastNetworkChangeUtc).TotalMilliseconds);
        double? fromSocket = transport?.MillisecondsSinceNetworkChange;
        // The smaller of the two ages wins, so the most recent event counts. A signal 5000 ms ago
        // and a socket change 1200 ms ago give 1200. With neither, the result is null.
        if (fromSocket is { } a) fromSignal = fromSignal is { } b ? Math.Min(b, a) : a;
        return fromSignal;
    }

    /// <summary>
    /// Builds the diagnostic observation from the live session — RTT, jitter,
    /// loss, keepalive timing, NAT stability signals, and MTU failures. The
    /// same observation drives the diagnostic page, the advice, and the
    /// suggested configuration. WHAT USES IT: RunDiagnostic.
    /// </summary>
    public NetworkObservation Observe()
    {
        var (transport, isHost) = PickSession();
        if (transport is null) return new NetworkObservation { HasSession = false };

        EffectiveNetworkConfig effective = _config.Effective;
        UdpTransportBackend? udp = transport.ActiveBackend as UdpTransportBackend;
        ConnectionQualityMonitor? monitor = transport.QualityMonitor;
        QualitySnapshot? snapshot = monitor?.Snapshot;
        TransportHealth? health = transport.LastHealth;
        // The host captures a fresh video snapshot. A viewer uses the last snapshot of the session
        // whose transport is the one picked, matched by reference.
        DiagSnapshot? video = isHost
            ? _hosts.CurrentSession?.CaptureVideoSnapshot()
            : _viewers.Sessions.FirstOrDefault(s => ReferenceEquals(s.CurrentTransport, transport))?.LastSnapshot;

        // Missing readings become 0 here rather than null. Missing times become double.MaxValue,
        // so the advisor reads them as long ago. The endpoint change count is capped at
        // int.MaxValue when narrowed to int.
        return new NetworkObservation
        {
            HasSession = true,
            IsDirectUdp = transport.IsDirectUdp,
            Transport = transport.ActiveBackendName,
            RttMs = snapshot?.SmoothedRttMs ?? udp?.KeepaliveRttMs ?? 0,
            JitterMs = snapshot?.SmoothedJitterMs ?? 0,
            LossRate = snapshot?.SmoothedLossRate ?? 0,
            Health = monitor?.Health ?? Priretec.RD.Client.Core.Network.PathHealth.Unknown,
            UdpValidated = transport.State is TransportState.Connected or TransportState.FallingBackToTcp,
            ControlAlive = transport.IsConnected,
            // The peer's own delivery report first, the local video snapshot otherwise.
            FrameDeliveryRatio = transport!.PeerDeliveryRatio ?? video?.DeliveryRatio,
            PeerReportsDeadPath = transport.PeerReportsDeadPath ||
                (video?.ReceiverReportsDeadPath ?? false),
            ConsecutiveKeepaliveMisses = health?.ConsecutiveMissedKeepalives ?? 0,
            KeepaliveIntervalMs = effective.KeepAlive.IntervalMs,
            KeepaliveTimeoutMs = effective.KeepAlive.ResponseTimeoutMs,
            // COUNT, NOT DEPARTURES FROM THE FIRST READING.
            NatMappingUnstable = udp is not null
                && udp.EndpointChanges >= UnstableEndpointChanges,
            EndpointChanges = (int)Math.Min(int.MaxValue, udp?.EndpointChanges ?? 0),
            MtuEstimate = udp?.ObservedPathMtuBytes ?? 0,
            MtuSendFailures = udp?.MtuSendFailures ?? 0,
            MaxFragmentPayload = effective.Udp.MaxFragmentPayload,
            EffectiveFragmentPayload = udp?.EffectiveFragmentPayloadBytes ?? effective.Udp.MaxFragmentPayload,
            // No network change seen reads as one long ago.
            MillisecondsSinceNetworkChange = NetworkChangeAgoMs(transport) ?? double.MaxValue,
            VideoFps = video?.Fps ?? 0,
            // The configured ceiling on the host; a viewer does not send video.
            LinkBitrateBps = isHost ? effective.Video.MaxBitrateBps : 0,
            // The video snapshot's measured throughput.
            RelayThroughputBps = video?.MeasuredThroughputBps ?? 0,
            StableSeconds = transport.CaptureMeasurements(0, null, 0, false).StableSeconds,
            TransportFailures = transport.TransportFailures,
            LastFallbackReason = transport.LastFailureReason ?? "",
            MediaSilenceMs = transport.MediaSilenceMs == int.MaxValue
                ? double.MaxValue : transport.MediaSilenceMs,
        };
    }

    public NetworkDiagnosticReport RunDiagnostic()
    {
        NetworkObservation observation = Observe();
        IReadOnlyList<NetworkRecommendation> recommendations = NetworkAdvisor.Advise(observation);
        NetworkConfiguration suggested = NetworkAdvisor.SuggestConfiguration(
            observation, _config.User, out IReadOnlyList<string> notes);
        NetworkDiagnosticReport report = new()
        {
            Utc = DateTime.UtcNow, Observation = observation,
            Recommendations = recommendations, Suggested = suggested, AppliedNotes = notes
        };
        // LastReport is set before ReportChanged fires, so handlers and a later ApplySuggestion
        // see this report.
        LastReport = report;
        foreach (NetworkRecommendation recommendation in recommendations)
            _logger.LogInformation(
                "[DIAGNOSTIC] {Severity} {Code}: {Finding} (advice={Advice}, parameter={Parameter}, value={Value})",
                recommendation.Severity, recommendation.Code, recommendation.Finding,
                recommendation.Advice, recommendation.Parameter ?? "-", recommendation.SuggestedValue ?? "-");
        ReportChanged?.Invoke();
        return report;
    }

    /// <summary>
    /// APPLIES THE PROPOSED SUGGESTION — explicitly, on a user action, copying each
    /// settings section of the suggestion through the configuration service.
    /// </summary>
    public bool ApplySuggestion(out string? error)
    {
        error = "";
        // LastReport is read once, so the suggestion applied and the notes logged come from the
        // same report even if a new run replaces it meanwhile.
        NetworkDiagnosticReport? report = LastReport;
        NetworkConfiguration? suggested = report?.Suggested;
        if (report is null || suggested is null)
        {
            error = "پیشنهادی برای اعمال وجود ندارد.";
            return false;
        }
        // Only these eight sections are taken from the suggestion; any other section of the
        // configuration keeps its current value. A false result sets the error message and logs
        // nothing.
        bool applied = _config.Apply(c =>
        {
            c.KeepAlive = NetworkSettingsCopies.Copy(suggested.KeepAlive);
            c.Probe = NetworkSettingsCopies.Copy(suggested.Probe);
            c.Udp = NetworkSettingsCopies.Copy(suggested.Udp);
            c.HolePunch = NetworkSettingsCopies.Copy(suggested.HolePunch);
            c.Fallback = NetworkSettingsCopies.Copy(suggested.Fallback);
            c.Recovery = NetworkSettingsCopies.Copy(suggested.Recovery);
            c.Video = NetworkSettingsCopies.Copy(suggested.Video);
            c.Diagnostics = NetworkSettingsCopies.Copy(suggested.Diagnostics);
        }, "advisor-suggestion");
        if (applied) _logger.LogInformation(
            "[DIAGNOSTIC] Suggestion applied by user: {Changes} (reason=ADVISOR_APPLIED)",
            string.Join(", ", report.AppliedNotes));
        else error = "اعمال نشد — مقادیر پیشنهادی نامعتبر بودند.";
        return applied;
    }
}
