/*
 * Reports how many injected input events the local machine accepted out of those requested, with a
 * Win32 error code and detail text.
 */
namespace Priretec.RD.Common.Protocol;

/// <summary>Outcome of injecting input events on the local machine.</summary>
public readonly record struct InputInjectionResult(bool Success, uint Accepted, uint Requested, int Win32Error, string Detail)
{
    public static InputInjectionResult Failed(int error, string detail) => new(false, 0u, 0u, error, detail);

    public override string ToString() => $"success={Success} accepted={Accepted}/{Requested} win32={Win32Error} detail={Detail}";

    /// <summary>
    /// Reports success with zero counts when the outcome was not measured.
    /// </summary>
    public static InputInjectionResult Unknown { get; } = new(true, 0u, 0u, 0, "not-measured");
}
