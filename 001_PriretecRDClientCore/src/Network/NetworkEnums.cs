namespace Priretec.RD.Client.Core.Network;

// Plain value sets of the network layer. Where the App and the core spell one value two ways,
// the second spelling is an alias of the first, so both compare equal.

/// <summary>What kind of link the optimizer believes it is on.</summary>
public enum LinkProfile
{
    Unknown,
    /// <summary>The App's fallback name when no optimizer has classified the link yet.</summary>
    Normal = Unknown,
    Lan,
    Broadband,
    Weak,
    Relayed,
}

/// <summary>Coarse connection phase shown by the host's problem list.</summary>
public enum ConnectionPhase { Connected, Recovering, Switching, Disconnected }

/// <summary>Declared in ascending order: ConnectionDiagnostics.Worst takes the maximum.</summary>
public enum DiagSeverity { Ok, Warning, Critical }

/// <summary>The session transport's state, as StreamTransport reports it.</summary>
public enum TransportState
{
    Initializing,
    UdpProbing,
    UdpValidating,
    UdpActive,
    UdpDegraded,
    UdpRecovering,
    UdpActiveAfterRecovery,
    RelayFallback,
    RelayActive,
    RelayActiveAfterFallback,
    TurnRelayActive,
    Disconnected,
    // App spellings.
    Stopped = Disconnected,
    Connected = UdpActive,
    FallingBackToTcp = RelayFallback,
}

public enum ConnectionQuality { Unknown, Poor, Good }

public enum PathHealth
{
    Unknown,
    Healthy,
    Degrading,
    Failed,
    Degraded = Degrading,
    Dead = Failed,
}

/// <summary>The numbers follow the environment switch Priretec.RD_ECDH (0/1/2).</summary>
public enum KeyExchangeMode { Legacy = 0, EcdhPreferred = 1, EcdhRequired = 2 }

/// <summary>
/// Media phase of a session (see MediaSessionStateMachine). The App's shorter names are aliases.
/// </summary>
public enum MediaSessionState
{
    Idle,
    SignalingConnected,
    DirectNegotiating,
    TurnNegotiating,
    WebSocketRelayPendingAck,
    DirectPendingFrameAck,
    TurnPendingFrameAck,
    DirectMediaConfirmed,
    TurnMediaConfirmed,
    WebSocketRelayActive,
    MediaUnavailable,
    SessionDisconnected,
    /// <summary>No session to report on.</summary>
    Unsupported,
    // App spellings.
    Connecting = SignalingConnected,
    Direct = DirectNegotiating,
    Turn = TurnNegotiating,
    DirectCandidate = DirectPendingFrameAck,
    TurnCandidate = TurnPendingFrameAck,
    ServerCandidate = WebSocketRelayPendingAck,
    DirectConfirmed = DirectMediaConfirmed,
    TurnConfirmed = TurnMediaConfirmed,
    ServerConfirmed = WebSocketRelayActive,
    Failed = MediaUnavailable,
    Closed = SessionDisconnected,
}

/// <summary>What the UI shows for a MediaSessionState (MediaPhaseMap.From).</summary>
public enum MediaDisplayPhase
{
    Disconnected,
    Idle,
    ControlConnected,
    Negotiating,
    FirstFrameWait,
    Active,
    Failed,
    // Home's spellings.
    Confirmed = Active,
    Unavailable = Failed,
    AwaitingFrame = FirstFrameWait,
    Unconfirmed = ControlConnected,
}

/// <summary>Stages of the frame path in pipeline order; the values index an array, so they run 0..n-1.</summary>
public enum MediaStage { Arrival, Reassembly, Decode, Render }

/// <summary>How much network logging is written; the names are the parameter catalog's choices.</summary>
public enum DiagnosticLevel { ErrorsOnly, Warnings, NetworkDiagnostics, Verbose }

public enum RecommendationSeverity { Info, Suggestion, Important, Critical }

public enum TuningTargetKind
{
    /// <summary>The tuner has not looked for a transport yet.</summary>
    Selected,
    NoPath,
    SinglePath,
    Ambiguous,
    Adopted = SinglePath,
    Suspended = Ambiguous,
}

/// <summary>The path a session's media rides on. The App's names are aliases.</summary>
public enum TransportLayer
{
    None,
    DirectUdp,
    TurnRelay,
    WebSocketRelay,
    UdpShoulder,
    TcpPunch,
    // App spellings.
    Direct = DirectUdp,
    TcpDirect = TcpPunch,
    Relay = TurnRelay,
    ServerRelay = WebSocketRelay,
}

public enum NatType
{
    Unknown,
    Open,
    FullCone,
    Restricted,
    PortRestricted,
    Symmetric,
    Cgnat,
    OpenAccess = Open,
    BehindCgnat = Cgnat,
}

public enum LinkHealth { Unknown, Delivering, Silent, Degraded }

/// <summary>NoMedia and MediaCollapsed come from media evidence, never from TransportHealthEvaluator.</summary>
public enum PathVerdict { Healthy, Recovered, Degraded, Suspicious, Unstable, Dead, LocalSendFailure, NoMedia, MediaCollapsed }

public enum PathDirection { Outbound, Inbound }

public enum PathFailureOutcome { MovedToRelay, StayOnPath, EndSession }

public enum PathSwitchVerdict { SwitchNow, Defer }

public enum PathSwitchRefusal { None, NotAttached, StaleGeneration }

/// <summary>How far a STUN-reported reflexive address can be trusted (ReflexiveCandidatePolicy).</summary>
public enum ReflexiveEvidence { Verified, Provisional, Refused }

public enum SignalingMode { Required }

public enum PathCause { Unknown, Latency, Jitter, Loss, DeliveryNotAcknowledged }

public enum TurnTransportKind { Udp, Tcp, TlsOverTcp }

/// <summary>Where TURN servers come from. Automatic means the signalling server supplies them.</summary>
public enum TurnMode
{
    Off,
    ServerOffered,
    Manual,
    Disabled = Off,
    Automatic = ServerOffered,
}

/// <summary>What a received UDP datagram is, decided by UdpWireProtocol.Classify.</summary>
public enum DatagramKind { Unknown, Stun, TurnChannelData, PeerControl, PeerValidation, Media, WarmStart }

/// <summary>Which pacing bucket a send draws from; None sends unpaced.</summary>
public enum PaceLane { None, Link, Startup }
