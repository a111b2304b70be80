using System;

#nullable enable

namespace Priretec.RD.Client.Core.Network.Tcp;

/// <summary>
/// One decoded TCP-file-path frame. On a replayed inner frame
/// <see cref="Replayed"/> is set and the caller must drop it.
/// </summary>
public readonly record struct TcpFrame(TcpMessageType Type, Guid SessionId, Guid TransferId, long Sequence, byte[] Payload)
{
    /// <summary>True when the inner AEAD was a replay (counter not fresh) — the frame is discarded by the caller.</summary>
    public bool Replayed { get; init; }
}
