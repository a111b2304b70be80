/*
 * Each record ties a setting's display text to a getter and setter delegate, which read and write
 * one string on a NetworkConfiguration.
 */
using Priretec.RD.Client.Core.Network;
using System;
using System.Collections.Concurrent;

namespace Priretec.RD.App.Services;

/// <summary>
/// This record has the same fields as NetworkTextParam, so only the record type tells URL settings
/// apart from text settings.
/// </summary>
public sealed record NetworkUrlParam(
    string Key,
    string Section,
    string Label,
    string Tooltip,
    Func<NetworkConfiguration, string> Get,
    Action<NetworkConfiguration, string> Set);

public sealed record NetworkTextParam(
    string Key,
    string Section,
    string Label,
    string Tooltip,
    Func<NetworkConfiguration, string> Get,
    Action<NetworkConfiguration, string> Set);
