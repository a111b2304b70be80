/*
 * Tests the handshake between HostKeyExchange and ViewerKeyExchange, built from the same secret,
 * nonce and the two IDs. The host offers an ephemeral key, the viewer commits to it, the host
 * accepts and replies, and the viewer verifies that reply. The resulting encryptions must open
 * each other's blobs in both directions, refuse a replay and throw on a changed bit. A second test
 * checks that a changed identity proof is refused on either side.
 */
using System.Security.Cryptography;
using System.Text;
using Priretec.RD.Client.Core.Network;
using Xunit;

namespace Priretec.RD.Tests.Network;

public class KeyExchangeTests
{
    const string Secret = "a1b2c3d4";
    const string Nonce = "00112233445566778899aabbccddeeff";

    [Fact]
    public void HostAndViewerAgreeAndOpenEachOthersSeal()
    {
        using var host = new HostKeyExchange(Secret, Nonce, "1234567890", "9876543210");
        using var viewer = new ViewerKeyExchange(Secret, Nonce, "1234567890", "9876543210");

        // The steps must run in this order, since the commit needs the offer's ephemeral public
        // key and Accept needs the commit.
        var offer = host.CreateOffer("9876543210");
        var commit = viewer.CreateCommit("1234567890", offer.EphemeralPublicKey!);
        var result = host.Accept(commit, "9876543210");
        Assert.Equal(KeyExchangeVerdict.Accepted, result.Verdict);
        Assert.True(viewer.VerifyHostCommit(result.Reply!));
        // The host answers with a proof of its own, not the viewer's sent back.
        Assert.NotEqual(commit.IdentityProof, result.Reply!.IdentityProof);

        // The arguments are offset and count, and 5 is the UTF-8 byte length of "frame".
        var toViewer = result.Encryption!.Encrypt(Encoding.UTF8.GetBytes("frame"), 0, 5);
        Assert.Equal("frame", Encoding.UTF8.GetString(viewer.Encryption!.Decrypt(toViewer, 0, toViewer.Length, out _)!));
        var toHost = viewer.Encryption.Encrypt(Encoding.UTF8.GetBytes("click"), 0, 5);
        Assert.Equal("click", Encoding.UTF8.GetString(result.Encryption.Decrypt(toHost, 0, toHost.Length, out _)!));

        // A blob opened once is a replay the second time; one with a flipped bit does not open at all.
        Assert.Null(result.Encryption.Decrypt(toHost, 0, toHost.Length, out var replayed));
        Assert.True(replayed);
        // Toggles the lowest bit of the blob's last byte, so the content no longer matches what
        // was sealed.
        toViewer[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => viewer.Encryption.Decrypt(toViewer, 0, toViewer.Length, out _));
    }

    [Fact]
    public void TamperedProofIsRefused()
    {
        using var host = new HostKeyExchange(Secret, Nonce, "1234567890", "9876543210");
        using var viewer = new ViewerKeyExchange(Secret, Nonce, "1234567890", "9876543210");
        var commit = viewer.CreateCommit("1234567890", host.CreateOffer("9876543210").EphemeralPublicKey!);

        // The with expression copies the commit record and changes only IdentityProof; a refused
        // commit yields no Encryption.
        var forged = host.Accept(commit with { IdentityProof = Flip(commit.IdentityProof) }, "9876543210");
        Assert.Equal(KeyExchangeVerdict.ProofRejected, forged.Verdict);
        Assert.Null(forged.Encryption);

        // Accept is called again with the unaltered commit to get a genuine reply, which is then
        // altered for the viewer-side check.
        var reply = host.Accept(commit, "9876543210").Reply!;
        Assert.False(viewer.VerifyHostCommit(reply with { IdentityProof = Flip(reply.IdentityProof) }));
    }

    /// <summary>
    /// Flip always changes the first hex digit, so "0a" becomes "1a" and "f3" becomes "03".
    /// </summary>
    static string Flip(string hex) => (hex[0] == '0' ? "1" : "0") + hex[1..];
}
