/*
 * Checks the wire formats in Common.Protocol. An InputEvent serialized with default
 * System.Text.Json options must be readable by InputEventCodec, both as a typed remote event and
 * as a legacy payload. Malformed input must be rejected with a specific reason, and
 * SignalingSerializer must round-trip a message and return null for broken JSON.
 */
using System.Text.Json;
using Priretec.RD.Common.Protocol;
using Xunit;

namespace Priretec.RD.Tests.Common;

public class ProtocolTests
{
    [Fact]
    public void InputEventJsonIsReadBackByTheCodec()
    {
        // Home sends a bare InputEvent with default options; the host reads it through the codec.
        InputEvent sent = new InputEvent.MouseDown(MouseButton.Right, 120.5, 40, 1920, 1080);
        var json = JsonSerializer.Serialize(sent);

        // The codec flattens the record: the button becomes its enum number, and the coordinates
        // and capture size are kept as sent, fractional x included.
        Assert.True(InputEventCodec.TryDeserialize(json, out var e, out var reason, out _));
        Assert.Equal(InputRejectReason.None, reason);
        Assert.Equal(RemoteInputEventType.MouseDown, e!.Type);
        Assert.Equal((int)MouseButton.Right, e.Button);
        Assert.Equal(120.5, e.X);
        Assert.Equal(1920, e.CaptureWidth);
        Assert.IsType<InputEvent.MouseDown>(InputEventCodec.DeserializeLegacyPayload(json));
    }

    [Theory]
    [InlineData("{\"type\":\"mouse_down\",\"x\":1}", InputRejectReason.InvalidCoordinates)]
    [InlineData("{\"type\":\"mouse_down\",\"x\":1,\"y\":2,\"button\":\"Thumb\"}", InputRejectReason.InvalidButton)]
    [InlineData("{\"x\":1,\"y\":2}", InputRejectReason.MissingType)]
    [InlineData("{\"type\":\"teleport\"}", InputRejectReason.UnknownType)]
    [InlineData("{not json", InputRejectReason.MalformedJson)]
    public void MalformedInputIsRejectedWithItsReason(string json, InputRejectReason expected)
    {
        Assert.False(InputEventCodec.TryDeserialize(json, out var e, out var reason, out _));
        Assert.Null(e);
        Assert.Equal(expected, reason);
    }

    [Fact]
    public void SignalingMessageRoundTripsAndMalformedJsonIsNull()
    {
        var sent = new SignalingMessage.TcpFileEndpoint("1234567890", Guid.NewGuid().ToString(),
            [new TransportCandidate("127.0.0.1", 5000, "host")], "abcd");

        var back = SignalingSerializer.Deserialize(SignalingSerializer.Serialize(sent));

        var endpoint = Assert.IsType<SignalingMessage.TcpFileEndpoint>(back);
        Assert.Equal(sent.SessionId, endpoint.SessionId);
        Assert.Equal(5000, endpoint.Candidates.Single().Port);
        // Truncated JSON gives null here rather than an exception.
        Assert.Null(SignalingSerializer.Deserialize("{\"type\":"));
    }
}
