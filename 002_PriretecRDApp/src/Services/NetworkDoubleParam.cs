/*
 * Describes one bounded floating-point network setting: its key, section, UI text, allowed range
 * and default, plus delegates that read and write it on a NetworkConfiguration.
 */
using Priretec.RD.Client.Core.Network;

namespace Priretec.RD.App.Services;

public sealed record NetworkDoubleParam(
        string Key,
        string Section,
        string Label,
        string Tooltip,
        double Min,
        double Max,
        double Default,
        Func<NetworkConfiguration, double> Get,
        Action<NetworkConfiguration, double> Set);
