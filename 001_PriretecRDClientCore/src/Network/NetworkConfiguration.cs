using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Priretec.RD.Common;

namespace Priretec.RD.Client.Core.Network
{
    /// <summary>
    /// Network-diagnostics settings: how much network detail this client
    /// reports. See <see cref="DiagnosticLevel"/> for the levels.
    /// </summary>
    public sealed record DiagnosticSettings
    {
        /// <summary>
        /// How much network detail this client reports.
        /// </summary>
        public DiagnosticLevel Level { get; set; } = DiagnosticLevel.NetworkDiagnostics;
    }

    /// <summary>
    /// The complete peer network policy. Every field remains serializable so
    /// this single object can be persisted as JSON. New sections are new
    /// properties with defaults, and unknown JSON fields or sections are
    /// ignored.
    /// </summary>
    public sealed class NetworkConfiguration
    {
        /// <summary>
        /// Schema version written on save and migrated on load. History:
        ///   1 — pre-versioning layout ("path_mode", "deprecated_established_media").
        ///   2 — unified path model: no mode, no profiles; the transport path
        ///       itself is selectable and every policy knob is explicit.
        ///   3 — "custom" mode and profile overlays removed. A legacy file that
        ///       saved "mode": "custom" has its active profile's values folded
        ///       into the root document (see FoldLegacyProfile), so a customized
        ///       file keeps its tuning across the upgrade instead of silently
        ///       reverting to defaults.
        ///   4 — "fallback.media_recovery_grace_ms" added.
        ///   5 — keep-alive's committed-path gate replaced; the version bump
        ///       only drops "committed_loss_grace_ms" from files this build
        ///       rewrites; the setting it carried is not migrated.
        ///   6 — "udp.fec_min_fragments" re-tuned from 10 to 6. Migrated only
        ///       from the old shipped default (10).
        ///   7 — "signaling.server_url": v6 shipped a fixed signaling endpoint
        ///       (ws://192.168.1.151:8080/ws) as this field's code default, so
        ///       pre-existing settings files carry it explicitly. Migrated only
        ///       from that exact shipped endpoint to "" (unconfigured).
        /// </summary>
        public const int CurrentSchemaVersion = 7;

        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        public KeepAliveSettings KeepAlive { get; set; } = new();

        public ProbeSettings Probe { get; set; } = new();

        public UdpSettings Udp { get; set; } = new();

        public HolePunchSettings HolePunch { get; set; } = new();

        public StunSettings Stun { get; set; } = new();

        public TurnSettings Turn { get; set; } = new();

        public FallbackSettings Fallback { get; set; } = new();

        public RecoverySettings Recovery { get; set; } = new();

        public OptimizerSettings Optimizer { get; set; } = new();

        public SignalingSettings Signaling { get; set; } = new();

        public NegotiationSettings Negotiation { get; set; } = new();

        public VideoSettings Video { get; set; } = new();

        /// <summary>
        /// Weak-network handling: the Adaptive tier's encoder targets. See the
        /// section type.
        /// </summary>
        public WeakNetworkSettings WeakNetwork { get; set; } = new();

        /// <summary>
        /// Network-diagnostics sharing and its scope. See <see cref="DiagnosticSettings"/>.
        /// </summary>
        public DiagnosticSettings Diagnostics { get; set; } = new();

        /// <summary>
        /// The wire encryption mode this client offers (its floor).
        /// </summary>
        public KeyExchangeMode KeyExchange { get; set; } = KeyExchangeMode.EcdhRequired;

        /// <summary>An independent copy through the same wire format used for persistence, so an editing copy can never alias the configuration feeding a live ICE agent.</summary>
        public NetworkConfiguration Clone()
        {
            // Null members are not written, so they come back at their initializer defaults rather
            // than as null. No migration or normalization runs, so the copy keeps the values
            // exactly as they are.
            var json = JsonSerializer.Serialize(this, Io);
            return JsonSerializer.Deserialize<NetworkConfiguration>(json, Io) ?? CreateDefault();
        }

        public static NetworkConfiguration CreateDefault() => new();

        /// <summary>
        /// Parse, FoldLegacyProfile and Clone all share these options, so the naming policy is the
        /// file format. It maps KeepAlive to "keep_alive", the names FoldLegacyProfile looks up by
        /// hand. Enums are written as camelCase strings, but integers are still accepted on read.
        /// </summary>
        internal static readonly JsonSerializerOptions Io = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };

        public static NetworkConfiguration Parse(Stream json)
        {
            // The document is disposed on return. FromDocument finishes all work on the element
            // before that, so no JsonElement escapes.
            using var document = JsonDocument.Parse(json);
            return FromDocument(document.RootElement);
        }

        public static NetworkConfiguration Parse(string json)
        {
            using var document = JsonDocument.Parse(json);
            return FromDocument(document.RootElement);
        }

        /// <summary>
        /// Deserializes one document: the root-level policy object, then the
        /// legacy profile fold, then migration. An empty or non-object
        /// document is corrupt by contract — throwing here keeps the caller's
        /// recovery path in charge instead of silently handing back defaults.
        /// </summary>
        private static NetworkConfiguration FromDocument(JsonElement root)
        {
            // Arrays, strings, numbers and a literal null all land here. Malformed text already
            // throws from JsonDocument.Parse.
            if (root.ValueKind != JsonValueKind.Object)
                throw new JsonException("the file is empty or not a configuration document");

            // Unknown members such as "mode", "profiles" and "active_profile" are ignored by
            // Deserialize and read from the raw root next.
            var config = JsonSerializer.Deserialize<NetworkConfiguration>(root, Io) ?? new NetworkConfiguration();
            // The fold runs before Migrate so folded profile values go through the same version
            // migrations and clamping as root values.
            FoldLegacyProfile(root, config);
            return Migrate(config);
        }

        /// <summary>
        /// Pre-schema-3 "custom" mode, turned into plain configuration at the
        /// read boundary: only a file that saved "mode": "custom" gets the
        /// sections present in its selected profile folded over the root
        /// values. The selected profile is the one named by "active_profile",
        /// or the profile named "default" when that is empty or missing.
        /// Unresolvable targets leave the root untouched. Every other mode
        /// keeps its profiles unconsulted.
        /// </summary>
        private static void FoldLegacyProfile(JsonElement root, NetworkConfiguration config)
        {
            // The mode match is case-insensitive. A missing or non-string mode skips the fold
            // entirely.
            if (!root.TryGetProperty("mode", out var mode) || mode.ValueKind != JsonValueKind.String || !string.Equals(mode.GetString(), "custom", StringComparison.OrdinalIgnoreCase)) return;
            if (!root.TryGetProperty("profiles", out var profiles) || profiles.ValueKind != JsonValueKind.Object) return;
            var active = root.TryGetProperty("active_profile", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
            // A named profile that is absent also falls back to "default". A selected profile that
            // is not a JSON object is ignored.
            if (!TryLegacyProfile(profiles, active, out var node) || node.ValueKind != JsonValueKind.Object) return;
            // Each section present in the profile replaces the root's section whole. Fields the
            // profile section omits take that section's defaults, not the root's values. Sections
            // absent from the profile keep the root's. Stun, Turn, Optimizer, Signaling,
            // Negotiation, WeakNetwork and KeyExchange are never taken from a profile.
            var overlay = JsonSerializer.Deserialize<NetworkConfiguration>(node, Io);
            if (overlay == null) return;
            if (node.TryGetProperty("keep_alive", out _)) config.KeepAlive = overlay.KeepAlive;
            if (node.TryGetProperty("probe", out _)) config.Probe = overlay.Probe;
            if (node.TryGetProperty("udp", out _)) config.Udp = overlay.Udp;
            if (node.TryGetProperty("hole_punch", out _)) config.HolePunch = overlay.HolePunch;
            if (node.TryGetProperty("fallback", out _)) config.Fallback = overlay.Fallback;
            if (node.TryGetProperty("recovery", out _)) config.Recovery = overlay.Recovery;
            if (node.TryGetProperty("video", out _)) config.Video = overlay.Video;
            if (node.TryGetProperty("diagnostics", out _)) config.Diagnostics = overlay.Diagnostics;
        }

        private static bool TryLegacyProfile(JsonElement profiles, string name, out JsonElement node)
        {
            // Property lookup is case-sensitive, so the active name must match the profile key
            // exactly. Blank or whitespace names go straight to "default".
            if (!string.IsNullOrWhiteSpace(name) && profiles.TryGetProperty(name, out node)) return true;
            return profiles.TryGetProperty(LegacyDefaultProfileName, out node);
        }

        /// <summary>
        /// v6's shipped signaling endpoint, as its own code default wrote it.
        /// Compared case-insensitively against the normalized stored value.
        /// </summary>
        private const string LegacyShippedSignalingServer = "ws://192.168.1.151:8080/ws";

        /// <summary>
        /// The pre-v3 shared handshake deadline: the only value a default ever
        /// held before connect_timeout_ms existed.
        /// </summary>
        private const int LegacyHandshakeDeadlineMs = 10000;

        /// <summary>The profile a pre-schema-3 custom install used when its active profile was empty.</summary>
        private const string LegacyDefaultProfileName = "default";

        /// <summary>
        /// Makes any loaded configuration complete and mutually coherent. A
        /// missing or partial section cannot leave a transport setting at a wire
        /// value or opt in to experimental media behavior merely by omission.
        /// </summary>
        public void Normalize() => NormalizeSections(this);

        /// <summary>Migration across the save/load seam: fills missing sections, migrates older schema values, then normalizes.</summary>
        public static NetworkConfiguration Migrate(NetworkConfiguration loaded)
        {
            var config = loaded ?? new NetworkConfiguration();
            // This is read before anything else because it is overwritten with
            // CurrentSchemaVersion below. A file with no "schema_version" keeps the initializer
            // value, CurrentSchemaVersion, so none of the version-gated steps apply to it.
            var version = config.SchemaVersion;
            // A section written as JSON null deserializes to null, and these lines reset it to
            // defaults. Stun, Negotiation and WeakNetwork are filled in NormalizeSections instead.
            config.KeepAlive ??= new KeepAliveSettings();
            config.Probe ??= new ProbeSettings();
            config.Udp ??= new UdpSettings();
            config.HolePunch ??= new HolePunchSettings();
            config.Turn ??= new TurnSettings();
            config.Fallback ??= new FallbackSettings();
            config.Recovery ??= new RecoverySettings();
            config.Optimizer ??= new OptimizerSettings();
            config.Signaling ??= new SignalingSettings();
            config.Video ??= new VideoSettings();
            config.Diagnostics ??= new DiagnosticSettings();
            // Each step tests the original version, so a v1 file passes through every step in turn
            // and the steps do not depend on one another.
            if (version < 3 && config.Signaling.ConnectTimeoutMs == LegacyHandshakeDeadlineMs)
            {
                // Only the exact old shared deadline migrates; any other value
                // was deliberately chosen and is left alone.
                config.Signaling.ConnectTimeoutMs = new SignalingSettings().ConnectTimeoutMs;
            }
            if (version < 4 && config.Fallback.MediaRecoveryGraceMs == 0)
            {
                // v4 introduced media_recovery_grace_ms as its own field; a
                // v3-or-earlier file has no value to migrate from, so it gets
                // the shipped default.
                config.Fallback.MediaRecoveryGraceMs = new FallbackSettings().MediaRecoveryGraceMs;
            }
            if (version < 6 && config.Udp.FecMinFragments == 10)
            {
                // v6 re-tunes udp.fec_min_fragments' default from 10 to 6.
                // Any pre-v6 value other than exactly 10 was deliberately
                // chosen; leave those untouched.
                config.Udp.FecMinFragments = new UdpSettings().FecMinFragments;
            }
            // The Length check skips normalization for an empty URL. The comparison uses the
            // normalized form, so any stored variant that normalizes to the shipped endpoint is
            // also cleared.
            if (version < 7 && config.Signaling.ServerUrl.Length > 0
                && string.Equals(SignalingEndpoint.NormalizeOrEmpty(config.Signaling.ServerUrl), LegacyShippedSignalingServer, StringComparison.OrdinalIgnoreCase))
            {
                // A file carrying v6's shipped endpoint could only have gotten
                // it from that retired code default, never from the user, so
                // it is cleared to "unconfigured" and the build's own
                // provisioning applies.
                config.Signaling.ServerUrl = string.Empty;
            }
            // The version is stamped before Normalize so the next save writes the current version
            // and a reload does not rerun these value migrations.
            config.SchemaVersion = CurrentSchemaVersion;
            config.Normalize();
            return config;
        }

        /// <summary>The section repair behind Migrate and Normalize.</summary>
        internal static void NormalizeSections(NetworkConfiguration c)
        {
            // KeepAlive, Probe, Udp, HolePunch, Turn, Fallback, Recovery, Signaling and Video are
            // dereferenced without a null check. Migrate fills them before calling, and callers of
            // Normalize must have them non-null.
            var keepAlive = c.KeepAlive;
            var probe = c.Probe;
            var udp = c.Udp;
            var holePunch = c.HolePunch;
            var stun = c.Stun ??= new StunSettings();
            var turn = c.Turn;
            var fallback = c.Fallback;
            var recovery = c.Recovery;
            var signaling = c.Signaling;
            // This section is the single owner of optimizer normalization.
            var negotiation = c.Negotiation ?? (c.Negotiation = new NegotiationSettings());
            // The enum converter accepts integers, so an out-of-range number can arrive here; it
            // falls back to EcdhRequired.
            if (!Enum.IsDefined(c.KeyExchange)) c.KeyExchange = KeyExchangeMode.EcdhRequired;
            var video = c.Video;
            var weakNetwork = c.WeakNetwork ?? (c.WeakNetwork = new WeakNetworkSettings());
            var optimizer = c.Optimizer ?? (c.Optimizer = new OptimizerSettings());
            // Interval is clamped first because the response timeout floor is derived from it.
            keepAlive.IntervalMs = Clamp(keepAlive.IntervalMs, 500, 15000);
            // The timeout is at least two intervals, even past its own 60000 cap. Interval 15000
            // with stored timeout 5000 gives 30000.
            keepAlive.ResponseTimeoutMs = Math.Max(keepAlive.IntervalMs * 2, Clamp(keepAlive.ResponseTimeoutMs, 2000, 60000));
            // This runs after ResponseTimeoutMs so the minimum can never exceed the final timeout.
            keepAlive.MinResponseTimeoutMs = Clamp(keepAlive.MinResponseTimeoutMs, 200, keepAlive.ResponseTimeoutMs);
            // Zero or negative means unset and becomes 4, not the floor of 1.
            keepAlive.ResponseTimeoutRttFactor = Clamp(keepAlive.ResponseTimeoutRttFactor <= 0 ? 4 : keepAlive.ResponseTimeoutRttFactor, 1, 20);
            keepAlive.MaxConsecutiveSendFailures = Clamp(keepAlive.MaxConsecutiveSendFailures, 1, 20);
            keepAlive.MaxConsecutiveMissedResponses = Clamp(keepAlive.MaxConsecutiveMissedResponses, 1, 20);
            probe.CandidateTimeoutMs = Clamp(probe.CandidateTimeoutMs, 300, 10000);
            probe.CapacityProbeRungTimeoutMs = Clamp(probe.CapacityProbeRungTimeoutMs, 150, 1500);
            // The inner assignment clamps udp.MaxFragmentPayload to 256..1300 first, and that
            // result caps the burst size. Payload 2000 and burst 1500 both end at 1300. This must
            // stay ahead of any read of MaxFragmentPayload.
            probe.BurstPacketSize = Clamp(probe.BurstPacketSize, 64, udp.MaxFragmentPayload = Clamp(udp.MaxFragmentPayload, 256, 1300));
            probe.BurstPacketCount = Clamp(probe.BurstPacketCount, 1, 32);
            // This follows BurstPacketCount so required echoes never exceed packets sent: count 40
            // and required 50 become 32 and 32.
            probe.BurstRequiredEchoes = Clamp(probe.BurstRequiredEchoes, 1, probe.BurstPacketCount);
            probe.RequiredSuccessSamples = Clamp(probe.RequiredSuccessSamples, 1, 10);
            udp.ReceiveBufferBytes = Clamp(udp.ReceiveBufferBytes, 65536, 16777216);
            udp.EndpointDriftGraceMs = Clamp(udp.EndpointDriftGraceMs, 500, 60000);
            udp.FecScaleFactor = ClampTo(udp.FecScaleFactor, 0.0, 2.5);
            udp.FecMinFragments = Clamp(udp.FecMinFragments, 1, 64);
            udp.FecHeavyLossRate = ClampTo(udp.FecHeavyLossRate, 0.01, 0.9);
            udp.FecMediumLossRate = ClampTo(udp.FecMediumLossRate, 0.001, 0.9);
            udp.FecHeavyDeliveryRatio = ClampTo(udp.FecHeavyDeliveryRatio, 0.05, 0.95);
            udp.FecCongestionQueueDelayMs = Clamp(udp.FecCongestionQueueDelayMs, 20, 5000);
            // Clamped independently like every other field here, with no
            // floor chained onto FecHeavyDeliveryRatio.
            udp.FecMediumDeliveryRatio = ClampTo(udp.FecMediumDeliveryRatio, 0.05, 0.99);
            udp.FecMaxOverheadRatio = ClampTo(udp.FecMaxOverheadRatio, 0.02, 1.0);
            udp.ReassemblyMinTimeoutMs = Clamp(udp.ReassemblyMinTimeoutMs, 500, 10000);
            // The reassembly maximum is at least twice the minimum: min 8000 with stored max 1000
            // gives 16000.
            udp.ReassemblyMaxTimeoutMs = Math.Max(udp.ReassemblyMinTimeoutMs * 2, Clamp(udp.ReassemblyMaxTimeoutMs, 1000, 30000));
            udp.ReassemblyMaxBuffers = Clamp(udp.ReassemblyMaxBuffers, 16, 4096);
            udp.ReassemblyMaxBufferedBytes = Math.Clamp(udp.ReassemblyMaxBufferedBytes, 4L * 1024 * 1024, 256L * 1024 * 1024);
            holePunch.PacketsPerRound = Clamp(holePunch.PacketsPerRound, 1, 16);
            holePunch.PacketSpacingMs = Clamp(holePunch.PacketSpacingMs, 5, 500);
            holePunch.LocalPortBase = Clamp(holePunch.LocalPortBase, 0, 65535);
            holePunch.WarmStartPort = Clamp(holePunch.WarmStartPort, 0, 65535);
            holePunch.WarmStartKeepAliveSeconds = Clamp(holePunch.WarmStartKeepAliveSeconds, 5, 300);
            turn.Servers ??= new List<TurnServerSettings>();
            // Ordinal comparison, so ids differing only in case both survive.
            var usedIds = new HashSet<string>(StringComparer.Ordinal);
            var relayServers = new List<TurnServerSettings>(turn.Servers.Count);
            foreach (var candidate in turn.Servers)
            {
                // Null entries and URIs TurnEndpoint cannot parse are dropped, not repaired.
                if (candidate == null) continue;
                var raw = (candidate.Uri ?? string.Empty).Trim();
                if (!TurnEndpoint.TryParse(raw, out var relay)) continue;
                // The canonical URI and the transport parsed from it replace the stored values, so
                // a stored Transport that disagrees with the URI is overwritten.
                var server = candidate with
                {
                    Id = EnsureServerId(candidate.Id, usedIds),
                    Name = NameOr((candidate.Name ?? string.Empty).Trim(), relay),
                    Uri = relay.CanonicalUri,
                    Username = (candidate.Username ?? string.Empty).Trim(),
                    Transport = relay.Transport,
                    Priority = Clamp(candidate.Priority, 1, 9999),
                    ConnectionTimeoutMs = Clamp(candidate.ConnectionTimeoutMs, 1000, 30000),
                    AllocationTimeoutMs = Clamp(candidate.AllocationTimeoutMs, 1000, 60000),
                };
                // Passwords are left as they are.
                relayServers.Add(server);
            }
            // OrderBy is stable: lower Priority comes first, and servers with equal priority keep
            // their file order.
            turn.Servers = relayServers.OrderBy(server => server.Priority).ToList();
            stun.Servers ??= [];
            // Entries are trimmed, and empty ones and ones StunSettings.TrySplit rejects are
            // dropped. Duplicates compare case-insensitively, with the first kept. Distinct runs
            // before Take, so the cap is 8 distinct servers.
            stun.Servers = stun.Servers.Select(server => server?.Trim() ?? string.Empty)
                .Where(server => server.Length > 0 && StunSettings.TrySplit(server, out _, out _))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(8)
                .ToList();
            stun.DnsTimeoutMs = Clamp(stun.DnsTimeoutMs, 200, 10000);
            stun.AskTimeoutMs = Clamp(stun.AskTimeoutMs, 200, 10000);
            stun.AttemptsPerServer = Clamp(stun.AttemptsPerServer, 1, 5);
            stun.RetryBackoffMs = Clamp(stun.RetryBackoffMs, 0, 5000);
            stun.VerificationAsks = Clamp(stun.VerificationAsks, 1, 4);
            // The budget covers at least two asks: ask 10000 with stored budget 1000 gives 20000.
            stun.TotalBudgetMs = Math.Max(stun.AskTimeoutMs * 2, Clamp(stun.TotalBudgetMs, 1000, 30000));
            fallback.InboundSilenceGraceMs = Clamp(fallback.InboundSilenceGraceMs, 2000, 120000);
            fallback.MediaStallMs = Clamp(fallback.MediaStallMs, 2000, 60000);
            // MediaStallMs is clamped first and bounds both neighbours: stall notice is at most
            // the media stall, and relay stall notice is at least it. Media 2000 and notice 5000
            // give a notice of 2000.
            fallback.StallNoticeMs = Clamp(fallback.StallNoticeMs, 1000, fallback.MediaStallMs);
            fallback.RelayStallNoticeMs = Clamp(fallback.RelayStallNoticeMs, fallback.MediaStallMs, 120000);
            fallback.MediaRecoveryGraceMs = Clamp(fallback.MediaRecoveryGraceMs, 5000, 300000);
            fallback.AckIntervalMs = Clamp(fallback.AckIntervalMs, 1000, 60000);
            fallback.FirstFrameAckTimeoutMs = Clamp(fallback.FirstFrameAckTimeoutMs, 1000, 30000);
            fallback.RelayMediaHoldMs = Clamp(fallback.RelayMediaHoldMs, 1000, 15000);
            fallback.PathSwitchConfirmSettleMs = Clamp(fallback.PathSwitchConfirmSettleMs, 0, 2000);
            fallback.PathSwitchDwellMs = Clamp(fallback.PathSwitchDwellMs, 0, 30000);
            fallback.AckRttFactor = Clamp(fallback.AckRttFactor, 1, 32);
            fallback.StallNoticeRepeatMs = Clamp(fallback.StallNoticeRepeatMs, 5000, 600000);
            fallback.FailureToSwitchBudgetMs = Clamp(fallback.FailureToSwitchBudgetMs, 1000, 30000);
            fallback.RequiredConsecutiveFailures = Clamp(fallback.RequiredConsecutiveFailures, 1, 10);
            fallback.RelayStandbyKeepMs = Clamp(fallback.RelayStandbyKeepMs, 10000, 3600000);
            fallback.UnstableRttMs = Clamp(fallback.UnstableRttMs, 50, 5000);
            fallback.UnstableJitterMs = Clamp(fallback.UnstableJitterMs, 10, 1000);
            fallback.UnstableLossRate = ClampTo(fallback.UnstableLossRate, 0.01, 0.9);
            fallback.UnstableDeliveryRatio = ClampTo(fallback.UnstableDeliveryRatio, 0.05, 0.95);
            fallback.RequiredConsecutiveUnstableWindows = Clamp(fallback.RequiredConsecutiveUnstableWindows, 1, 20);
            fallback.MinimumActiveDurationMs = Clamp(fallback.MinimumActiveDurationMs, 0, 120000);
            recovery.CheckIntervalMs = Clamp(recovery.CheckIntervalMs, 5000, 600000);
            recovery.MinStablePeriodMs = Clamp(recovery.MinStablePeriodMs, 3000, 300000);
            recovery.BackoffBaseMs = Clamp(recovery.BackoffBaseMs, 1000, 60000);
            recovery.BackoffMaxMs = Math.Max(recovery.BackoffBaseMs, Clamp(recovery.BackoffMaxMs, 5000, 1800000));
            recovery.MaxAttemptsPerWindow = Clamp(recovery.MaxAttemptsPerWindow, 1, 30);
            if (!Enum.IsDefined(signaling.Mode)) signaling.Mode = SignalingMode.Required;
            signaling.ConnectTimeoutMs = Clamp(signaling.ConnectTimeoutMs, 1000, 60000);
            signaling.PingIntervalMs = Clamp(signaling.PingIntervalMs, 5000, 120000);
            // The health timeout is at least three pings, so ping 120000 makes it 360000 or more.
            signaling.HealthTimeoutMs = Math.Max(signaling.PingIntervalMs * 3, Clamp(signaling.HealthTimeoutMs, 10000, 600000));
            signaling.ReconnectBaseMs = Clamp(signaling.ReconnectBaseMs, 200, 60000);
            signaling.ReconnectMaxMs = Math.Max(signaling.ReconnectBaseMs, Clamp(signaling.ReconnectMaxMs, 1000, 600000));
            signaling.ReconnectMaxAttempts = Clamp(signaling.ReconnectMaxAttempts, 0, 40);
            signaling.ServerUrl = SignalingEndpoint.NormalizeOrEmpty(signaling.ServerUrl);
            negotiation.DirectBudgetMs = Clamp(negotiation.DirectBudgetMs, 1000, 20000);
            negotiation.TurnBudgetMs = Clamp(negotiation.TurnBudgetMs, 500, 20000);
            negotiation.RemoteCandidateWaitMs = Clamp(negotiation.RemoteCandidateWaitMs, 500, 15000);
            negotiation.HardNatBudgetPercent = Clamp(negotiation.HardNatBudgetPercent, 100, 400);
            video.MinBitrateBps = Clamp(video.MinBitrateBps, 100_000L, 50_000_000L);
            // Max is never below min. Min 50,000,000 with stored max 1 gives 50,000,000.
            video.MaxBitrateBps = Math.Max(video.MinBitrateBps, Clamp(video.MaxBitrateBps, 200_000L, 100_000_000L));
            video.MinFps = Clamp(video.MinFps, 1, 30);
            // The floor is the already-clamped MinFps.
            video.TargetFps = Clamp(video.TargetFps, video.MinFps, 60);
            video.MaxWidth = Clamp(video.MaxWidth, 640, 7680);
            video.MaxHeight = Clamp(video.MaxHeight, 480, 4320);
            // The congested caps are bounded by the clamped maximums, keeping them within
            // 640..MaxWidth and 480..MaxHeight.
            video.CongestedWidthCap = Clamp(video.CongestedWidthCap, 640, video.MaxWidth);
            video.CongestedHeightCap = Clamp(video.CongestedHeightCap, 480, video.MaxHeight);
            video.KeyframeRequestIntervalMs = Clamp(video.KeyframeRequestIntervalMs, 500, 60000);
            weakNetwork.KeyframeIntervalMs = Clamp(weakNetwork.KeyframeIntervalMs, 500, 10000);
            weakNetwork.GopFrames = Clamp(weakNetwork.GopFrames, 15, 120);
            weakNetwork.MaxWidth = Clamp(weakNetwork.MaxWidth, 640, 1920);
            weakNetwork.MaxHeight = Clamp(weakNetwork.MaxHeight, 360, 1080);
            weakNetwork.TargetFps = Clamp(weakNetwork.TargetFps, 5, 30);
            optimizer.RttHighMs = Clamp(optimizer.RttHighMs, 50, 2000);
            // Optimizer thresholds are forced into order: RTT mid at most high, intervals base ≤
            // mid ≤ high, failures low ≤ mid ≤ high, loss mid at most high. Each value is set
            // after the one that bounds it.
            optimizer.RttMidMs = Math.Min(optimizer.RttHighMs, Clamp(optimizer.RttMidMs, 20, 2000));
            optimizer.IntervalBaseRttMs = Clamp(optimizer.IntervalBaseRttMs, 500, 15000);
            optimizer.IntervalMidRttMs = Math.Max(optimizer.IntervalBaseRttMs, Clamp(optimizer.IntervalMidRttMs, 500, 15000));
            optimizer.IntervalHighRttMs = Math.Max(optimizer.IntervalMidRttMs, Clamp(optimizer.IntervalHighRttMs, 500, 15000));
            optimizer.MinIntervalStepMs = Clamp(optimizer.MinIntervalStepMs, 0, 10000);
            optimizer.ResponseTimeoutFactor = Clamp(optimizer.ResponseTimeoutFactor, 2, 10);
            optimizer.LossHighRate = ClampTo(optimizer.LossHighRate, 0.01, 0.9);
            optimizer.LossMidRate = Math.Min(optimizer.LossHighRate, ClampTo(optimizer.LossMidRate, 0.001, 0.9));
            optimizer.FailuresLowLoss = Clamp(optimizer.FailuresLowLoss, 1, 10);
            optimizer.FailuresMidLoss = Math.Max(optimizer.FailuresLowLoss, Clamp(optimizer.FailuresMidLoss, 1, 10));
            optimizer.FailuresHighLoss = Math.Max(optimizer.FailuresMidLoss, Clamp(optimizer.FailuresHighLoss, 1, 10));
            optimizer.SilenceGraceFloorMs = Clamp(optimizer.SilenceGraceFloorMs, 2000, 120000);
            optimizer.SilenceGraceFactor = Clamp(optimizer.SilenceGraceFactor, 1, 8);
            optimizer.MtuMinChangeBytes = Clamp(optimizer.MtuMinChangeBytes, 0, 500);
            // 0 means "disabled", so the lower bound is 0 rather than a floor.
            optimizer.WeakLinkFragmentHoldMs = Clamp(optimizer.WeakLinkFragmentHoldMs, 0, 600000);
            optimizer.MtuRefusalStepBytes = Clamp(optimizer.MtuRefusalStepBytes, 1, 500);
            optimizer.MinProbeSuccessSamples = Clamp(optimizer.MinProbeSuccessSamples, 1, 10);
            optimizer.ClimbDirectHoldSeconds = ClampTo(optimizer.ClimbDirectHoldSeconds, 0.0, 120.0);
            // The relay hold is never shorter than the direct hold.
            optimizer.ClimbRelayHoldSeconds = Math.Max(optimizer.ClimbDirectHoldSeconds, ClampTo(optimizer.ClimbRelayHoldSeconds, 0.0, 120.0));
            optimizer.ClimbDeliveryRatio = ClampTo(optimizer.ClimbDeliveryRatio, 0.05, 0.99);
            optimizer.ClimbLossCeiling = ClampTo(optimizer.ClimbLossCeiling, 0.001, 0.9);
            optimizer.ClimbDecodeRatio = ClampTo(optimizer.ClimbDecodeRatio, 0.05, 1.0);
            optimizer.ClimbProofWindows = Clamp(optimizer.ClimbProofWindows, 1, 10);
            optimizer.CongestionMediumLossRate = ClampTo(optimizer.CongestionMediumLossRate, 0.001, 0.9);
            // Congestion loss rates run medium ≤ high ≤ severe.
            optimizer.CongestionHighLossRate = Math.Max(optimizer.CongestionMediumLossRate, ClampTo(optimizer.CongestionHighLossRate, 0.001, 0.9));
            optimizer.CongestionSevereLossRate = Math.Max(optimizer.CongestionHighLossRate, ClampTo(optimizer.CongestionSevereLossRate, 0.001, 0.9));
            optimizer.CongestionHighBitrateBps = Clamp(optimizer.CongestionHighBitrateBps, 100_000L, 50_000_000L);
            // Bitrates run the other way: the medium-congestion bitrate is never below the
            // high-congestion one.
            optimizer.CongestionMediumBitrateBps = Math.Max(optimizer.CongestionHighBitrateBps, Clamp(optimizer.CongestionMediumBitrateBps, 100_000L, 50_000_000L));
            optimizer.ResolutionCutDeliveryRatio = ClampTo(optimizer.ResolutionCutDeliveryRatio, 0.05, 0.95);
            optimizer.QueueDelayCutMs = Clamp(optimizer.QueueDelayCutMs, 50, 5000);
            optimizer.RecoveryStepRatio = ClampTo(optimizer.RecoveryStepRatio, 1.0, 4.0);
            optimizer.FpsCapHighRttMs = Clamp(optimizer.FpsCapHighRttMs, 50, 2000);
            optimizer.FpsCapMidRttMs = Math.Min(optimizer.FpsCapHighRttMs, Clamp(optimizer.FpsCapMidRttMs, 20, 2000));
            optimizer.FpsCapHighFps = Clamp(optimizer.FpsCapHighFps, 1, 60);
            // The mid-RTT fps cap is never below the high-RTT cap: high 30 and mid 10 give mid 30.
            optimizer.FpsCapMidFps = Math.Max(optimizer.FpsCapHighFps, Clamp(optimizer.FpsCapMidFps, 1, 60));
            optimizer.MeasurementIntervalMs = Clamp(optimizer.MeasurementIntervalMs, 1000, 60000);
            // The weak-link forensic-pin fields, range-checked like every
            // other field here so a garbage value in a file cannot survive.
            optimizer.WeakLinkRttMs = Clamp(optimizer.WeakLinkRttMs, 50, 5000);
            optimizer.WeakLinkBitrateBps = Clamp(optimizer.WeakLinkBitrateBps, 100_000L, 50_000_000L);
            optimizer.WeakLinkFps = Clamp(optimizer.WeakLinkFps, 1, 30);
            optimizer.WeakLinkFragmentPayloadB = Clamp(optimizer.WeakLinkFragmentPayloadB, 256, 1300);
            optimizer.WeakLinkFecScale = ClampTo(optimizer.WeakLinkFecScale, 1.0, 2.5);
            optimizer.WeakLinkFecHeavyLossRate = ClampTo(optimizer.WeakLinkFecHeavyLossRate, 0.01, 0.9);
            optimizer.WeakLinkReassemblyMaxMs = Clamp(optimizer.WeakLinkReassemblyMaxMs, 2000, 30000);
            // The consuming switch is permanently disabled; store the
            // effective value rather than the inert request so no saved
            // configuration can make it reachable again.
            video.ThrottleOnTransportFailure = false;
        }

        /// <summary>
        /// If min exceeds max the result is max, since Math.Min is applied last. Every derived
        /// bound in NormalizeSections keeps min at or below max.
        /// </summary>
        private static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
        private static long Clamp(long value, long min, long max) => Math.Min(Math.Max(value, min), max);
        /// <summary>
        /// NaN and infinities of either sign become min. Without this check, NaN would pass through
        /// Math.Max and Math.Min unchanged.
        /// </summary>
        private static double ClampTo(double value, double min, double max)
            => double.IsFinite(value) ? Math.Min(Math.Max(value, min), max) : min;

        private static string EnsureServerId(string id, HashSet<string> taken)
        {
            var value = (id ?? string.Empty).Trim();
            while (value.Length == 0 || !taken.Add(value)) value = Guid.NewGuid().ToString("N");
            return value;
        }

        /// <summary>
        /// Blank names fall back to the relay's authority.
        /// </summary>
        private static string NameOr(string name, TurnEndpoint relay) => name.Length > 0 ? name : relay.Authority;
    }
}
