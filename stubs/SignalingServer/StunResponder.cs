// Stand-in for the signalling server's UDP STUN listener: binding requests answered through
// Common's StunBindingResponder on 127.0.0.1, port from the setting StunPort (0 picks a free one).
using System.Net;
using System.Net.Sockets;
using Priretec.RD.Common.Net;

namespace Priretec.RD.Stubs.SignalingServer;

public sealed class StunResponder(IConfiguration configuration, ILogger<StunResponder> log) : BackgroundService
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, configuration.GetValue("StunPort", 0)));

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        log.LogInformation("STUN responder on udp 127.0.0.1:{Port}", Port);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var datagram = await _udp.ReceiveAsync(stoppingToken);
                if (StunBindingResponder.TryRespond(datagram.Buffer, datagram.RemoteEndPoint) is { } response)
                    await _udp.SendAsync(response, datagram.RemoteEndPoint, stoppingToken);
            }
            catch (SocketException ex)
            {
                log.LogDebug("STUN receive failed: {Reason}", ex.Message);
            }
        }
    }

    public override void Dispose()
    {
        _udp.Dispose();
        base.Dispose();
    }
}
