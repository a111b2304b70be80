/*
 * Converts between the InputEvent wire union and a flat, versioned record tagged with event id,
 * sequence, session and timestamp. FromWire fills shared metadata once and then copies the fields
 * of each subtype with a `with` expression. ToWire rebuilds the union from Type and the flat
 * fields. Modifiers are stored as a bitmask through PackModifiers/UnpackModifiers. WireType and
 * ParseType map Type to snake_case strings and back. Any field a given Type does not use is left
 * at its default.
 */
namespace Priretec.RD.Common.Protocol;

/// <summary>
/// Non-lossy remote-input transport record for the reliable DataChannel.
/// </summary>
public sealed record RemoteInputEvent
{
    public const int CurrentVersion = 1;
    public const int MaxWireCharacters = 4096;
    public const int MaxSessionIdCharacters = 128;

    /// <summary>
    /// FromWire creates a new Guid unless the caller supplies one, so passing the same id
    /// reproduces an event's identity.
    /// </summary>
    public Guid EventId { get; init; }

    /// <summary>Monotonic per-session integer assigned by the producer.</summary>
    public long Sequence { get; init; }

    /// <summary>Owning connection / relay session.</summary>
    public string SessionId { get; init; } = "";

    /// <summary>
    /// FromWire always writes CurrentVersion; other producers may set a different value.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;
    public RemoteInputEventType Type { get; init; } = RemoteInputEventType.Unknown;
    /// <summary>
    /// Filled from DateTime.UtcNow.Ticks when FromWire gets no timestamp.
    /// </summary>
    public long TimestampUtcTicks { get; init; }

    /// <summary>
    /// Position and capture size are copied only for mouse move, down and up; wheel and key events
    /// leave them at 0.
    /// </summary>
    public double X { get; init; }
    public double Y { get; init; }
    public int CaptureWidth { get; init; }
    public int CaptureHeight { get; init; }

    /// <summary>MouseButton as (int) cast.</summary>
    public int Button { get; init; }

    public double WheelDeltaX { get; init; }
    public double WheelDeltaY { get; init; }

    /// <summary>
    /// Filled only by the scan-code key variants; ToWire narrows them back to ushort.
    /// </summary>
    public int VirtualKey { get; init; }
    public int ScanCode { get; init; }
    public bool IsExtendedKey { get; init; }

    /// <summary>Packed modifier bits: Ctrl=1, Shift=2, Alt=4, Meta=8.</summary>
    public int Modifiers { get; init; }

    /// <summary>
    /// AltGr is used only by KeyDown/KeyUp, and UnicodeChar only by the scan variants.
    /// </summary>
    public bool AltGr { get; init; }
    public uint UnicodeChar { get; init; }

    /// <summary>Browser KeyboardEvent.code (physical key).</summary>
    public string KeyCode { get; init; } = "";

    /// <summary>Browser KeyboardEvent.key (semantic key).</summary>
    public string KeyName { get; init; } = "";

    /// <summary>
    /// Press/release events and ReleaseAll count as reliable. MouseMove, MouseWheel and Unknown do
    /// not.
    /// </summary>
    public bool IsReliable => Type is
        RemoteInputEventType.MouseDown or RemoteInputEventType.MouseUp or
        RemoteInputEventType.KeyDown or RemoteInputEventType.KeyUp or
        RemoteInputEventType.KeyDownScan or RemoteInputEventType.KeyUpScan or
        RemoteInputEventType.ReleaseAll;

    public bool IsPointerPosition => Type == RemoteInputEventType.MouseMove;

    /// <summary>
    /// Any InputEvent subtype not matched below is stored with Type Unknown, and ToWire later turns
    /// that into null.
    /// </summary>
    public static RemoteInputEvent FromWire(
        InputEvent ev,
        string sessionId,
        long sequence,
        Guid? eventId = null,
        long? timestampUtcTicks = null)
    {
        // Built first so every branch shares identical metadata, and each arm only adds its
        // type-specific fields.
        var baseEv = new RemoteInputEvent
        {
            EventId = eventId ?? Guid.NewGuid(),
            Sequence = sequence,
            SessionId = sessionId,
            TimestampUtcTicks = timestampUtcTicks ?? DateTime.UtcNow.Ticks,
            Version = CurrentVersion,
        };

        // Null Key or Code becomes "". ToWire restores null only for Code, so a null Key comes
        // back as an empty string.
        return ev switch
        {
            InputEvent.MouseMove mm => baseEv with
            {
                Type = RemoteInputEventType.MouseMove,
                X = mm.X,
                Y = mm.Y,
                CaptureWidth = mm.CaptureWidth,
                CaptureHeight = mm.CaptureHeight,
            },
            InputEvent.MouseDown md => baseEv with
            {
                Type = RemoteInputEventType.MouseDown,
                X = md.X,
                Y = md.Y,
                CaptureWidth = md.CaptureWidth,
                CaptureHeight = md.CaptureHeight,
                Button = (int)md.Button,
            },
            InputEvent.MouseUp mu => baseEv with
            {
                Type = RemoteInputEventType.MouseUp,
                X = mu.X,
                Y = mu.Y,
                CaptureWidth = mu.CaptureWidth,
                CaptureHeight = mu.CaptureHeight,
                Button = (int)mu.Button,
            },
            InputEvent.MouseWheel mw => baseEv with
            {
                Type = RemoteInputEventType.MouseWheel,
                WheelDeltaX = mw.DeltaX,
                WheelDeltaY = mw.DeltaY,
            },
            InputEvent.KeyDown kd => baseEv with
            {
                Type = RemoteInputEventType.KeyDown,
                KeyName = kd.Key ?? "",
                KeyCode = kd.Code ?? "",
                Modifiers = PackModifiers(kd.Modifiers),
                AltGr = kd.AltGr,
            },
            InputEvent.KeyUp ku => baseEv with
            {
                Type = RemoteInputEventType.KeyUp,
                KeyName = ku.Key ?? "",
                KeyCode = ku.Code ?? "",
                Modifiers = PackModifiers(ku.Modifiers),
                AltGr = ku.AltGr,
            },
            InputEvent.KeyDownScan kds => baseEv with
            {
                Type = RemoteInputEventType.KeyDownScan,
                ScanCode = kds.ScanCode,
                VirtualKey = kds.VkCode,
                IsExtendedKey = kds.IsExtended,
                UnicodeChar = kds.UnicodeChar,
                Modifiers = PackModifiers(kds.Modifiers),
            },
            InputEvent.KeyUpScan kus => baseEv with
            {
                Type = RemoteInputEventType.KeyUpScan,
                ScanCode = kus.ScanCode,
                VirtualKey = kus.VkCode,
                IsExtendedKey = kus.IsExtended,
                UnicodeChar = kus.UnicodeChar,
                Modifiers = PackModifiers(kus.Modifiers),
            },
            _ => baseEv with { Type = RemoteInputEventType.Unknown },
        };
    }

    /// <summary>
    /// Returns null for ReleaseAll and Unknown, because the switch has no union case for either.
    /// </summary>
    public InputEvent? ToWire() => Type switch
    {
        RemoteInputEventType.MouseMove =>
            new InputEvent.MouseMove(X, Y, CaptureWidth, CaptureHeight),
        RemoteInputEventType.MouseDown =>
            new InputEvent.MouseDown((MouseButton)Button, X, Y, CaptureWidth, CaptureHeight),
        RemoteInputEventType.MouseUp =>
            new InputEvent.MouseUp((MouseButton)Button, X, Y, CaptureWidth, CaptureHeight),
        RemoteInputEventType.MouseWheel =>
            new InputEvent.MouseWheel(WheelDeltaX, WheelDeltaY),
        RemoteInputEventType.KeyDown =>
            new InputEvent.KeyDown(
                KeyName,
                UnpackModifiers(Modifiers),
                string.IsNullOrEmpty(KeyCode) ? null : KeyCode,
                AltGr),
        RemoteInputEventType.KeyUp =>
            new InputEvent.KeyUp(
                KeyName,
                UnpackModifiers(Modifiers),
                string.IsNullOrEmpty(KeyCode) ? null : KeyCode,
                AltGr),
        RemoteInputEventType.KeyDownScan =>
            new InputEvent.KeyDownScan(
                (ushort)ScanCode,
                (ushort)VirtualKey,
                UnpackModifiers(Modifiers),
                IsExtendedKey,
                UnicodeChar),
        RemoteInputEventType.KeyUpScan =>
            new InputEvent.KeyUpScan(
                (ushort)ScanCode,
                (ushort)VirtualKey,
                UnpackModifiers(Modifiers),
                IsExtendedKey,
                UnicodeChar),
        _ => null,
    };

    /// <summary>
    /// A null argument yields 0. Ctrl+Alt packs as 1|4 = 5.
    /// </summary>
    public static int PackModifiers(KeyModifiers? m)
    {
        var bits = 0;
        if (m?.Ctrl == true) bits |= 1;
        if (m?.Shift == true) bits |= 2;
        if (m?.Alt == true) bits |= 4;
        if (m?.Meta == true) bits |= 8;
        return bits;
    }

    /// <summary>
    /// Tests bits 1, 2, 4 and 8 and passes them positionally, so any higher bits in packed are
    /// ignored. For example, 5 gives true, false, true, false.
    /// </summary>
    public static KeyModifiers UnpackModifiers(int packed) => new(
        (packed & 1) != 0,
        (packed & 2) != 0,
        (packed & 4) != 0,
        (packed & 8) != 0);

    /// <summary>
    /// Covers every enum value ParseType recognises, and anything else becomes "unknown".
    /// </summary>
    public string WireType => Type switch
    {
        RemoteInputEventType.MouseMove => "mouse_move",
        RemoteInputEventType.MouseDown => "mouse_down",
        RemoteInputEventType.MouseUp => "mouse_up",
        RemoteInputEventType.MouseWheel => "mouse_wheel",
        RemoteInputEventType.KeyDown => "key_down",
        RemoteInputEventType.KeyUp => "key_up",
        RemoteInputEventType.KeyDownScan => "key_down_scan",
        RemoteInputEventType.KeyUpScan => "key_up_scan",
        RemoteInputEventType.ReleaseAll => "release_all",
        _ => "unknown",
    };

    /// <summary>
    /// Exact, case-sensitive match. "unknown" or any unlisted string maps to Unknown, so
    /// ParseType(WireType) round-trips for each listed type.
    /// </summary>
    public static RemoteInputEventType ParseType(string wire) => wire switch
    {
        "mouse_move" => RemoteInputEventType.MouseMove,
        "mouse_down" => RemoteInputEventType.MouseDown,
        "mouse_up" => RemoteInputEventType.MouseUp,
        "mouse_wheel" => RemoteInputEventType.MouseWheel,
        "key_down" => RemoteInputEventType.KeyDown,
        "key_up" => RemoteInputEventType.KeyUp,
        "key_down_scan" => RemoteInputEventType.KeyDownScan,
        "key_up_scan" => RemoteInputEventType.KeyUpScan,
        "release_all" => RemoteInputEventType.ReleaseAll,
        _ => RemoteInputEventType.Unknown,
    };
}
