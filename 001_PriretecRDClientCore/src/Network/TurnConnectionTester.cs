using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// The staged test behind the TURN panel's Test button. Two UDP backends take an allocation each on the
/// server, permit and bind each other, and one probes the other through both relays with a media-sized
/// burst, so a pass means this relay carries the client's own traffic out and back. The first failed stage
/// stops the test; the stages after it are reported as not reached.
/// </summary>
public sealed class TurnConnectionTester(ILogger logger)
{
    /// <summary>
    /// Default settings, except that a test is not a session: its sockets take ephemeral ports, never the
    /// warm-start port the next session punches from.
    /// </summary>
    static readonly EffectiveNetworkConfig TestConfig =
        new("turn-test", new(), new(), new(), new() { WarmStartEnabled = false }, new(), new(), new(), new(), new());

    public async Task<TurnTestReport> TestAsync(TurnServerSettings server, string? password, CancellationToken ct)
    {
        var steps = new List<TurnTestStep>();
        var caller = new UdpTransportBackend(logger);
        var echo = new UdpTransportBackend(logger);
        caller.ApplyNetworkConfig(TestConfig);
        echo.ApplyNetworkConfig(TestConfig);
        var clock = Stopwatch.StartNew();
        var stage = TurnTestStage.UriValidation;

        bool Record(bool passed, string detail, string? code = null, long? valueMs = null)
        {
            steps.Add(new TurnTestStep(stage, passed ? TurnTestOutcome.Success : TurnTestOutcome.Failed,
                detail, passed ? null : code, clock.ElapsedMilliseconds, valueMs));
            stage++;
            return passed;
        }

        // The backend keeps its last TURN failure as "CODE: detail".
        bool Failed(UdpTransportBackend side, string code, string detail)
        {
            var last = side.TurnLastError;
            var split = last?.IndexOf(": ") ?? -1;
            return split > 0 ? Record(false, last![(split + 2)..], last[..split]) : Record(false, detail, code);
        }

        try
        {
            if (!TurnEndpoint.TryParse(server.Uri, out var endpoint, out var reason))
                Record(false, reason, NetworkEventCodes.TurnUriInvalid);
            else if (endpoint.Transport != TurnTransportKind.Udp)
                Record(false, $"this client runs TURN over UDP only, not {TurnEndpoint.TransportName(endpoint.Transport)}",
                    NetworkEventCodes.TurnTransportUnsupported);
            else if (Record(true, endpoint.CanonicalUri)
                && await ResolveAsync(endpoint, Record, ct))
            {
                var step = TimeSpan.FromMilliseconds(Math.Max(1000, server.AllocationTimeoutMs));
                await Task.WhenAll(
                    caller.InitializeAsync(endpoint.CanonicalUri, server.Username, password, step, ct),
                    echo.InitializeAsync(endpoint.CanonicalUri, server.Username, password, step, ct));
                var reflexive = caller.ReflexiveEndPoint ?? caller.UnverifiedReflexiveEndPoint;
                _ = (caller.LocalEndPoint is { } local
                        ? Record(true, $"UDP socket bound on {local}", valueMs: caller.TurnSocketBindElapsedMs)
                        : Record(false, "no UDP socket could be bound", NetworkEventCodes.UdpSocketError))
                    && (reflexive is not null
                        ? Record(true, $"the server sees this client as {reflexive}", valueMs: caller.TurnStunBindingElapsedMs)
                        : Record(false, "the server did not answer a STUN Binding", NetworkEventCodes.StunBindingFailed))
                    && (string.IsNullOrEmpty(server.Username)
                        ? Record(false, "the server needs a username and password to allocate", NetworkEventCodes.TurnCredentialMissing)
                        : !caller.TurnIsAllocated ? Failed(caller, NetworkEventCodes.TurnAllocationFailed, "no relay was allocated")
                        : !echo.TurnIsAllocated ? Failed(echo, NetworkEventCodes.TurnAllocationFailed, "no second relay was allocated")
                        : Record(true, $"lifetime {caller.TurnLifetimeSeconds}s", valueMs: caller.TurnAllocateElapsedMs))
                    && await RelayAsync(caller, echo, server, Record, Failed, ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "[TURN-TEST] Stage {Stage} threw", stage);
            Record(false, ex.Message);
        }
        finally
        {
            await caller.DisposeAsync();
            await echo.DisposeAsync();
        }

        for (var rest = stage; rest <= TurnTestStage.Latency; rest++)
            steps.Add(TurnTestStep.NotExecuted(rest));
        var report = new TurnTestReport(server.Id, server.Name, DateTimeOffset.UtcNow, steps);
        logger.LogInformation("[TURN-TEST] {Summary}", report.Summary());
        return report;
    }

    static async Task<bool> ResolveAsync(TurnEndpoint endpoint, Func<bool, string, string?, long?, bool> record, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(endpoint.Host, ct);
            var v4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return v4 is not null
                ? record(true, $"{endpoint.Host} → {v4}", null, watch.ElapsedMilliseconds)
                : record(false, $"{endpoint.Host} has no IPv4 address", NetworkEventCodes.TurnDnsFailed, null);
        }
        catch (SocketException ex)
        {
            return record(false, $"{endpoint.Host}: {ex.Message}", NetworkEventCodes.TurnDnsFailed, null);
        }
    }

    /// <summary>Relayed address, permissions, channel and the round trip through both relays.</summary>
    static async Task<bool> RelayAsync(UdpTransportBackend caller, UdpTransportBackend echo, TurnServerSettings server,
        Func<bool, string, string?, long?, bool> record, Func<UdpTransportBackend, string, string, bool> failed,
        CancellationToken ct)
    {
        if (caller.TurnRelayEndPoint is not { } callerRelay || echo.TurnRelayEndPoint is not { } echoRelay)
            return record(false, "the allocation named no relayed address", NetworkEventCodes.TurnAllocationFailed, null);
        record(true, callerRelay.ToString(), null, null);

        var timeout = TimeSpan.FromMilliseconds(Math.Max(1000, server.ConnectionTimeoutMs));
        if (!await caller.PrepareTurnPeerAsync(echoRelay, timeout))
            return failed(caller, NetworkEventCodes.TurnPermissionFailed, $"no permission for {echoRelay}");
        if (!await echo.PrepareTurnPeerAsync(callerRelay, timeout))
            return failed(echo, NetworkEventCodes.TurnPermissionFailed, $"no permission for {callerRelay}");
        record(true, $"{callerRelay} and {echoRelay} may reach each other", null, null);

        if (caller.TurnFraming is not { } framing || !framing.StartsWith("ChannelData", StringComparison.Ordinal))
            return record(false, "the relay bound no channel; data would travel as Send indications",
                NetworkEventCodes.TurnChannelBindFailed, null);
        record(true, framing, null, null);

        // The echoing side answers probes through its own relay, as a session's peer would.
        echo.ConnectToPeer(callerRelay, useTurnRelay: true);
        if (!await caller.ProbeViaTurnRelayAsync(echoRelay, timeout, ct))
            return failed(caller, NetworkEventCodes.TurnDataFailed, "nothing came back through the relay");
        record(true, "a media-sized burst went out and came back through the relay", null, null);

        var rtt = (long)(caller.RelayProbeRtt?.TotalMilliseconds ?? 0);
        return record(true, $"{rtt} ms through both relays", null, rtt);
    }
}
