using System;
using System.Buffers;
using System.Buffers.Binary;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// A reliable control frame's envelope, written in front of the body.
///
/// <para>The fields form a <i>prefix</i>, not a wrapper: <c>{"cseq":N[,"cid":M] , ...body}</c>.
/// That one constraint is what lets this coexist with old wire data. A frame without a
/// <c>cseq</c> is treated by <see cref="TryRead(string, out long, out long, out long)"/> as a
/// legacy reliable frame rather than a malformed one.</para>
///
/// <para><b>Why the JSON is scanned and not parsed.</b> The grammar is fixed, so extraction is a
/// digit scan. An unrecognised field ends the scan and the rest of the body goes through as
/// payload, exactly as if it had never been recognised.</para>
/// </summary>
public static class ControlEnvelope {
    /// <summary>What a stamped frame's body starts with.</summary>
    private const string SeqPrefix = "{\"cseq\":";

    /// <summary>Field tails. On the wire they follow <c>{"cseq":N,</c>.</summary>
    private const string IdField = "\"cid\":";
    private const string AckField = "\"ack\":";

    /// <summary>Marker for an absent identifier.</summary>
    public const long NoId = -1;

    /// <summary>
    /// Puts the envelope on the front of a body. A body that already carries a <c>cseq</c> is
    /// returned untouched. Bodies shorter than two characters, non-object bodies and objects
    /// whose first member does not start with a quote pass through unchanged. An empty JSON
    /// object becomes an envelope carrying only the sequence.
    /// Everything else is stamped.
    /// </summary>
    public static string Stamp(string json, long seq, long id)
    {
        // 2 is the shortest object.
        if (json.Length < 2 || json[0] != '{') return json;

        // A stamped body is returned as is, so stamping a frame a second time keeps its first
        // sequence and id.
        if (json.StartsWith(SeqPrefix, StringComparison.Ordinal)) return json;

        var rest = json[1..];
        // Only a first member opening with a quote is stamped, so leading whitespace passes
        // through unchanged. "{}" with seq 7 becomes {"cseq":7}, which drops any id.
        if (rest.Length == 0 || rest[0] != '"') return rest == "}" ? $"{{\"cseq\":{seq}}}" : json;

        var head = id == NoId ? $"{{\"cseq\":{seq}" : $"{{\"cseq\":{seq},\"cid\":{id}";
        // The body keeps its own closing brace after the comma: {"type":"x"} with seq 5 and id 9
        // gives {"cseq":5,"cid":9,"type":"x"}.
        return head + "," + rest;
    }

    /// <summary>
    /// A standalone confirmation of <paramref name="id"/>, sent under sequence <paramref name="seq"/>
    /// and typed <c>"ack"</c>.
    /// </summary>
    public static string Ack(long seq, long id) => $"{{\"cseq\":{seq},\"ack\":{id},\"type\":\"ack\"}}";

    /// <summary>
    /// Reads the envelope off a frame's text. A body without <c>cseq</c> is not malformed, it is a
    /// legacy reliable frame, and the answer is <c>false</c> with nothing else read. Malformed
    /// input likewise comes back false rather than throwing, because this runs on the ingest path.
    /// </summary>
    public static bool TryRead(string json, out long seq, out long id, out long ackFor)
    {
        // Outs are set before any return, so a legacy frame reads as seq 0 with both identifiers
        // NoId.
        seq = 0; id = NoId; ackFor = NoId;

        if (!json.StartsWith(SeqPrefix, StringComparison.Ordinal)) return false;
        var i = SeqPrefix.Length;

        // No sign is accepted, so a negative cseq makes the frame malformed.
        if (!TryDigits(json, ref i, out seq)) return false;
        if (i >= json.Length) return false;

        if (json[i] == '}') return true;
        if (json[i] != ',') return false;
        i++;

        // At most two fields, in either order.
        for (var field = 0; field < 2; field++)
        {
            // Fields may come in either order, and a repeated field overwrites the earlier value.
            if (json.AsSpan(i).StartsWith(IdField, StringComparison.Ordinal))
            {
                i += IdField.Length;
                if (!TryDigits(json, ref i, out id)) return false;
            }
            else if (json.AsSpan(i).StartsWith(AckField, StringComparison.Ordinal))
            {
                i += AckField.Length;
                if (!TryDigits(json, ref i, out ackFor)) return false;
            }
            else break;

            if (i >= json.Length) return true;
            if (json[i] == '}') return true;
            if (json[i] != ',') return false;
            i++;
        }

        // An unrecognised field, such as the "type" written by Ack, ends the scan, and the rest is
        // body.
        return true;
    }

    private static bool TryDigits(string json, ref int i, out long value)
    {
        value = 0;
        var any = false;
        while (i < json.Length && json[i] is >= '0' and <= '9')
        {
            // Leading zeros are accepted: "007" reads as 7.
            value = value * 10 + (json[i] - '0');
            any = true;
            i++;
        }
        return any;
    }

    /// <summary>
    /// Convenience overload that discards the <c>ack</c> field.
    /// </summary>
    public static bool TryRead(string json, out long seq, out long id)
        => TryRead(json, out seq, out id, out _);
}
