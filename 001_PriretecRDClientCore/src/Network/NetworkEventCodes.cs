namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Taxonomy of structured connectivity codes surfaced through NetworkDiagnostics
/// events. Keeping them as constants gives the log viewer stable identifiers
/// without coupling it to the moving transport implementation.
/// </summary>
public static class NetworkEventCodes
{
    /// <summary>
    /// These values are what logs and the viewer key on. Kind and the predicates compare them by
    /// exact string, so changing a value's spelling moves it to Kind's MONITORING default.
    /// </summary>
    public const string UdpProbeFailed = "UDP_PROBE_FAILED";
    public const string UdpBidirectionalValidationFailed = "UDP_BIDIRECTIONAL_VALIDATION_FAILED";
    /// <summary>
    /// ForReason reaches this from four reasons: "udp-dead", "inbound-silence", "media-stalled" and
    /// "peer-reports-no-delivery". Local and peer-reported delivery loss therefore share one code.
    /// </summary>
    public const string UdpMediaDeliveryTimeout = "UDP_MEDIA_DELIVERY_TIMEOUT";
    public const string UdpKeepaliveTimeout = "UDP_KEEPALIVE_TIMEOUT";
    public const string UdpSocketError = "UDP_SOCKET_ERROR";
    public const string UdpEndpointChanged = "UDP_ENDPOINT_CHANGED";
    /// <summary>
    /// Kept apart from UdpSocketError: "socket-message-too-long" lands here while other send
    /// refusals land on the socket code.
    /// </summary>
    public const string UdpMtuFailure = "UDP_MTU_FAILURE";
    /// <summary>
    /// No ForReason arm names this; it is produced only by the normalizing default, e.g. from
    /// "clipboard-window-resized". Kind has no arm for it and returns MONITORING.
    /// </summary>
    public const string ClipboardWindowResized = "CLIPBOARD_WINDOW_RESIZED";
    public const string UdpOneWayHostToViewer = "UDP_ONE_WAY_HOST_TO_VIEWER";
    public const string UdpOneWayViewerToHost = "UDP_ONE_WAY_VIEWER_TO_HOST";
    /// <summary>
    /// Health watchdog verdict: media was flowing, then stopped arriving at BOTH
    /// endpoints. Neither peer is at fault, so recovery is a path change (relay),
    /// never a renderer or encoder restart.
    /// </summary>
    public const string UdpMediaStalled = "UDP_MEDIA_STALLED";
    /// <summary>
    /// The four PATH_UNSTABLE codes are TRANSPORT in Kind and are also reported by MediaStillOnUdp.
    /// </summary>
    public const string PathUnstableRtt = "PATH_UNSTABLE_RTT";
    public const string PathUnstableJitter = "PATH_UNSTABLE_JITTER";
    public const string PathUnstableLoss = "PATH_UNSTABLE_LOSS";
    public const string PathUnstableDelivery = "PATH_UNSTABLE_DELIVERY";
    public const string HolePunchDisabled = "HOLE_PUNCH_DISABLED";
    public const string TcpPunchAttempt = "TCP_PUNCH_ATTEMPT";
    public const string TcpPunchSucceeded = "TCP_PUNCH_SUCCEEDED";
    public const string TcpPunchFailed = "TCP_PUNCH_FAILED";
    public const string TcpPunchTimeout = "TCP_PUNCH_TIMEOUT";
    public const string TcpPunchSelected = "TCP_PUNCH_SELECTED";
    public const string TcpPunchUnsupported = "TCP_PUNCH_UNSUPPORTED";
    public const string TcpPunchBackoff = "TCP_PUNCH_BACKOFF";
    public const string Ipv6PunchAttempt = "IPV6_PUNCH_ATTEMPT";
    public const string Ipv6PunchResult = "IPV6_PUNCH_RESULT";
    public const string TransportSelected = "TRANSPORT_SELECTED";

    public const string VideoStall = "VIDEO_STALL";
    /// <summary>
    /// TRANSPORT in Kind but excluded from MediaStillOnUdp, unlike TurnRelayFallback.
    /// </summary>
    public const string RelayFallback = "RELAY_FALLBACK";
    public const string HostCaptureStalled = "HOST_CAPTURE_STALLED";
    public const string HostEncoderStalled = "HOST_ENCODER_STALLED";
    public const string HostEncoderFailed = "HOST_ENCODER_FAILED";
    /// <summary>
    /// The only reassembly code Kind treats as TRANSPORT. The eviction, late and duplicate fragment
    /// codes are MONITORING, and IsLocalPipeline includes none of the four.
    /// </summary>
    public const string FrameReassemblyFailed = "FRAME_REASSEMBLY_FAILED";
    public const string ReassemblyBufferEvicted = "REASSEMBLY_BUFFER_EVICTED";
    public const string LateFragmentDiscarded = "LATE_FRAGMENT_DISCARDED";
    public const string DuplicateFragmentDiscarded = "DUPLICATE_FRAGMENT_DISCARDED";
    public const string FrameDecodeFailed = "FRAME_DECODE_FAILED";
    /// <summary>
    /// The decoder thread has had no progress (no frame delivered, no clean
    /// input loss) for several seconds while frames keep arriving. Distinct
    /// from libavcodec stalling inside a call: those are resolved by the
    /// supervisor's bounded deadline and surface as <see cref="FrameDecodeFailed"/>
    /// instead. This code covers a wedged parser or renderer hand-off, which
    /// the deadline never sees because the worker still loops and diagnoses.
    /// </summary>
    public const string DecodeStalled = "DECODE_STALLED";
    public const string RenderBackpressure = "RENDER_BACKPRESSURE";
    public const string FrameStale = "FRAME_STALE";
    public const string FrameBeforeKeyframe = "FRAME_BEFORE_KEYFRAME";
    public const string KeyframeRequestThrottled = "KEYFRAME_REQUEST_THROTTLED";
    public const string KeyframeNotReceived = "KEYFRAME_NOT_RECEIVED";
    public const string KeyframeRecoveryExpired = "KEYFRAME_RECOVERY_EXPIRED";
    public const string DecodeNeedsMoreInput = "DECODE_NEEDS_MORE_INPUT";
    public const string RendererUnavailable = "RENDERER_UNAVAILABLE";
    public const string FrameNotSent = "FRAME_NOT_SENT";

    /// <summary>
    /// Media traffic observed on the extra standby path while another path
    /// carries the connection. Names an asymmetric path fault precisely where
    /// the health watchdog would report plain delivery silence.
    /// </summary>
    public const string StandbyPathMedia = "STANDBY_PATH_MEDIA";
    /// <summary>
    /// A decoded frame from an abandoned recovery generation. It never reaches
    /// the renderer, so the still image during recovery is observable here.
    /// </summary>
    public const string MediaStaleGeneration = "MEDIA_STALE_GENERATION";
    /// <summary>
    /// Datagram for an abandoned recovery generation on this generation's path.
    /// Counted, not diagnosed per packet, since a rotation leaves several in
    /// flight and one line each would flood the buffer.
    /// </summary>
    public const string StaleSessionData = "STALE_SESSION_DATA";
    /// <summary>
    /// A reassembled frame the renderer already received; deducted from the
    /// decoded count so a standby path re-reassembling a held frame is not
    /// mistaken for frames arriving that the renderer never gets.
    /// </summary>
    public const string FrameReplayed = "FRAME_REPLAYED";
    /// <summary>
    /// The live P2P path lost relay protection (TURN Allocation/Permission/
    /// ChannelBind/data failed) while direct media still flowed. The most
    /// dangerous compound state: camera delivery depends entirely on P2P.
    /// </summary>
    public const string TurnRelayFallback = "TURN_RELAY_FALLBACK";
    /// <summary>
    /// Reached only through ForReason's default arm, e.g. "peer-requested". Kind has no arm for it
    /// and returns MONITORING.
    /// </summary>
    public const string PeerRequested = "PEER_REQUESTED";
    /// <summary>The generation that carried media was recovered in place on demand.</summary>
    public const string P2pRecoverySuccess = "P2P_RECOVERY_SUCCESS";
    /// <summary>Bounded, scheduled UDP path revalidation that just ran.</summary>
    public const string P2pPatrolScheduled = "P2P_PATROL_SCHEDULED";

    /// <summary>
    /// TRANSPORT in Kind, while UdpEndpointChanged is MONITORING.
    /// </summary>
    public const string NetworkChanged = "NETWORK_CHANGED";
    public const string TurnDnsFailed = "TURN_DNS_FAILED";
    public const string TurnAuthFailed = "TURN_AUTH_FAILED";
    public const string TurnTlsFailed = "TURN_TLS_FAILED";
    public const string TurnAllocationFailed = "TURN_ALLOCATION_FAILED";
    public const string TurnPermissionFailed = "TURN_PERMISSION_FAILED";
    public const string TurnChannelBindFailed = "TURN_CHANNEL_BIND_FAILED";
    public const string TurnDataFailed = "TURN_DATA_FAILED";
    public const string TurnDisabled = "TURN_DISABLED";
    public const string TurnUriInvalid = "TURN_URI_INVALID";
    public const string TurnTransportUnsupported = "TURN_TRANSPORT_UNSUPPORTED";
    public const string TurnCredentialMissing = "TURN_CREDENTIAL_MISSING";
    public const string StunBindingFailed = "STUN_BINDING_FAILED";
    public const string StunServerUnreachable = "STUN_SERVER_UNREACHABLE";
    public const string StunDnsTimeout = "STUN_DNS_TIMEOUT";
    public const string StunGatherExpired = "STUN_GATHER_EXPIRED";
    public const string StunResponderDeviation = "STUN_RESPONDER_DEVIATION";
    /// <summary>
    /// No ForReason arm names this, but the default arm turns "stun-transaction-mismatch" into this
    /// exact value. Kind lists it as TRANSPORT, unlike the two unexpected-STUN codes below, which
    /// are MONITORING.
    /// </summary>
    public const string StunTransactionMismatch = "STUN_TRANSACTION_MISMATCH";
    public const string StunPublicEndpointChanged = "STUN_PUBLIC_ENDPOINT_CHANGED";
    public const string StunUnexpectedTransaction = "STUN_UNEXPECTED_TRANSACTION";
    public const string StunUnexpectedSource = "STUN_UNEXPECTED_SOURCE";
    /// <summary>A UDP datagram that is neither a valid, solicited STUN response nor the expected protected media. Binary media must never be parsed as STUN; it is dropped and counted.</summary>
    public const string DatagramUnclassified = "DATAGRAM_UNCLASSIFIED";
    /// <summary>Probation expired with no decoded frame; distinct from mere silence, since UDP was carrying traffic and it was still rejected.</summary>
    public const string ProbationNoFrames = "PROBATION_NO_FRAMES";
    /// <summary>The peer's media generation changed without a signaling recovery, so receiver state crossed a boundary and was reset.</summary>
    public const string MediaEpochBoundary = "MEDIA_EPOCH_BOUNDARY";
    /// <summary>No media datagram arrived within the validation window while the UDP probes were otherwise healthy.</summary>
    public const string MediaNotArriving = "MEDIA_NOT_ARRIVING";
    /// <summary>Media datagrams and fragments arrived but not one completed into a frame: reassembly, not transport, is failing.</summary>
    public const string MediaFragmentsArriveWithoutFrames = "MEDIA_FRAGMENTS_WITHOUT_FRAMES";
    /// <summary>The relay view of TURN send stalled past the bound. Also used by the control plane, which sends over the signaling connection.</summary>
    public const string RelaySendTimeout = "RELAY_SEND_TIMEOUT";

    // Signaling-connection faults. These affect the control plane only; media
    // is P2P or TURN and does not traverse this connection.
    public const string SignalingReconnect = "SIGNALING_RECONNECT";
    /// <summary>
    /// These signaling codes are LIFECYCLE in Kind, not TRANSPORT, since they touch only the
    /// control plane.
    /// </summary>
    public const string SignalingConnectTimeout = "SIGNALING_CONNECT_TIMEOUT";
    public const string SignalingHealthLost = "SIGNALING_HEALTH_LOST";
    /// <summary>
    /// Distinct from RelaySendTimeout: "signaling-send-stalled" lands here as LIFECYCLE, while
    /// "control-send-stalled" lands on RelaySendTimeout as TRANSPORT.
    /// </summary>
    public const string SignalingSendStalled = "SIGNALING_SEND_STALLED";
    public const string SignalingDuplicateConnect = "SIGNALING_DUPLICATE_CONNECT";
    /// <summary>
    /// ForReason emits this for "signaling-disconnected"; there is no "signaling-media-unaffected"
    /// arm. Kind makes it LIFECYCLE.
    /// </summary>
    public const string SignalingMediaUnaffected = "SIGNALING_MEDIA_UNAFFECTED";
    /// <summary>
    /// A deliberate close before a supervisor reconnect within the media grace
    /// window, distinguished from permanent Disconnected so operators see that
    /// live media is intentionally being kept.
    /// </summary>
    public const string SignalingMediaGrace = "SIGNALING_MEDIA_GRACE";
    /// <summary>
    /// TRANSPORT in Kind, while SignalingMediaGrace itself is LIFECYCLE. Only the expiry of the
    /// grace window is treated as a fault.
    /// </summary>
    public const string SignalingMediaGraceExpired = "SIGNALING_MEDIA_GRACE_EXPIRED";

    // Application control channel faults. Over the relay these travel the
    // signaling WebSocket, so only the code names the channel; media is unaffected.
    public const string ControlQueueFull = "CONTROL_QUEUE_FULL";
    public const string ControlSendFailed = "CONTROL_SEND_FAILED";
    /// <summary>
    /// Gap, unacknowledged and not-delivered are TRANSPORT in Kind. Queue-full, send-failed and
    /// duplicate are MONITORING. All six count for IsControlPlane.
    /// </summary>
    public const string ControlSequenceGap = "CONTROL_SEQUENCE_GAP";
    public const string ControlDuplicate = "CONTROL_DUPLICATE";
    public const string ControlUnacknowledged = "CONTROL_UNACKNOWLEDGED";
    public const string ControlNotDelivered = "CONTROL_NOT_DELIVERED";

    /// <summary>
    /// ForReason produces this from "negotiation"; there is no "session-starting" arm.
    /// </summary>
    public const string SessionStarting = "SESSION_STARTING";
    /// <summary>
    /// Three reasons collapse here: "first-direct-switch", "connected" and "udp-upgraded".
    /// </summary>
    public const string FirstDirectSwitch = "FIRST_DIRECT_SWITCH";
    /// <summary>
    /// Reached from both "disconnected" and "backend-disconnected".
    /// </summary>
    public const string SessionDisconnected = "SESSION_DISCONNECTED";
    public const string SessionDisposed = "SESSION_DISPOSED";
    /// <summary>
    /// No ForReason arm names this; it comes only through the default arm, e.g. "config-applied".
    /// Kind makes it LIFECYCLE.
    /// </summary>
    public const string ConfigApplied = "CONFIG_APPLIED";
    /// <summary>
    /// Safety starts shadowed TURN and P2P together, unproven that one's media
    /// window cannot delay the other's decoder or renderer start.
    /// </summary>
    public const string ConcurrentStartupUnproven = "CONCURRENT_STARTUP_UNPROVEN";

    /// <summary>
    /// These three are Kind's only return values. They are a separate vocabulary from the event
    /// codes above and are never returned by ForReason's explicit arms.
    /// </summary>
    public const string Transport = "TRANSPORT";
    public const string Monitoring = "MONITORING";
    public const string Lifecycle = "LIFECYCLE";

    /// <summary>Pipeline-local faults, as distinct from path faults.</summary>
    public static bool IsLocalPipeline(string code)
        => code is HostCaptureStalled or HostEncoderStalled or HostEncoderFailed or FrameDecodeFailed
            or DecodeStalled or RenderBackpressure or FrameStale or FrameBeforeKeyframe
            or DecodeNeedsMoreInput or RendererUnavailable or FrameNotSent
            or KeyframeRequestThrottled or KeyframeNotReceived or KeyframeRecoveryExpired
            or MediaStaleGeneration;

    /// <summary>Control-plane faults, namespaced away from the media pipeline so a chat or input failure is never misread as video.</summary>
    public static bool IsControlPlane(string code)
        => code is ControlQueueFull or ControlSendFailed or ControlSequenceGap
            or ControlDuplicate or ControlUnacknowledged or ControlNotDelivered;

    /// <summary>
    /// Path faults reported while media still flows over the direct UDP path.
    /// RELAY_FALLBACK and P2P_PATROL_SCHEDULED stay out: their recovery already
    /// lands on the most-preferred candidate.
    /// </summary>
    public static bool MediaStillOnUdp(string code)
        => code is TurnRelayFallback or PathUnstableRtt or PathUnstableJitter
            or PathUnstableLoss or PathUnstableDelivery;

    /// <summary>
    /// Maps a free-form reason string to a stable code. Known reasons are matched exactly and
    /// case-sensitively. Any other non-empty reason is normalized instead of rejected: "Decode
    /// Stalled" misses the "decode-stalled" arm but still becomes "DECODE_STALLED", which equals
    /// DecodeStalled. The same rule turns "peer-requested" into PEER_REQUESTED.
    /// </summary>
    public static string ForReason(string reason)
    {
        // The first matching arm wins, so a reason added to a second arm keeps its earlier code.
        // The null arm must stay ahead of the default arm, because the default calls Replace on
        // the reason and would throw on null. An empty reason would otherwise come out as an empty
        // code, so it maps to "UNKNOWN".
        return reason switch
        {
            // The taxonomy is the source of truth, not the surface that happened
            // to route the report. A peer NACK must carry the same code the
            // responder emits, or the two sides disagree about what failed.
            null or "" => "UNKNOWN",
            "probe-failed-validation" or "asymmetric-validation-failed" => UdpBidirectionalValidationFailed,
            "probe-failed-post-check" or "probe-timeout" or "probe-no-response" => UdpProbeFailed,
            "udp-dead" or "inbound-silence" => UdpMediaDeliveryTimeout,
            // A responsive path that stops delivering media is a delivery fault,
            // not a probe or keepalive one, so NACK-driven and local recovery
            // report the same code for the same fault.
            "media-stalled" or "peer-reports-no-delivery" => UdpMediaDeliveryTimeout,
            // Named for the layer it reports from, so viewer and host agree.
            "video-stall-one-way" or "viewer-video-stall" => VideoStall,
            "keepalive-silent" or "keepalive-unanswered" => UdpKeepaliveTimeout,
            "one-way-host-to-viewer" => UdpOneWayHostToViewer,
            "one-way-viewer-to-host" => UdpOneWayViewerToHost,
            "video-stalled" => UdpMediaStalled,
            "capture-stalled" => HostCaptureStalled,
            "encoder-stalled" => HostEncoderStalled,
            "encoder-failed" => HostEncoderFailed,
            "frame-reassembly-failed" => FrameReassemblyFailed,
            "reassembly-buffer-evicted" => ReassemblyBufferEvicted,
            "late-fragment" => LateFragmentDiscarded,
            "duplicate-fragment" => DuplicateFragmentDiscarded,
            "frame-decode-failed" => FrameDecodeFailed,
            "decode-stalled" => DecodeStalled,
            "decode-needs-more-input" => DecodeNeedsMoreInput,
            "before-keyframe" => FrameBeforeKeyframe,
            "keyframe-throttled" => KeyframeRequestThrottled,
            "keyframe-not-received" => KeyframeNotReceived,
            "renderer-unavailable" => RendererUnavailable,
            "unstable-rtt" => PathUnstableRtt,
            "unstable-jitter" => PathUnstableJitter,
            "unstable-loss" => PathUnstableLoss,
            "unstable-delivery" => PathUnstableDelivery,
            // The OS refusing a send is a socket fault. MTU rejection stays
            // separate below: it is a path-capacity signal, not a dead socket.
            "local-send-failure" or "socket-error" => UdpSocketError,
            "socket-message-too-long" => UdpMtuFailure,
            "endpoint-changed" => UdpEndpointChanged,
            "network-changed" => NetworkChanged,
            "hole-punch-disabled" => HolePunchDisabled,
            // The direct TCP path's lifecycle (Network/TCP_PUNCH_*), so an
            // operator reads why the fallback was taken. Users learn no peer
            // address through any of these.
            "tcp-punch-attempt" => TcpPunchAttempt,
            "tcp-punch-succeeded" or "tcp-punch-connected" => TcpPunchSucceeded,
            "tcp-punch-failed" or "tcp-punch-refused" => TcpPunchFailed,
            "tcp-punch-timeout" => TcpPunchTimeout,
            "tcp-punch-selected" => TcpPunchSelected,
            "tcp-punch-unsupported" => TcpPunchUnsupported,
            "tcp-punch-backoff" => TcpPunchBackoff,
            "ipv6-punch-attempt" => Ipv6PunchAttempt,
            "ipv6-punch-result" => Ipv6PunchResult,
            "transport-selected" => TransportSelected,
            "turn-dns-failed" => TurnDnsFailed,
            "turn-auth-failed" or "turn-401" or "turn-stale-nonce" => TurnAuthFailed,
            "turn-tls-failed" or "turn-tls-handshake-failed" or "turn-certificate-rejected" => TurnTlsFailed,
            "turn-allocation-failed" or "turn-allocate-timeout" => TurnAllocationFailed,
            "turn-permission-failed" or "turn-permission-timeout" => TurnPermissionFailed,
            "turn-channel-bind-failed" or "turn-channel-bind-timeout" => TurnChannelBindFailed,
            "turn-data-failed" or "turn-relay-data-timeout" => TurnDataFailed,
            "turn-disabled" => TurnDisabled,
            "stun-binding-failed" or "stun-binding-timeout" => StunBindingFailed,
            "stun-dns-timeout" => StunDnsTimeout,
            "stun-server-unreachable" => StunServerUnreachable,
            "stun-gather-expired" => StunGatherExpired,
            "stun-responder-deviation" => StunResponderDeviation,
            "stun-public-endpoint-changed" => StunPublicEndpointChanged,
            "turn-uri-invalid" => TurnUriInvalid,
            "turn-transport-unsupported" => TurnTransportUnsupported,
            "turn-credential-missing" => TurnCredentialMissing,
            "relay-send-timeout" or "control-send-stalled" => RelaySendTimeout,
            // Named for the layer at fault, so an operator never reads a
            // signaling drop as a broken P2P call.
            "signaling-reconnect" => SignalingReconnect,
            "signaling-connect-timeout" => SignalingConnectTimeout,
            "signaling-health-lost" => SignalingHealthLost,
            "signaling-send-stalled" => SignalingSendStalled,
            "signaling-duplicate-connect" => SignalingDuplicateConnect,
            "signaling-disconnected" => SignalingMediaUnaffected,
            "signaling-media-grace" => SignalingMediaGrace,
            "signaling-media-grace-expired" => SignalingMediaGraceExpired,
            "control-queue-full" => ControlQueueFull,
            "control-send-failed" => ControlSendFailed,
            "control-sequence-gap" => ControlSequenceGap,
            "control-duplicate" => ControlDuplicate,
            "control-unacknowledged" => ControlUnacknowledged,
            "control-not-delivered" => ControlNotDelivered,
            "relay-fallback" => RelayFallback,
            "turn-relay-fallback" => TurnRelayFallback,
            "direct-path-recovery" => P2pRecoverySuccess,
            "direct-path-patrol" or "relay-patrol" or "patrol-attempt-moved-nothing" => P2pPatrolScheduled,
            "first-direct-switch" => FirstDirectSwitch,
            "negotiation" => SessionStarting,
            "connected" or "udp-upgraded" => FirstDirectSwitch,
            "disconnected" or "backend-disconnected" => SessionDisconnected,
            "session-disposed" => SessionDisposed,
            _ => reason.Replace('-', '_').Replace(' ', '_').ToUpperInvariant(),
        };
    }

    /// <summary>
    /// Groups a code as TRANSPORT, MONITORING or LIFECYCLE. Matching is by exact string value.
    /// Anything unlisted, including "UNKNOWN", null and codes normalized by ForReason's default
    /// arm, falls to MONITORING rather than throwing.
    /// </summary>
    public static string Kind(string code)
    {
        // Several arms return the same kind; they are split only so each carries its reasoning.
        // Each code appears in one arm, so reordering arms does not change any result.
        return code switch
        {
            UdpProbeFailed or UdpBidirectionalValidationFailed or UdpMediaDeliveryTimeout or UdpKeepaliveTimeout or UdpSocketError or UdpMtuFailure or VideoStall or RelayFallback or TurnRelayFallback or NetworkChanged or RelaySendTimeout or UdpOneWayHostToViewer or UdpOneWayViewerToHost or UdpMediaStalled or PathUnstableRtt or PathUnstableJitter or PathUnstableLoss or PathUnstableDelivery or FrameReassemblyFailed
                => Transport,
            TurnDnsFailed or TurnAuthFailed or TurnTlsFailed or TurnAllocationFailed or TurnPermissionFailed or TurnChannelBindFailed or TurnDataFailed or StunBindingFailed or StunDnsTimeout or StunServerUnreachable or StunGatherExpired or StunResponderDeviation or StunTransactionMismatch or StunPublicEndpointChanged
                => Transport,
            // No alternative remains after these, so they are genuine faults,
            // unlike the lifecycle below which the fallback supersedes.
            TcpPunchFailed or TcpPunchTimeout
                => Transport,
            // A diagnostic of the fallback path, not a fault, and not one an
            // operator has to act on: the call still works end to end.
            TcpPunchAttempt or TcpPunchSucceeded or TcpPunchSelected or TcpPunchUnsupported
            or TcpPunchBackoff or Ipv6PunchAttempt or Ipv6PunchResult or TransportSelected
                => Monitoring,
            UdpEndpointChanged => Monitoring,
            StunUnexpectedTransaction or StunUnexpectedSource or DatagramUnclassified => Monitoring,
            HostCaptureStalled or HostEncoderStalled or HostEncoderFailed or FrameDecodeFailed
            or DecodeStalled or RenderBackpressure or FrameStale or FrameBeforeKeyframe
            or DecodeNeedsMoreInput or RendererUnavailable or FrameNotSent
            or ReassemblyBufferEvicted or LateFragmentDiscarded or DuplicateFragmentDiscarded
            or KeyframeRequestThrottled or KeyframeNotReceived or KeyframeRecoveryExpired
            or StandbyPathMedia or StaleSessionData or MediaStaleGeneration
            or FrameReplayed
                => Monitoring,
            ControlSequenceGap or ControlUnacknowledged or ControlNotDelivered
                => Transport,
            ControlQueueFull or ControlSendFailed or ControlDuplicate
                => Monitoring,
            P2pRecoverySuccess or P2pPatrolScheduled or FirstDirectSwitch or SessionStarting
            or SessionDisconnected or SessionDisposed or ConfigApplied
            or HolePunchDisabled or TurnDisabled or TurnUriInvalid or TurnTransportUnsupported or TurnCredentialMissing
            or SignalingReconnect or SignalingConnectTimeout or SignalingHealthLost or SignalingSendStalled
                => Lifecycle,
            // A duplicate Connect is a benign race and the stark "UNAFFECTED"
            // name implied a dead link: media continues, so it is lifecycle.
            SignalingDuplicateConnect or SignalingMediaUnaffected
                => Lifecycle,
            SignalingMediaGrace
                => Lifecycle,
            SignalingMediaGraceExpired
                => Transport,
            _ => Monitoring,
        };
    }
}
