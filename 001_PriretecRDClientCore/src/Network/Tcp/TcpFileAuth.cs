/*
 * Runs a three-message mutual challenge-response. The viewer sends a random challenge in
 * AuthHello, the host answers with AuthProof holding that challenge followed by its own, and the
 * viewer returns the host's challenge in AuthConfirm. Each side checks message type, session id
 * and echoed bytes, and throws AuthenticationException on any mismatch. Every read goes through
 * ReadStepAsync, which bounds its wait.
 */
using System;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Priretec.RD.Client.Core.Network.Tcp;

/// <summary>
/// Control-lane mutual challenge-response over the file-transport session id. The Auth* message types and the session id bind the exchange; the random challenges prevent replay across sessions. Both sides share one sequence and a per-step deadline so a peer cannot leave the handshake dangling.
/// </summary>
public static class TcpFileAuth
{
    public const int ChallengeSize = 16;

    // Per-step cap: without it a peer could connect and then send nothing, holding the handshake open. Each step is otherwise tiny and immediate.
    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Fills 16 bytes from the cryptographic random generator, so each handshake uses a fresh
    /// challenge.
    /// </summary>
    public static byte[] NewChallenge()
    {
        var challenge = new byte[ChallengeSize];
        RandomNumberGenerator.Fill(challenge);
        return challenge;
    }

    // Viewer: AuthHello(viewerChallenge) -> AuthProof({echo viewer | hostChallenge}) -> AuthConfirm({echo hostChallenge}). Throws on missing/mis-bound/echo-mismatch.
    public static async Task RunViewerAsync(ITcpFrameTransport transport, Guid sessionId, CancellationToken ct)
    {
        var viewerChallenge = NewChallenge();
        await transport.SendFrameAsync(TcpMessageType.AuthHello, Guid.Empty, viewerChallenge, ct).ConfigureAwait(false);

        // A null frame, a different message type or another session id all fail the same check.
        var proof = await ReadStepAsync(transport, ct).ConfigureAwait(false);
        if (proof is not { Type: TcpMessageType.AuthProof } || proof.Value.SessionId != sessionId)
            throw new AuthenticationException("TCP file auth: missing or mis-bound proof");
        // The proof must be exactly 32 bytes, and its first 16 must equal the challenge sent.
        // FixedTimeEquals keeps the comparison time independent of where the bytes differ.
        if (proof.Value.Payload.Length != ChallengeSize * 2 ||
            !CryptographicOperations.FixedTimeEquals(proof.Value.Payload.AsSpan(0, ChallengeSize), viewerChallenge))
            throw new AuthenticationException("TCP file auth: viewer challenge echo mismatch");
        // The last 16 bytes are the host's challenge. They are copied out because a span cannot be
        // held across the following await.
        var hostChallenge = proof.Value.Payload.AsSpan(ChallengeSize, ChallengeSize).ToArray();

        await transport.SendFrameAsync(TcpMessageType.AuthConfirm, Guid.Empty, hostChallenge, ct).ConfigureAwait(false);
    }

    // Host: AuthHello -> AuthProof({echo viewerChallenge | hostChallenge}) -> AuthConfirm({hostChallenge}). Throws on missing/mis-bound/echo-mismatch.
    public static async Task RunHostAsync(ITcpFrameTransport transport, Guid sessionId, CancellationToken ct)
    {
        var hello = await ReadStepAsync(transport, ct).ConfigureAwait(false);
        if (hello is not { Type: TcpMessageType.AuthHello } || hello.Value.SessionId != sessionId)
            throw new AuthenticationException("TCP file auth: missing or mis-bound hello");
        // Length is checked before copying, since the proof buffer holds exactly two 16-byte
        // challenges.
        if (hello.Value.Payload.Length != ChallengeSize)
            throw new AuthenticationException("TCP file auth: bad challenge length");

        var hostChallenge = NewChallenge();
        // Proof layout: bytes 0–15 echo the viewer's challenge and bytes 16–31 carry the new host
        // challenge.
        var proof = new byte[ChallengeSize * 2];
        hello.Value.Payload.CopyTo(proof, 0);
        hostChallenge.CopyTo(proof, ChallengeSize);
        await transport.SendFrameAsync(TcpMessageType.AuthProof, Guid.Empty, proof, ct).ConfigureAwait(false);

        var confirm = await ReadStepAsync(transport, ct).ConfigureAwait(false);
        if (confirm is not { Type: TcpMessageType.AuthConfirm } || confirm.Value.SessionId != sessionId)
            throw new AuthenticationException("TCP file auth: missing or mis-bound confirm");
        // The host accepts only an exact 16-byte echo of its own fresh challenge, so a confirm
        // taken from another handshake fails.
        if (confirm.Value.Payload.Length != ChallengeSize ||
            !CryptographicOperations.FixedTimeEquals(confirm.Value.Payload, hostChallenge))
            throw new AuthenticationException("TCP file auth: host challenge echo mismatch");
    }

    // Bounds a single handshake step so a peer that stops sending cannot hold the handshake open.
    private static async Task<TcpFrame?> ReadStepAsync(ITcpFrameTransport transport, CancellationToken ct)
    {
        // The linked source cancels when the caller's token does or after StepTimeout, and it is
        // disposed when the step ends. This limits each read, not the whole handshake, to 10
        // seconds.
        using var stepCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stepCts.CancelAfter(StepTimeout);
        return await transport.ReadFrameAsync(stepCts.Token).ConfigureAwait(false);
    }
}
