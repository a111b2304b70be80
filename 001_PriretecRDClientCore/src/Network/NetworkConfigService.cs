using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Owns the persisted user configuration and republishes the effective view whenever it
/// changes. Every subscriber reads <see cref="Effective"/> or listens to
/// <see cref="EffectiveChanged"/>, so nothing holds a private copy of a tunable.
/// </summary>
public sealed class NetworkConfigService : INetworkConfigSource
{
    /// <summary>
    /// Override the config file path. Tests use this; the application never sets it outside
    /// of them.
    /// </summary>
    public static string? OverrideFilePath { get; set; }

    public static string FilePath
    {
        get
        {
            var overridePath = OverrideFilePath;
            // An empty override is treated like no override, so the default location is used.
            if (overridePath is not null && overridePath.Length > 0) return overridePath;
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priretec.RD");
            return Path.Combine(dir, "network-config.json");
        }
    }

    /// <summary>
    /// Raised after the effective configuration changed, whether from an edit, a reset, an
    /// import or the optimizer. The argument is the ready-to-apply, already-clamped view.
    /// </summary>
    public event Action<EffectiveNetworkConfig>? EffectiveChanged;

    /// <summary>
    /// Readers get the published record itself. Only a republish replaces it.
    /// </summary>
    public EffectiveNetworkConfig Effective { get { lock (_gate) return _effective; } }

    /// <summary>
    /// Returns a clone, so callers cannot change the user settings except through Apply,
    /// RestoreDefaults or ImportJson.
    /// </summary>
    public NetworkConfiguration User { get { lock (_gate) return _user.Clone(); } }

    private readonly ILogger<NetworkConfigService> _logger;
    private readonly object _gate = new();
    private NetworkConfiguration _user;
    private EffectiveNetworkConfig _effective;
    private AutoNetworkOptimizer? _optimizer;

    public NetworkConfigService(ILogger<NetworkConfigService> logger)
    {
        _logger = logger;
        // A loaded file is normalized before anything is derived from it. No event is raised here,
        // since nothing can be subscribed yet.
        _user = Load();
        _user.Normalize();
        // No measurement has happened yet, and a loaded configuration is exactly that: user
        // intent, not evidence. Start at the conservative end instead.
        _effective = AutoNetworkOptimizer.StartAtFloorRung(EffectiveNetworkConfig.FromUser(_user));
    }

    /// <summary>
    /// Mutate, normalize, persist and republish. Returns false if the mutation or anything
    /// after it throws, and the previously published configuration stays active.
    /// </summary>
    public bool Apply(Action<NetworkConfiguration> mutate, string reason)
    {
        string? note = null;
        lock (_gate)
        {
            var previous = _user.Clone();
            var previousEffective = _effective;
            try
            {
                // The mutation runs under the lock, before normalization, so a caller may write
                // out-of-range values and have them clamped.
                mutate(_user);
                // Comparing the description before and after normalization detects clamping, but
                // only for values the formatter prints.
                var before = Describe(_user);
                _user.Normalize();
                var after = Describe(_user);
                if (before != after) note = "some values were clamped into their safe ranges";

                // Persist logs its own failures, so a write error does not make Apply return
                // false.
                Persist(_user);
                PurgeOrphanedCredentials(reason);
                // Subscribers run synchronously while the lock is held. The lock is reentrant, so
                // a handler may read Effective on the same thread.
                RepublishLocked(reason);
                _logger.LogInformation("[NETCFG] Applied ({Reason}): {Config}{Note}", reason, Describe(_user), note is null ? "" : $" ({note})");
                return true;
            }
            catch (Exception ex)
            {
                _user = previous;
                _effective = previousEffective;
                Persist(_user);
                _logger.LogError(ex, "[NETCFG] Apply failed ({Reason}) — previous configuration stays active", reason);
                return false;
            }
        }
    }

    /// <summary>
    /// Publish a configuration the measurement has already decided. Neither the user's
    /// settings nor a stored credential are examined or altered: this changes only what is
    /// effective now.
    /// </summary>
    public void PublishMeasured(EffectiveNetworkConfig measured, string reason)
    {
        lock (_gate)
        {
            // Carry the user's TURN server definitions through; the measurement does not
            // decide them.
            _effective = measured.WithTurn(NetworkSettingsCopies.Copy(_user.Turn));
            _logger.LogInformation("[NETCFG] Effective ({Reason}): {Config}", reason,
                NetworkConfigFormatter.Sections(_effective.KeepAlive, _effective.Probe, _effective.Udp,
                    _effective.HolePunch, _effective.Turn, _effective.Fallback, _effective.Recovery, _effective.Video));
            EffectiveChanged?.Invoke(_effective);
        }
    }

    /// <summary>
    /// Same as <see cref="PublishMeasured"/>.
    /// </summary>
    public void ApplyMeasured(EffectiveNetworkConfig measured, string reason) =>
        PublishMeasured(measured, reason);

    /// <summary>
    /// Hand the service the optimizer of the screen that measures. The service does not own
    /// it: the screen calls <see cref="DetachOptimizer"/> when it is gone. While one is
    /// attached, republishing retargets it instead of restarting at the floor rung.
    /// </summary>
    public void AttachOptimizer(AutoNetworkOptimizer optimizer)
    {
        // Attaching does not republish. The optimizer is first used at the next republish.
        lock (_gate) _optimizer = optimizer;
    }

    public void DetachOptimizer()
    {
        lock (_gate) _optimizer = null;
    }

    /// <summary>
    /// The attached optimizer, or null before any screen has attached one.
    /// </summary>
    public AutoNetworkOptimizer? Optimizer
    {
        get { lock (_gate) return _optimizer; }
    }

    public void RestoreDefaults(string reason)
    {
        lock (_gate)
        {
            _user = NetworkConfiguration.CreateDefault();
            _user.Normalize();
            Persist(_user);
            PurgeOrphanedCredentials(reason);
            _logger.LogInformation("[NETCFG] Defaults restored ({Reason})", reason);
            RepublishLocked(reason);
        }
    }

    public string ExportJson()
    {
        // Exports the user settings, not the measured effective view.
        lock (_gate) return JsonSerializer.Serialize(_user, NetworkConfiguration.Io);
    }

    public bool ImportJson(string json, out string error)
    {
        error = "";
        try
        {
            // Parsing happens outside the lock, so a rejected document never reaches _user.
            var imported = NetworkConfiguration.Parse(json);
            lock (_gate)
            {
                _user = imported;
                Persist(_user);
                PurgeOrphanedCredentials("import");
                _logger.LogInformation("[NETCFG] Imported: {Config}", Describe(_user));
                RepublishLocked("import");
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            _logger.LogWarning(ex, "[NETCFG] Import rejected — active configuration unchanged");
            return false;
        }
    }

    private NetworkConfiguration Load()
    {
        try
        {
            // A missing file is normal: defaults are used without quarantine. Only read or parse
            // failures quarantine.
            if (!File.Exists(FilePath)) return NetworkConfiguration.CreateDefault();
            using var stream = File.OpenRead(FilePath);
            return NetworkConfiguration.Parse(stream);
        }
        catch (Exception ex)
        {
            var moved = TryQuarantine();
            _logger.LogError(ex, "[NETCFG] Configuration file could not be read (reason=CONFIG_FILE_CORRUPT) — defaults are active{Where}",
                moved is null ? "" : $" and the unreadable file is kept at {moved}");
            return NetworkConfiguration.CreateDefault();
        }
    }

    private void Persist(NetworkConfiguration config)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath)!;
            Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(config, NetworkConfiguration.Io);
            // UTF-8 without a byte-order mark.
            File.WriteAllText(FilePath, json, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[NETCFG] Could not persist configuration — values still apply for this session");
        }
    }

    /// <summary>
    /// Copy an unreadable file aside instead of discarding it: it may be the only copy of
    /// someone's tuning, and silently losing it would make the failure invisible.
    /// </summary>
    private string? TryQuarantine()
    {
        // The suffix has one-second resolution, and overwrite replaces an earlier copy made within
        // the same second.
        var name = FilePath + ".bad-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        try
        {
            File.Copy(FilePath, name, overwrite: true);
            return name;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[NETCFG] Corrupt configuration file could not be preserved (reason=CONFIG_QUARANTINE_FAILED)");
            return null;
        }
    }

    /// <summary>
    /// Drop stored credentials whose server no longer exists, and say so. Deleting a server
    /// row would otherwise leave its secret in the protected store forever, invisible to the
    /// person who believed they removed it.
    /// </summary>
    private void PurgeOrphanedCredentials(string reason)
    {
        try
        {
            // Keeps only the credentials whose ids still appear among the current servers.
            // Failures are logged only, so pruning never blocks saving or republishing.
            var removed = TurnCredentialStore.RemoveUnused(_user.Turn.Servers.Select(s => s.Id));
            if (removed > 0)
                _logger.LogInformation("[NETCFG] {Count} stored TURN credential(s) removed with the servers that owned them ({Reason})",
                    removed, reason);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[NETCFG] Stored TURN credentials could not be pruned ({Reason})", reason);
        }
    }

    private void RepublishLocked(string reason)
    {
        var measured = EffectiveNetworkConfig.FromUser(_user);
        // Retarget moves the user limits under the optimizer without disturbing its
        // measured working values. No optimizer yet → nothing has been measured, so the
        // floor is what should run.
        _effective = (_optimizer is null
                ? AutoNetworkOptimizer.StartAtFloorRung(measured)
                : _optimizer.Retarget(measured)) with { Reason = reason };
        EffectiveChanged?.Invoke(_effective);
    }

    public string Describe(NetworkConfiguration c) =>
        NetworkConfigFormatter.Sections(c.KeepAlive, c.Probe, c.Udp, c.HolePunch, c.Turn,
            c.Fallback, c.Recovery, c.Video);
}
