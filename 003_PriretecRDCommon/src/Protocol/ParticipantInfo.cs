using System.Text.Json.Serialization;

namespace Priretec.RD.Common.Protocol;

/// <summary>Lightweight identity for a participant in a viewer session.</summary>
public record ParticipantInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("is_sharing")] bool IsSharing = false,
    [property: JsonPropertyName("joined_at")] DateTimeOffset JoinedAt = default);
