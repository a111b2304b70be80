namespace Priretec.RD.Client.Core.Network;

/// <summary>Source of the effective network configuration and its changes.</summary>
public interface INetworkConfigSource
{
    EffectiveNetworkConfig Effective { get; }
    event Action<EffectiveNetworkConfig>? EffectiveChanged;
}
