namespace Priretec.RD.Client.Core.Network;

/// <summary>Client-side validation for the relay-ready key-exchange handshake.</summary>
public static class KeyExchangeGuard
{
	/// <summary>Stable diagnostic prefix the shell return paths classify as a TERMINAL signaling failure.</summary>
	public const string IncompleteProtocolText = "signaling protocol incomplete";

	/// <summary>
	/// Returns a non-null reason when a <c>relay_ready</c> offer cannot satisfy the configured exchange
	/// mode. For a required/forced exchange a missing or wrong <c>key_scheme</c> is a TERMINAL protocol
	/// failure: the server's mode is required server-side, so a missing key fails the server's connection
	/// and any fallback client would only be rejected, producing a thousand-rejection flood for one
	/// mismatch.
	/// </summary>
	public static string RelayReadyOfferProblem(KeyExchangeMode resolvedMode, string keyScheme, string ephemeralPublicKey)
	{
		// Legacy mode never inspects the offer fields.
		if (resolvedMode == KeyExchangeMode.Legacy) return null;
		// Only "ecdh-p256" counts, in any case. A null or other scheme is treated as absent.
		bool hasScheme = string.Equals(keyScheme, KeyExchangeProof.Scheme, StringComparison.OrdinalIgnoreCase);
		bool hasKey = !string.IsNullOrWhiteSpace(ephemeralPublicKey);
		// Every reason begins with IncompleteProtocolText so callers can classify all of them as
		// terminal.
		if (resolvedMode == KeyExchangeMode.EcdhRequired && !hasScheme)
			return $"{IncompleteProtocolText}: relay_ready omitted key_scheme={KeyExchangeProof.Scheme} " +
			       $"(received {keyScheme ?? "none"}) while required key exchange was expected";
		// A scheme offered without a key fails in every non-legacy mode, not just the required
		// one.
		if (hasScheme && !hasKey) return $"{IncompleteProtocolText}: relay_ready offered ecdh-p256 without ephemeral_public_key";
		if (resolvedMode == KeyExchangeMode.EcdhRequired && !hasKey) return $"{IncompleteProtocolText}: relay_ready omitted ephemeral_public_key for ecdh-p256";
		return null;
	}
}
