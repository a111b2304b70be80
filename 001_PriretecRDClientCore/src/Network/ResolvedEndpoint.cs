namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The outcome of endpoint resolution: the dialable <c>/ws</c> URL together with the layer that
/// supplied it.
/// </summary>
/// <param name="Url">A normalised, scheme-qualified <c>/ws</c> URL.</param>
/// <param name="Source">One of the <see cref="SignalingEndpoint"/> <c>Source*</c> constants.</param>
public readonly record struct ResolvedEndpoint(string Url, string Source);
