/*
 * Lets the process environment override the configured key-exchange mode. Resolve reads the
 * variable on every call, so a change applies to the next resolution.
 */
namespace Priretec.RD.Client.Core.Network;

using System;

/// <summary>
/// Resolves the key-exchange mode for a session.
///
/// <para>The override is an <b>environment variable, not a settings flag</b>:
/// <c>0</c> selects legacy, <c>1</c> ECDH-preferred, <c>2</c> ECDH-required; any other
/// value keeps the configured mode.</para>
/// </summary>
public static class KeyExchangePolicy
{
    public static KeyExchangeMode Resolve(KeyExchangeMode configured)
    {
        var env = Environment.GetEnvironmentVariable("Priretec.RD_ECDH");
        // Matching is exact: " 1", "01" or an unset variable all fall through to the configured
        // mode.
        return env switch
        {
            "0" => KeyExchangeMode.Legacy,
            "1" => KeyExchangeMode.EcdhPreferred,
            "2" => KeyExchangeMode.EcdhRequired,
            _ => configured,
        };
    }
}
