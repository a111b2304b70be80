using Microsoft.Extensions.Configuration;

namespace Priretec.RD.Client.Core.Network;

/// <summary>One preset entry of <see cref="SignalingEndpoint.Choices"/>.</summary>
public readonly record struct SignalingServerChoice(string Url, string Label);

/// <summary>
/// Which signalling server the client dials, and which layer says so.
/// </summary>
/// <remarks>
/// <para>Resolution order, first wins:</para>
/// <list type="number">
/// <item><description>the per-user settings file (via
/// <see cref="NetworkConfigService"/>);</description></item>
/// <item><description><c>Priretec.RD_SERVER</c>;</description></item>
/// <item><description>configuration (<c>SignalingServer</c>);</description></item>
/// <item><description><see cref="DefaultServer"/>.</description></item>
/// </list>
/// </remarks>
public static class SignalingEndpoint
{
    public const string EnvironmentVariable = "Priretec.RD_SERVER";
    public const string ConfigurationKey = "SignalingServer";
    /// <summary>
    /// The address a client falls back to when no layer names another.
    /// </summary>
    public const string DefaultServer = "ws://203.0.113.10:8080/ws";

    public const string SourceSettings = "settings";
    public const string SourceEnvironment = "env";
    public const string SourceConfiguration = "appsettings";
    /// <summary>
    /// The address the boot relay captured and passed to <see cref="ResolveForBootRelay"/>.
    /// </summary>
    public const string SourceCapture = "credentials";
    /// <summary>The machine-wide mirror file.</summary>
    public const string SourceMirror = "mirror";
    /// <summary>The per-user staging file, written when the mirror could not be.</summary>
    public const string SourceStaging = "staging";
    public const string SourceDefault = "default";
    public const string SourceNone = "none";

    private const string FolderName = @"Priretec.RD";
    private const string MirrorFileName = "signaling-endpoint.txt";
    private const string StagingFileName = "signaling-endpoint.pending.txt";

    /// <summary>
    /// Replaces the location of the mirror file when set.
    /// </summary>
    public static string? OverrideMirrorFilePath { get; set; }

    /// <summary>The path used when an address names none.</summary>
    public const string DefaultPath = "/ws";

    /// <summary>
    /// Full precedence, first wins: the user's saved choice, then the environment, then
    /// configuration, then the default.
    /// </summary>
    public static ResolvedEndpoint Resolve(IConfiguration? configuration)
        => ResolveFrom(Stored(), configuration);

    /// <summary>
    /// The same precedence as <see cref="Resolve"/> with the settings value supplied, which is how
    /// it is tested without a profile on disk.
    /// </summary>
    public static ResolvedEndpoint ResolveFrom(string? settingsValue, IConfiguration? configuration)
    {
        // An unusable saved value falls through to the next layer instead of failing resolution;
        // the same holds for every layer below.
        if (TryNormalize(settingsValue, out var configured))
            return new ResolvedEndpoint(configured, SourceSettings);

        if (TryNormalize(Environment.GetEnvironmentVariable(EnvironmentVariable), out var environment))
            return new ResolvedEndpoint(environment, SourceEnvironment);

        if (TryNormalize(configuration?[ConfigurationKey], out var configurationValue))
            return new ResolvedEndpoint(configurationValue, SourceConfiguration);

        // Returned as is; it is already in normalised form, so nothing can reject it.
        return new ResolvedEndpoint(DefaultServer, SourceDefault);
    }

    /// <summary>
    /// What is currently saved and valid, or <c>null</c> when there is nothing to override the
    /// other layers with. A profile that exists but does not hold a valid signalling address
    /// contributes nothing.
    /// </summary>
    public static string? Stored()
    {
        // Any failure reading or parsing the profile counts as nothing saved, so a damaged file
        // never blocks the other layers.
        try
        {
            var path = NetworkConfigService.FilePath;
            if (!File.Exists(path))
                return null;

            var configuration = NetworkConfiguration.Parse(File.ReadAllText(path));
            return TryNormalize(configuration.Signaling?.ServerUrl, out var safe) ? safe : null;
        }
        catch
        {
            return null;
        }
    }

    public static string? OverrideStagingFilePath { get; set; }

    public static string MirrorFilePath
    {
        get
        {
            var overridePath = OverrideMirrorFilePath;
            // An empty override counts as unset, as in StagingFilePath.
            return overridePath is { Length: > 0 }
                ? overridePath
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    FolderName,
                    MirrorFileName);
        }
    }

    public static string StagingFilePath
    {
        get
        {
            var overridePath = OverrideStagingFilePath;
            return overridePath is { Length: > 0 }
                ? overridePath
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    FolderName,
                    StagingFileName);
        }
    }

    /// <summary>
    /// Writes the address to the machine-wide mirror; when that fails, to the per-user staging file.
    /// </summary>
    /// <returns>
    /// <c>true</c> when the mirror was written and read back; <c>false</c> when the address is not
    /// valid or only the staging file could be tried.
    /// </returns>
    public static bool SaveMirror(string url)
    {
        // Invalid input writes neither file.
        if (!TryNormalize(url, out var normalized))
            return false;

        // Once the mirror holds the address, the staging copy is removed so an older staged value
        // cannot resurface if the mirror later becomes unreadable.
        if (TryWrite(MirrorFilePath, normalized))
        {
            DeleteQuietly(StagingFilePath);
            return true;
        }

        // The staging result is ignored; false is returned even when this write succeeds.
        TryWrite(StagingFilePath, normalized);
        return false;
    }

    /// <summary>
    /// The address in the mirror file, else in the staging file, or <c>null</c>.
    /// </summary>
    public static string? Mirrored() => ReadAddress(MirrorFilePath) ?? ReadAddress(StagingFilePath);

    private static string? ReadAddress(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;

            // TryNormalize trims, so the trailing newline TryWrite appends does not matter.
            return TryNormalize(File.ReadAllText(path), out var url) ? url : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool TryWrite(string path, string url)
    {
        try
        {
            // A path with no directory part makes this throw, and the catch turns that into false.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // No BOM.
            File.WriteAllText(path, url + "\n", new System.Text.UTF8Encoding(false));

            // Round-trip rather than trusting the write call.
            return string.Equals(File.ReadAllText(path).Trim(), url, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>
    /// Where the boot relay may look: the saved choice, then the address it captured
    /// (<paramref name="captured"/>), then the mirror and staging files, and only then the
    /// environment and the default.
    /// </summary>
    public static ResolvedEndpoint ResolveForBootRelay(string? captured)
    {
        // Stored() is already normalised, so it is not passed through TryNormalize again.
        var stored = Stored();
        if (!string.IsNullOrEmpty(stored))
            return new ResolvedEndpoint(stored!, SourceSettings);

        // Configuration is never consulted on this path, and the environment ranks below both
        // files here, unlike in ResolveFrom.
        if (TryNormalize(captured, out var capturedUrl))
            return new ResolvedEndpoint(capturedUrl, SourceCapture);

        if (ReadAddress(MirrorFilePath) is { Length: > 0 } durable)
            return new ResolvedEndpoint(durable, SourceMirror);

        if (ReadAddress(StagingFilePath) is { Length: > 0 } staged)
            return new ResolvedEndpoint(staged, SourceStaging);

        if (TryNormalize(Environment.GetEnvironmentVariable(EnvironmentVariable), out var environment))
            return new ResolvedEndpoint(environment, SourceEnvironment);

        return new ResolvedEndpoint(DefaultServer, SourceDefault);
    }

    /// <summary>
    /// The normalised value, or <see cref="string.Empty"/> when the input is not a signalling
    /// address.
    /// </summary>
    public static string NormalizeOrEmpty(string? raw) => TryNormalize(raw, out var url) ? url : string.Empty;

    /// <summary>
    /// Normalises text into the one form every consumer shares: <c>ws://</c> or <c>wss://</c>, the
    /// query kept, and an empty or <c>/health</c> path replaced by <see cref="DefaultPath"/>.
    /// </summary>
    public static bool TryNormalize(string? raw, out string url)
    {
        url = string.Empty;
        // Null is treated as empty, and surrounding whitespace, including a trailing newline, is
        // ignored.
        var text = (raw ?? string.Empty).Trim();
        if (text.Length == 0)
            return false;

        if (!text.Contains("://", StringComparison.Ordinal))
        {
            // A bare host or host:port is accepted; other text without a scheme is not.
            var bareHost = text.Contains('.') || text.Contains(':') || text.StartsWith("localhost", StringComparison.OrdinalIgnoreCase);
            if (!bareHost)
                return false;

            text = "ws://" + text;
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out var parsed))
            return false;

        // HTTP addresses are mapped onto their WebSocket counterparts.
        var scheme = parsed.Scheme.ToLowerInvariant() switch
        {
            "ws" or "http" => "ws",
            "wss" or "https" => "wss",
            _ => string.Empty,
        };
        // Any other scheme, such as ftp, is rejected, as is an address without a host.
        if (scheme.Length == 0 || string.IsNullOrWhiteSpace(parsed.Host))
            return false;

        var path = parsed.AbsolutePath.TrimEnd('/');
        if (path.Length == 0 || path.Equals("/health", StringComparison.OrdinalIgnoreCase))
            path = DefaultPath;

        // Authority carries host and port only, so user info and any fragment are dropped; Query
        // keeps its leading "?".
        url = $"{scheme}://{parsed.Authority}{path}{parsed.Query}";
        return true;
    }

    /// <summary>The presets offered to the operator.</summary>
    public static IReadOnlyList<SignalingServerChoice> Choices { get; } =
    [
        new("http://203.0.113.10:8080/health", "سرور عمومی — نشانی سلامت"),
        new("ws://192.168.1.151:8080/ws", "شبکه محلی — رایانه میزبان"),
        new("ws://127.0.0.1:8080/ws", "همین رایانه — localhost"),
    ];
}
