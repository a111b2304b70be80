using System.Security.Cryptography;
using System.Text.Json;

namespace Priretec.RD.Client.Core.FileTransfer;

/// <summary>Outcome of verifying a downloaded file against an optional expected SHA256.</summary>
public readonly record struct FileVerifyResult(bool Ok, string Reason)
{
    /// <summary>
    /// A value type compared by Ok and Reason; each access builds a new value.
    /// </summary>
    public static FileVerifyResult Success => new(true, "ok");
    public static FileVerifyResult Failure(string reason) => new(false, reason);
}
