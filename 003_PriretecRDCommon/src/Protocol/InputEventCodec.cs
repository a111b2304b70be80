/*
 * Converts remote input events to and from a JSON wire format and, separately, parses legacy
 * payloads through System.Text.Json's polymorphic deserializer. Serialize merges the event's wire
 * record with envelope fields (v, eid, seq, sid, ts), and TryDeserialize reads those same names
 * back. TryDeserialize rejects in a fixed order: empty, oversized, unparsable, non-object, missing
 * or unknown type, too-new version, long session id, then per-type field checks. The private
 * readers return a fallback instead of throwing when a property is absent, has the wrong JSON kind
 * or does not fit the target type.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Priretec.RD.Common.Protocol;

/// <summary>Codec for the structured input-event wire format.</summary>
public static class InputEventCodec
{
    public static string Serialize(RemoteInputEvent e)
    {
        var wire = e.ToWire();
        // With no wire record only the type is written, so on reading back v becomes 0, eid a
        // fresh Guid, seq 0, sid empty and ts the current UTC ticks.
        if (wire is null) return $"{{\"type\":\"{e.WireType}\"}}";

        // Serialize the concrete wire record, then merge in the envelope
        // members, keeping the single `type` discriminator.
        string body = JsonSerializer.Serialize(wire);
        // A wire value whose JSON is not an object, such as an array, is returned as is, without
        // envelope fields.
        if (!body.EndsWith("}", StringComparison.Ordinal)) return body;

        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            using (var src = JsonDocument.Parse(body))
            {
                foreach (var prop in src.RootElement.EnumerateObject())
                {
                    writer.WritePropertyName(prop.Name);
                    prop.Value.WriteTo(writer);
                }
            }
            // Envelope fields are appended after the wire properties under the names
            // TryDeserialize reads.
            writer.WriteNumber("v", e.Version);
            // Format "N" gives 32 hex digits without hyphens, the only form TryGuid accepts back.
            writer.WriteString("eid", e.EventId.ToString("N"));
            writer.WriteNumber("seq", e.Sequence);
            writer.WriteString("sid", e.SessionId ?? "");
            writer.WriteNumber("ts", e.TimestampUtcTicks);
            writer.WriteEndObject();
        }
        // The writer is disposed, and so flushed, before the buffer is read.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Parses a wire event. On any flaw returns false and sets the reject
    /// reason and detail; never a silent default.
    /// </summary>
    public static bool TryDeserialize(string json, out RemoteInputEvent? result,
        out InputRejectReason reason, out string detail)
    {
        result = null;
        reason = InputRejectReason.None;
        detail = "";

        if (string.IsNullOrEmpty(json))
        {
            reason = InputRejectReason.MalformedJson;
            detail = "empty";
            return false;
        }
        // Length is checked before parsing, so an oversized payload is never parsed.
        if (json.Length > RemoteInputEvent.MaxWireCharacters)
        {
            reason = InputRejectReason.Oversized;
            detail = $"length={json.Length} limit={RemoteInputEvent.MaxWireCharacters}";
            return false;
        }

        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException ex)
        {
            reason = InputRejectReason.MalformedJson;
            detail = "json parse: " + ex.GetType().Name;
            return false;
        }

        // Every read happens inside this block because JsonElement values are unusable once the
        // document is disposed.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                reason = InputRejectReason.MalformedJson;
                detail = "root is not an object";
                return false;
            }

            // --- type discriminator: MUST be present. Never default.
            if (!root.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String)
            {
                reason = InputRejectReason.MissingType;
                detail = "no type discriminator";
                return false;
            }
            var type = RemoteInputEvent.ParseType(typeEl.GetString());
            if (type == RemoteInputEventType.Unknown)
            {
                reason = InputRejectReason.UnknownType;
                detail = "unhandled type";
                return false;
            }

            // --- version: optional; newer than supported is rejected.
            int v = GetInt(root, "v", 0);
            // A missing v reads as 0; older versions pass and only a number above CurrentVersion
            // is rejected.
            if (v > RemoteInputEvent.CurrentVersion)
            {
                reason = InputRejectReason.UnsupportedVersion;
                detail = $"v={v} supported={RemoteInputEvent.CurrentVersion}";
                return false;
            }

            // A missing or non-"N" eid gets a fresh Guid, and a missing ts gets the current UTC
            // ticks, so those fields never fail the parse.
            var e = new RemoteInputEvent
            {
                Type = type,
                Version = v,
                EventId = TryGuid(root, "eid", out var g) ? g : Guid.NewGuid(),
                Sequence = GetLong(root, "seq", 0),
                SessionId = GetString(root, "sid", "") ?? "",
                TimestampUtcTicks = GetLong(root, "ts", DateTime.UtcNow.Ticks),
            };
            // Checked after construction; an absent or non-string sid becomes empty and passes.
            if (e.SessionId.Length > RemoteInputEvent.MaxSessionIdCharacters)
            {
                reason = InputRejectReason.InvalidSession;
                detail = "session id too long";
                return false;
            }

            // A recognised type with no case here keeps only the envelope fields.
            switch (type)
            {
                case RemoteInputEventType.MouseMove:
                case RemoteInputEventType.MouseDown:
                case RemoteInputEventType.MouseUp:
                {
                    // The NaN fallback makes a missing or non-numeric coordinate fail the finite
                    // check, e.g. {"type":…,"x":10} is rejected as InvalidCoordinates.
                    double x = GetDouble(root, "x", double.NaN);
                    double y = GetDouble(root, "y", double.NaN);
                    if (!double.IsFinite(x) || !double.IsFinite(y))
                    {
                        reason = InputRejectReason.InvalidCoordinates;
                        detail = "non-finite x/y";
                        return false;
                    }
                    // Moves always carry button 0 and ignore any button property.
                    int button = 0;
                    if (type != RemoteInputEventType.MouseMove)
                    {
                        // A missing or non-string button falls back to "Left" (0); names match
                        // case-insensitively, e.g. "Right" or "1" gives 1, anything else -1.
                        button = ParseButton(GetString(root, "button", "Left"));
                        if (button < 0)
                        {
                            reason = InputRejectReason.InvalidButton;
                            detail = "unknown button";
                            return false;
                        }
                    }
                    // captureWidth and captureHeight default to 0 when absent or not Int32-sized.
                    e = e with
                    {
                        X = x, Y = y, Button = button,
                        CaptureWidth = GetInt(root, "captureWidth", 0),
                        CaptureHeight = GetInt(root, "captureHeight", 0),
                    };
                    break;
                }
                case RemoteInputEventType.MouseWheel:
                {
                    // Unlike pointer coordinates, missing wheel deltas read as 0 rather than being
                    // rejected.
                    double dx = GetDouble(root, "delta_x", 0);
                    double dy = GetDouble(root, "delta_y", 0);
                    if (!double.IsFinite(dx) || !double.IsFinite(dy))
                    {
                        reason = InputRejectReason.InvalidCoordinates;
                        detail = "non-finite wheel delta";
                        return false;
                    }
                    e = e with { WheelDeltaX = dx, WheelDeltaY = dy };
                    break;
                }
                // AltGr is true if either spelling, altGr or alt_gr, holds true.
                case RemoteInputEventType.KeyDown:
                case RemoteInputEventType.KeyUp:
                {
                    // `key`/`code` are optional and read as empty when absent.
                    e = e with
                    {
                        KeyName = GetString(root, "key", "") ?? "",
                        KeyCode = GetString(root, "code", "") ?? "",
                        Modifiers = ReadModifiers(root),
                        AltGr = GetBool(root, "altGr", false) || GetBool(root, "alt_gr", false),
                    };
                    break;
                }
                case RemoteInputEventType.KeyDownScan:
                case RemoteInputEventType.KeyUpScan:
                {
                    // Scan-code events carry scan, vk, ext and uc.
                    e = e with
                    {
                        ScanCode = GetInt(root, "scan", 0),
                        VirtualKey = GetInt(root, "vk", 0),
                        IsExtendedKey = GetBool(root, "ext", false),
                        UnicodeChar = (uint)GetLong(root, "uc", 0),
                        Modifiers = ReadModifiers(root),
                    };
                    break;
                }
            }

            result = e;
            return true;
        }
    }

    // ---------- primitive readers (total: never throw) ----------

    static int ParseButton(string? b) => (b?.ToLowerInvariant()) switch
    {
        "left" or "0" => 0,
        "right" or "1" => 1,
        "middle" or "2" => 2,
        "xbutton1" or "3" => 3,
        "xbutton2" or "4" => 4,
        _ => -1,
    };

    /// <summary>
    /// Returns the packed modifier integer; mods wins over modifiers, a mods value that is not a
    /// whole Int32 falls through to the modifiers object, and with neither the result is 0.
    /// </summary>
    static int ReadModifiers(JsonElement root)
    {
        // Preferred wire form: the flat `mods` integer. Fall back to the
        // legacy `modifiers` object for compatibility.
        if (root.TryGetProperty("mods", out var m) && m.ValueKind == JsonValueKind.Number && m.TryGetInt32(out var mv))
            return mv;
        // Structured presentation: an object of booleans.
        if (root.TryGetProperty("modifiers", out var o) && o.ValueKind == JsonValueKind.Object)
        {
            var mods = new KeyModifiers(
                GetBool(o, "ctrl", false), GetBool(o, "shift", false),
                GetBool(o, "alt", false), GetBool(o, "meta", false));
            return RemoteInputEvent.PackModifiers(mods);
        }
        return 0;
    }

    /// <summary>
    /// Only the 32-digit "N" form parses; a hyphenated Guid string yields false, and value stays
    /// Guid.Empty.
    /// </summary>
    static bool TryGuid(JsonElement r, string name, out Guid value)
    {
        value = Guid.Empty;
        return r.TryGetProperty(name, out var el)
               && el.ValueKind == JsonValueKind.String
               && Guid.TryParseExact(el.GetString(), "N", out value);
    }
    /// <summary>
    /// A JSON null or a non-string value also yields the fallback.
    /// </summary>
    static string? GetString(JsonElement r, string name, string? fallback)
        => r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : fallback;
    /// <summary>
    /// Fractional or out-of-range numbers yield the fallback, e.g. 3.5 or 3000000000.
    /// </summary>
    static int GetInt(JsonElement r, string name, int fallback)
        => r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v) ? v : fallback;
    /// <summary>
    /// Same rule as GetInt but for the Int64 range.
    /// </summary>
    static long GetLong(JsonElement r, string name, long fallback)
        => r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var v) ? v : fallback;
    static double GetDouble(JsonElement r, string name, double fallback)
        => r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var v) ? v : fallback;
    /// <summary>
    /// Only the JSON literals true and false count; the string "true" yields the fallback.
    /// </summary>
    static bool GetBool(JsonElement r, string name, bool fallback)
        => r.TryGetProperty(name, out var el) && el.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? el.GetBoolean() : fallback;

    // ---------- legacy-shape normalization ----------

    static readonly JsonSerializerOptions PayloadOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Rewrites the payload so the `type` discriminator comes first,
    /// followed by all other properties unchanged.
    /// </summary>
    public static string NormalizeForPolymorphicDeserializer(string json)
    {
        // Throws on invalid JSON, and TryGetProperty throws on a non-object root;
        // DeserializeLegacyPayload catches both.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing or non-string type is still written, as an empty string.
        string type = root.TryGetProperty("type", out var tEl) && tEl.ValueKind == JsonValueKind.String
            ? tEl.GetString()! : "";
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            // Type goes first because by default System.Text.Json's polymorphic deserializer reads
            // a discriminator only as the leading property.
            w.WriteString("type", type);
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.NameEquals("type")) continue; // already written canonical
                w.WritePropertyName(prop.Name);
                prop.Value.WriteTo(w);
            }
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Parses a legacy-shape payload through the polymorphic deserializer.
    /// Returns null on any deserialize exception (never throws back).
    /// </summary>
    public static InputEvent? DeserializeLegacyPayload(string json)
    {
        // The catch takes every exception, including those from normalisation, so malformed,
        // non-object or unmatched payloads all return null.
        try
        {
            // PayloadOptions matches property names case-insensitively.
            return JsonSerializer.Deserialize<InputEvent>(
                NormalizeForPolymorphicDeserializer(json), PayloadOptions);
        }
        catch { return null; }
    }
}
