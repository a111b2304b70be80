using System;
using System.Linq;
using System.Security.Cryptography;

namespace Priretec.RD.Client.Core.Session;

/// <summary>
/// Credentials the client registers with the rendezvous server.
/// Two independent secrets (RustDesk model): a stable public ID and a
/// per-launch numeric password the user can read off the screen and read
/// out to another party. The password is what authorizes a session.
/// </summary>
public sealed class ClientCredentials
{
    /// <summary>Visible on the login screen and safe to share out loud: 10 decimal digits.</summary>
    public string ClientId { get; }

    /// <summary>
    /// A numeric PIN. This is the device-authorization secret: whoever knows this string can
    /// establish a remote-control session with access to the screen, the cursor and the ability
    /// to inject input. Ten digits is the RustDesk ceiling and is what the password field
    /// advertises, so the value this type can hold is the value the UI displays.
    /// </summary>
    public string Password { get; }

    /// <summary>
    /// The bound IsValidPassword enforces. GeneratePassword always produces exactly this many
    /// digits.
    /// </summary>
    public const int MaxPasswordDigits = 10;

    /// <summary>
    /// Values are stored as given. Validation is the caller's job via IsValidPassword.
    /// </summary>
    public ClientCredentials(string clientId, string password)
    {
        ClientId = clientId;
        Password = password;
    }

    /// <summary>Create a fresh identity and secret.</summary>
    public static ClientCredentials Generate()
    {
        var clientId = GenerateClientId();
        var password = GeneratePassword();
        return new ClientCredentials(clientId, password);
    }

    /// <summary>Hash of the password bound to the client ID.</summary>
    public string PasswordHash() => global::Priretec.RD.Client.Core.Session.PasswordHash.Compute(ClientId, Password);

    /// <summary>
    /// The visible ID is a 10-digit decimal number, generated locally — the client
    /// never depends on the server to mint an identity.
    /// </summary>
    public static string GenerateClientId()
    {
        Span<byte> bytes = stackalloc byte[8];
        RandomNumberGenerator.Fill(bytes);
        // 1000000000 .. 9999999999, always exactly 10 digits.
        var value = BitConverter.ToUInt64(bytes) % 9_000_000_000UL;
        return (1_000_000_000UL + value).ToString();
    }

    /// <summary>
    /// True when <paramref name="password"/> is 1–<see cref="MaxPasswordDigits"/> digits.
    /// </summary>
    public static bool IsValidPassword(string? password) =>
        password is { Length: > 0 and <= MaxPasswordDigits } &&
        password.All(char.IsDigit);

    public static string GeneratePassword()
    {
        // 10 decimal digits (the RustDesk ceiling), not 6. This is the device-authorization
        // secret; the UI only permits typing 10 characters at it. Generating a shorter default
        // would make the Random button the weaker path.
        Span<byte> bytes = stackalloc byte[8];
        RandomNumberGenerator.Fill(bytes);
        // Same range as the client ID: exactly 10 digits, so a generated password always passes
        // IsValidPassword at the maximum length.
        var value = BitConverter.ToUInt64(bytes) % 9_000_000_000UL;
        return (1_000_000_000UL + value).ToString();
    }
}
