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
        var run = new Run();
        var caller = new UdpTransportBackend(logger);
        var echo = new UdpTransportBackend(logger);
        caller.ApplyNetworkConfig(TestConfig);
        echo.ApplyNetworkConfig(TestConfig);
        try
        {
            await StagesAsync(run, caller, echo, server, password, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "[TURN-TEST] Stage {Stage} threw", run.Stage);
            run.Fail(ex.Message, null);
        }
        finally
        {
            await caller.DisposeAsync();
            await echo.DisposeAsync();
        }

        var report = new TurnTestReport(server.Id, server.Name, DateTimeOffset.UtcNow, run.Finish());
        logger.LogInformation("[TURN-TEST] {Summary}", report.Summary());
        return report;
    }

    static async Task StagesAsync(Run run, UdpTransportBackend caller, UdpTransportBackend echo,
        TurnServerSettings server, string? password, CancellationToken ct)
    {
        if (!TurnEndpoint.TryParse(server.Uri, out var endpoint, out var reason))
        {
            run.Fail(reason, NetworkEventCodes.TurnUriInvalid);
            return;
        }
        if (endpoint.Transport != TurnTransportKind.Udp)
        {
            run.Fail($"this client runs TURN over UDP only, not {TurnEndpoint.TransportName(endpoint.Transport)}",
                NetworkEventCodes.TurnTransportUnsupported);
            return;
        }
        run.Pass(endpoint.CanonicalUri);

        var watch = Stopwatch.StartNew();
        IPAddress? address;
        try
        {
            address = (await Dns.GetHostAddressesAsync(endpoint.Host, ct))
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
        catch (SocketException ex)
        {
            run.Fail($"{endpoint.Host}: {ex.Message}", NetworkEventCodes.TurnDnsFailed);
            return;
        }
        if (address is null)
        {
            run.Fail($"{endpoint.Host} has no IPv4 address", NetworkEventCodes.TurnDnsFailed);
            return;
        }
        run.Pass($"{endpoint.Host} → {address}", watch.ElapsedMilliseconds);

        var step = TimeSpan.FromMilliseconds(Math.Max(1000, server.AllocationTimeoutMs));
        await Task.WhenAll(
            caller.InitializeAsync(endpoint.CanonicalUri, server.Username, password, step, ct),
            echo.InitializeAsync(endpoint.CanonicalUri, server.Username, password, step, ct));
        if (caller.LocalEndPoint is not { } local)
        {
            run.Fail("no UDP socket could be bound", NetworkEventCodes.UdpSocketError);
            return;
        }
        run.Pass($"UDP socket bound on {local}", caller.TurnSocketBindElapsedMs);

        if ((caller.ReflexiveEndPoint ?? caller.UnverifiedReflexiveEndPoint) is not { } reflexive)
        {
            run.Fail("the server did not answer a STUN Binding", NetworkEventCodes.StunBindingFailed);
            return;
        }
        run.Pass($"the server sees this client as {reflexive}", caller.TurnStunBindingElapsedMs);

        if (string.IsNullOrEmpty(server.Username))
        {
            run.Fail("the server needs a username and password to allocate", NetworkEventCodes.TurnCredentialMissing);
            return;
        }
        foreach (var side in new[] { caller, echo })
        {
            if (!side.TurnIsAllocated)
            {
                run.Fail(side, "no relay was allocated", NetworkEventCodes.TurnAllocationFailed);
                return;
            }
        }
        run.Pass($"lifetime {caller.TurnLifetimeSeconds}s", caller.TurnAllocateElapsedMs);

        if (caller.TurnRelayEndPoint is not { } callerRelay || echo.TurnRelayEndPoint is not { } echoRelay)
        {
            run.Fail("the allocation named no relayed address", NetworkEventCodes.TurnAllocationFailed);
            return;
        }
        run.Pass(callerRelay.ToString());

        // Each relay must let the other's traffic in before anything can cross.
        var timeout = TimeSpan.FromMilliseconds(Math.Max(1000, server.ConnectionTimeoutMs));
        foreach (var (side, peer) in new[] { (caller, echoRelay), (echo, callerRelay) })
        {
            if (!await side.PrepareTurnPeerAsync(peer, timeout))
            {
                run.Fail(side, $"no permission for {peer}", NetworkEventCodes.TurnPermissionFailed);
                return;
            }
        }
        run.Pass($"{callerRelay} and {echoRelay} may reach each other");

        if (caller.TurnFraming is not { } framing || !framing.StartsWith("ChannelData", StringComparison.Ordinal))
        {
            run.Fail("the relay bound no channel; data would travel as Send indications",
                NetworkEventCodes.TurnChannelBindFailed);
            return;
        }
        run.Pass(framing);

        // The echoing side answers probes through its own relay, as a session's peer would.
        echo.ConnectToPeer(callerRelay, useTurnRelay: true);
        if (!await caller.ProbeViaTurnRelayAsync(echoRelay, timeout, ct))
        {
            run.Fail(caller, "nothing came back through the relay", NetworkEventCodes.TurnDataFailed);
            return;
        }
        run.Pass("a media-sized burst went out and came back through the relay");

        var rtt = (long)(caller.RelayProbeRtt?.TotalMilliseconds ?? 0);
        run.Pass($"{rtt} ms through both relays", rtt);
    }

    /// <summary>The steps so far; each Pass or Fail records the current stage and moves to the next.</summary>
    sealed class Run
    {
        readonly List<TurnTestStep> _steps = new();
        readonly Stopwatch _clock = Stopwatch.StartNew();

        public TurnTestStage Stage { get; private set; }

        public void Pass(string detail, long? valueMs = null) => Add(TurnTestOutcome.Success, detail, null, valueMs);

        public void Fail(string detail, string? code) => Add(TurnTestOutcome.Failed, detail, code, null);

        /// <summary>The backend keeps its last TURN failure as "CODE: detail"; without one the stage's own words stand.</summary>
        public void Fail(UdpTransportBackend side, string detail, string code)
        {
            var last = side.TurnLastError;
            var split = last?.IndexOf(": ") ?? -1;
            if (split > 0)
                Fail(last![(split + 2)..], last[..split]);
            else
                Fail(detail, code);
        }

        public IReadOnlyList<TurnTestStep> Finish()
        {
            while (Stage <= TurnTestStage.Latency)
                _steps.Add(TurnTestStep.NotExecuted(Stage++));
            return _steps;
        }

        void Add(TurnTestOutcome outcome, string detail, string? code, long? valueMs)
        {
            _steps.Add(new TurnTestStep(Stage++, outcome, detail, code, _clock.ElapsedMilliseconds, valueMs));
        }
    }
}
