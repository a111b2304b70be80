/*
 * Builds a plain-text, one-fact-per-line diagnostics report for a session and can save it to disk.
 * Compose writes a fixed sequence of key=value lines, starting with the format tag, and Write
 * stores that text under a file name built from SafeName and the report time. Sections with no
 * data still emit a marker line, such as not-run, none or x, so every report keeps the same shape.
 */
using System.Linq;

namespace Priretec.RD.Client.Core.Network
{
    public static class SessionDiagnosticsReport
    {
        public const string FormatVersion = "priretec-rd-diagnostics/1";

        public static string Compose(SessionDiagnosticsInput input)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(FormatVersion);
            // The O format is the round-trip ISO 8601 form, so the time parses back exactly.
            sb.AppendLine($"utc={input.Utc:O}");
            sb.AppendLine($"session={input.SessionId}");
            sb.AppendLine($"peer={input.PeerId ?? "unknown"}");
            // Puts the profile's description and its guidance text on one line, with the guidance
            // in parentheses.
            sb.AppendLine($"profile={NetworkProfilePolicy.Describe(input.Profile)} ({NetworkProfilePolicy.Guidance(input.Profile)})");
            sb.AppendLine($"layer={input.Layer ?? "unknown"}");
            var start = input.StartPhases;
            // Missing or empty start phases are written as start=x, matching the x used for an
            // unreached phase.
            if (start != null && start.Length > 0) sb.AppendLine($"start={start}"); else sb.AppendLine("start=x");

            var health = input.Health;
            if (health != null)
            {
                sb.AppendLine($"health={health.State} path={health.Path} verdict={health.Verdict} " +
                              $"reason={health.VerdictReason}");
                sb.AppendLine($"silence=in:{health.InboundSilenceMs}ms media:{health.MediaSilenceMs}ms " +
                              $"control:{health.ControlSilenceMs}ms " +
                              $"frames={health.MediaFramesReceived} sent={health.VideoFramesSent} " +
                              $"dropped={health.VideoSendDropped}");
                sb.AppendLine($"delivery={Format(health.PeerDeliveryRatio)} " +
                              $"peerReconstructed={health.PeerReconstructedFrames} " +
                              $"peerDecoded={health.PeerDecodedFrames} peerRendered={health.PeerRenderedFrames}");
            }
            else
            {
                // A marker line keeps the section present when no health check produced data.
                sb.AppendLine("health=not-run");
            }

            var reassembly = input.Reassembly;
            if (reassembly != null)
            {
                sb.AppendLine($"reassembly=completed:{reassembly.MessagesCompleted} " +
                              $"expired:{reassembly.MessagesExpired} " +
                              $"lateParity:{reassembly.LateParityDropped} " +
                              $"malformedFec:{reassembly.MalformedFecDropped} " +
                              $"rejected:{reassembly.FragmentsRejected} duplicate:{reassembly.DuplicateFragments} " +
                              $"lateFragments:{reassembly.LateFragmentsForExpired} " +
                              $"duplicatesOfDelivered:{reassembly.LateFragmentsForDelivered} " +
                              $"evicted:{reassembly.BuffersEvicted} held:{reassembly.ActiveBuffers}buf/{reassembly.BufferedBytes / 1024}KB");
                sb.AppendLine($"reassemblyLast=msg:{reassembly.LastExpiredMessageId} missing:{reassembly.LastExpiredMissing}");
            }
            else
            {
                sb.AppendLine("reassembly=not-run");
            }

            var timeline = input.TransferTimeline;
            if (timeline != null && timeline.Count > 0)
            {
                sb.AppendLine($"transfers={timeline.Count}");
                // Each transfer entry goes on its own line with a "t " prefix, so the entries can
                // be filtered by prefix.
                foreach (var t in timeline) sb.AppendLine($"t {t}");
            }
            else
            {
                sb.AppendLine("transfers=none");
            }

            var adjustments = input.Adjustments;
            // The count line is always written and shows 0 when the list is null.
            sb.AppendLine($"adjustments={adjustments?.Count ?? 0}");
            if (adjustments != null && adjustments.Count > 0)
            {
                // Walks the list from the end, so the last adjustment in the list is printed
                // first.
                for (var i = adjustments.Count - 1; i >= 0; i--)
                {
                    var a = adjustments[i];
                    sb.AppendLine($"adjust {a.Utc:O} {a.Parameter}={a.From}->{a.To} " +
                                  $"({a.Reason})");
                }
            }

            return sb.ToString();
        }

        public static string Write(string directory, SessionDiagnosticsInput input)
        {
            try
            {
                // Creates the folder if it is missing. Doing so when it already exists is
                // harmless.
                System.IO.Directory.CreateDirectory(directory);
                // Two reports for the same session within the same second get the same name, and
                // WriteAllText overwrites the earlier file.
                var name = $"session-{SafeName(input.SessionId)}-{input.Utc:yyyyMMdd-HHmmss}.txt";
                var path = System.IO.Path.Combine(directory, name);
                // Uses UTF-8 without a byte order mark.
                System.IO.File.WriteAllText(path, Compose(input), new System.Text.UTF8Encoding(false));
                return path;
            }
            catch
            {
                // Any failure, including a bad directory or no permission, gives null instead of
                // throwing, so callers must check the result.
                return null;
            }
        }

        // Keep the file name a single path component whatever the session id holds.
        public static string SafeName(string id)
        {
            // Null, empty and whitespace-only ids all become "unknown".
            if (string.IsNullOrWhiteSpace(id)) return "unknown";
            // Keeps letters, digits, '-' and '_', and turns everything else into '-'; for example
            // " ab/c d " becomes "ab-c-d".
            var cleaned = new string(id.Trim().Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-').ToArray());
            // The name is cut to at most 64 characters.
            return cleaned.Length == 0 ? "unknown" : cleaned.Substring(0, System.Math.Min(64, cleaned.Length));
        }

        /// <summary>
        /// Only finite ratios from 0 to 1 are printed, as a whole percent in the current culture's
        /// format; null, NaN, infinities and out-of-range values give n/a.
        /// </summary>
        private static string Format(double? ratio)
            => ratio is { } r && double.IsFinite(r) && r >= 0 && r <= 1 ? r.ToString("P0") : "n/a";
    }
}
