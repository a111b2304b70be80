namespace Priretec.RD.Client.Core.Network;

/// <summary>How the host judged a viewer's key commit (HostKeyExchange.Accept).</summary>
public enum KeyExchangeVerdict { Accepted, NoPendingExchange, Malformed, ProofRejected }
