/*
 * Declares three record shapes for tunable network settings: integer, boolean and string-choice.
 * Each pairs display metadata with getter and setter delegates that read and write a
 * NetworkConfiguration.
 */
using System;
using System.Collections.Generic;
using Priretec.RD.Client.Core.Network;

namespace Priretec.RD.App.Services;

/// <summary>A typed network-tuning integer.</summary>
public sealed record NetworkParam(
    string Key,
    string Section,
    string Label,
    string Tooltip,
    long Min,
    long Max,
    long Default,
    string Unit,
    Func<NetworkConfiguration, long> Get,
    Action<NetworkConfiguration, long> Set);

/// <summary>
/// The boolean counterpart to NetworkParam. It has no range or unit, only a default value.
/// </summary>
public sealed record NetworkBoolParam(
    string Key,
    string Section,
    string Label,
    string Tooltip,
    bool Default,
    Func<NetworkConfiguration, bool> Get,
    Action<NetworkConfiguration, bool> Set);

/// <summary>
/// A choice among the strings in Options. Unlike the other two records, it carries no Default
/// field.
/// </summary>
public sealed record NetworkEnumParam(
    string Key,
    string Section,
    string Label,
    string Tooltip,
    IReadOnlyList<string> Options,
    Func<NetworkConfiguration, string> Get,
    Action<NetworkConfiguration, string> Set);
