namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Turns measurements into operator-readable explanations and concrete, rework-aware
/// recommendations. It never applies anything: the caller decides, and the UI shows the
/// known rework flags of the affected settings.
/// </summary>
public static class NetworkAdvisor
{
    /// <summary>
    /// A path whose one-way frame delivery is lower than this threshold cannot be trusted.
    /// </summary>
    private const double OneWayDelivery = 0.5;

    /// <summary>
    /// Only flag KeepAlive timeouts that are a small multiple of the measured RTT; beyond
    /// this, jitter bursts on a healthy link would trip the rule.
    /// </summary>
    private const double AggressiveTimeoutFactor = 4.0;

    /// <summary>
    /// A profile change (wifi to mobile, a new address, an ICE restart) invalidates the
    /// media path for a moment and the path probe needs time to re-measure it. Findings
    /// computed inside this window are transient, so the advice must not present them as
    /// if the new network had failed.
    /// </summary>
    private const double NetworkChangeGraceMs = 20_000;

    /// <summary>
    /// How long the media path may stay silent before silence is treated as trouble.
    /// The backend may legitimately pause video when nobody is looking, so a shorter
    /// window would turn a normal idle period into a false alarm.
    /// </summary>
    private const double MediaQuietMs = 4_000;

    public static IReadOnlyList<NetworkRecommendation> Advise(NetworkObservation o)
    {
        var list = new List<NetworkRecommendation>();

        // Without a session nothing else is evaluated, so this stays the only finding, even inside
        // the network-change window.
        if (!o.HasSession)
        {
            list.Add(new NetworkRecommendation(
                RecommendationSeverity.Info, "NO_SESSION",
                "هیچ نشست فعالی برای اندازه‌گیری وجود ندارد.",
                "برای تشخیص، اول یک اتصال را برقرار کنید؛ اعداد بدون ترافیک واقعی معنا ندارند."));
            return list;
        }

        // Fires only on a relayed session whose control channel still works. That combination
        // shows UDP was never confirmed rather than the peer being unreachable.
        if (!o.IsDirectUdp && !o.UdpValidated && o.ControlAlive)
        {
            list.Add(new NetworkRecommendation(
                RecommendationSeverity.Important, "UDP_BLOCKED",
                "ترافیک کنترل از رله می‌گذرد ولی مسیر UDP هرگز تأیید نشد — بسته‌های UDP در مسیر مسدود یا دور ریخته می‌شوند.",
                "روی حالت رله بمانید؛ این پایدارترین گزینه در این شبکه است. در تنظیمات می‌توانید تعداد نمونه‌های موفق پروب را بیشتر کنید تا مسیرهای کندتر هم شانس بررسی پیدا کنند.",
                Parameter: "probe.requiredSuccessSamples", SuggestedValue: "2"));
        }

        // && binds tighter than ||, so either a dead-path report from the peer or a delivery ratio
        // under 0.5 is enough. An unmeasured (null) ratio never triggers this on its own.
        if (o.IsDirectUdp
            && (o.PeerReportsDeadPath || o.FrameDeliveryRatio is double ratio && ratio < OneWayDelivery))
        {
            list.Add(new NetworkRecommendation(
                RecommendationSeverity.Critical, "UDP_ONE_WAY",
                $"مسیر UDP یک‌طرفه است: پینگ‌ها پاسخ می‌گیرند ولی تحویل فریم ویدئو {FormatRatio(o.FrameDeliveryRatio)} است.",
                "این وضعیت معمولاً روی اینترنت همراه/CGNAT رخ می‌دهد و با کم کردن کیفیت درست نمی‌شود. برگشت خودکار به رله تصویر را برمی‌گرداند؛ اگر خاموش است، روشنش کنید.",
                Parameter: "fallback.automaticRelayFallback", SuggestedValue: "true"));
        }

        // An RTT of zero means it was not measured, and at least one miss is required, so a tight
        // timeout that never misses is left alone.
        if (o.RttMs > 0
            && o.ConsecutiveKeepaliveMisses > 0
            && o.KeepaliveTimeoutMs < o.RttMs * AggressiveTimeoutFactor)
        {
            // Takes the larger of the current timeout and six RTTs, rounded to the nearest 100 ms.
            // For example, a timeout of 400 and an RTT of 150 is flagged because 400 < 600, and
            // max(400, 900) gives 900.
            var suggested = (int)Math.Round(Math.Max(o.KeepaliveTimeoutMs, o.RttMs * 6.0) / 100) * 100;
            list.Add(new NetworkRecommendation(
                RecommendationSeverity.Important, "KEEPALIVE_TOO_AGGRESSIVE",
                $"مهلت پاسخ KeepAlive ({o.KeepaliveTimeoutMs}ms) کمتر از {AggressiveTimeoutFactor:F0} برابر " +
                $"RTT اندازه‌گیری‌شده ({o.RttMs:F0}ms) است؛ بعضی پاسخ‌ها دیر می‌رسند و مسیر سالم «مرد» گزارش می‌شود.",
                "مهلت را بلندتر کنید تا یک پاسخ دیررس به افتادن اتصال نینجامد.",
                Parameter: "keepAlive.responseTimeoutMs", SuggestedValue: suggested.ToString()));
        }

        if (o.NatMappingUnstable || o.EndpointChanges > 0)
        {
            // A mapping that moved even briefly normally needs several seconds to reappear,
            // but path validation itself costs a hole-punch window and the probe cadence,
            // so the drift window must comfortably outlast one re-punch on a congested
            // mobile link.
            var suggested = (int)Math.Clamp(
                Math.Round(Math.Max(15_000d, o.RttMs * 10) / 500) * 500, 500, 60_000);
            // Suggests ten RTTs with a floor of 15 s, rounded to 500 ms and capped at 60 s. For
            // example, RTT 80 gives 15,000, RTT 2,000 gives 20,000, and RTT 7,000 gives 70,000,
            // which is capped to 60,000.
            list.Add(new NetworkRecommendation(
                RecommendationSeverity.Important, "NAT_UNSTABLE",
                o.EndpointChanges > 0
                    ? $"نشانی پن‌رو باند حداقل {o.EndpointChanges} بار عوض شده — نگاشت NAT پایدار نیست."
                    : "نگاشت NAT پایدار به نظر نمی‌رسد.",
                "مهلت تحمل جابه‌جایی نشانی را زیاد کنید تا یک تغییر پورت زودگذر مسیر را نشکند؛ " +
                "وگرنه هر جابه‌جایی، اتصال مستقیم را می‌بازد و کار به رله می‌رسد.",
                Parameter: "udp.endpointDriftGraceMs", SuggestedValue: suggested.ToString()));
        }

        // Fragment sizing must allow for the transport the media is about to ride on. A
        // datagram sized for a 1500-byte link is fine until the tunnel beneath it takes
        // extra bytes, after which the application is still doing everything right while
        // the datagram is gone. These findings exist so that failure is stated rather
        // than discovered as a frozen picture.
        var safePayload = UdpWireProtocol.SafeFragmentPayload(o.MtuEstimate, isRelayed: !o.IsDirectUdp);
        // A zero or negative effective payload means none was reported, so the configured maximum
        // stands in for what is on the wire.
        var effectivePayload = o.EffectiveFragmentPayload > 0 ? o.EffectiveFragmentPayload : o.MaxFragmentPayload;

        // Without an MTU estimate this comparison is skipped. The else makes the two MTU_EXCEEDED
        // variants exclusive, so the parameter is suggested at most once.
        if (o.MtuEstimate > 0 && o.MaxFragmentPayload > safePayload)
        {
            // Never suggests below 256 bytes, even when the computed safe payload is smaller.
            var suggested = Math.Max(256, safePayload);
            list.Add(new NetworkRecommendation(
                RecommendationSeverity.Important, "MTU_EXCEEDED",
                $"تنظیم {o.MaxFragmentPayload}B در برابر MTU اندازه‌گیری‌شده ({o.MtuEstimate}B) — سقف این " +
                $"مسیر با حساب سربار خود ترنسپورت {safePayload}B است و اکنون {effectivePayload}B فرستاده می‌شود.",
                "اندازه‌ی بسته را روی همان سقف بگذارید تا تنظیم و سیم یکی باشند؛ کم کردن بیت‌ریت اندازه‌ی هیچ بسته‌ای را کم نمی‌کند.",
                Parameter: "udp.maxFragmentPayload", SuggestedValue: suggested.ToString()));
        }
        else if (o.MtuSendFailures > 0)
        {
            // The socket refused a datagram for its size. Suggest the payload that fits the
            // largest probed rung below the rejected size, when the ladder has one.
            var rejectedPayload = UdpWireProtocol.LargestMediaPacketBytes(effectivePayload);
            var belowRejection = UdpWireProtocol.LargestCapacityRungBelow(rejectedPayload, System.Net.Sockets.AddressFamily.InterNetwork);
            // Direct UDP adds no framing. On a relay, the TURN send-indication framing is counted
            // into the rejected size and into the suggestion.
            var framing = o.IsDirectUdp ? 0 : UdpWireProtocol.TurnSendIndicationFramingBytes(System.Net.Sockets.AddressFamily.InterNetwork);
            // A zero means the ladder has no rung below the rejected size.
            if (belowRejection > 0)
            {
                // The ladder rung is a size on the wire; convert it back into the largest
                // application payload that still fits beneath it.
                var suggested = Math.Max(256, UdpWireProtocol.FragmentPayloadForPath(
                    belowRejection + 28,
                    framing,
                    System.Net.Sockets.AddressFamily.InterNetwork));
                list.Add(new NetworkRecommendation(
                    RecommendationSeverity.Critical, "MTU_EXCEEDED",
                    $"سوکت {o.MtuSendFailures} بسته‌ی {rejectedPayload + framing}B را به دلیل اندازه رد کرد " +
                    "(reason=UDP_MTU_FAILURE) — این سقف مسیر است، نه شلوغی لینک.",
                    "بسته‌ی UDP را کوچک‌تر کنید؛ کم کردن بیت‌ریت تعداد بسته‌ها را زیاد می‌کند ولی اندازه‌ی هر یک را کم نمی‌کند.",
                    Parameter: "udp.maxFragmentPayload", SuggestedValue: suggested.ToString()));
            }
            else
            {
                // This variant names no parameter, so SuggestConfiguration skips it.
                list.Add(new NetworkRecommendation(
                    RecommendationSeverity.Critical, "MTU_EXCEEDED",
                    $"سوکت {o.MtuSendFailures} بسته را به دلیل اندازه رد کرد و آن اندازه از باریک‌ترین " +
                    $"مسیری که این کلاینت اندازه می‌گیرد ({UdpWireProtocol.CapacityProbeMtuLadder[^1]}B) هم کمتر است.",
                    "پروبه‌ی ظرفیت کوچک‌تر از این نمی‌پرسد، پس عددی برای پیشنهاد دادن وجود ندارد: مسیر را تغییر دهید (رله یا شبکه‌ی دیگر) به‌جای کوچک‌تر کردن بی‌نهایت بسته‌ها."));
            }
        }

        // An fps of 0.5 or less counts as no video. Silence must also outlast MediaQuietMs, so an
        // idle pause while control is alive does not trigger this.
        if (o.IsDirectUdp && o.ControlAlive
            && o.MediaSilenceMs > MediaQuietMs
            && o.VideoFps <= 0.5)
        {
            list.Add(new NetworkRecommendation(
                RecommendationSeverity.Critical, "VIDEO_DELIVERY_FAILING",
                "پیام‌های کنترل سالم می‌رسند ولی تصویر نمی‌رسد — کانال ویدئو جدا از کانال کنترل خراب است.",
                "ابتدا مسیر را درست کنید (تغییر به رله)، بعد کیفیت را بررسی کنید. کم کردن بیت‌ریت در این وضعیت هیچ کمکی نمی‌کند."));
        }

        // The pattern "Degraded or Failed" is evaluated first, then the failure count is required
        // as well. This finding is advice only and carries no parameter.
        if (o.IsDirectUdp && o.Health is PathHealth.Degraded or PathHealth.Failed && o.TransportFailures > 0)
        {
            list.Add(new NetworkRecommendation(
                RecommendationSeverity.Suggestion, "RELAY_MORE_STABLE",
                $"اتصال مستقیم {o.TransportFailures} بار لغزش داشته و سلامت مسیر {o.Health} است؛ رله سرور معمولاً کندتر ولی پایدارتر است.",
                "یک اتصال پایدار روی رله بهتر از یک اتصال ناپایدار روی P2P است. می‌توانید همین حالا به رله بروید و پروب خودکار بعدی را به حالت Auto بسپارید."));
        }

        // Only relayed sessions with a measured throughput are checked, and only when the cap
        // exceeds it by more than 20%.
        if (!o.IsDirectUdp && o.RelayThroughputBps > 0 && o.LinkBitrateBps > o.RelayThroughputBps * 1.2)
        {
            list.Add(new NetworkRecommendation(
                RecommendationSeverity.Important, "BITRATE_TOO_HIGH",
                $"سقف بیت‌ریت ویدئو ({o.LinkBitrateBps / 1_000_000.0:F1}Mbps) از بازده اندازه‌گیری‌شده‌ی لینک " +
                $"({o.RelayThroughputBps / 1_000_000.0:F1}Mbps) بیشتر است.",
                "سقف بیت‌ریت را نزدیک بازده واقعی ببرید تا صف پر نشود و تأخیر انباشته نشود.",
                Parameter: "video.maxBitrateBps",
                SuggestedValue: (((long)(o.RelayThroughputBps * 0.8 / 100_000)) * 100_000L).ToString()));
        }

        if (o.MillisecondsSinceNetworkChange < NetworkChangeGraceMs)
        {
            var seconds = o.MillisecondsSinceNetworkChange / 1000.0;
            // This is added last but inserted first, so it leads the list without suppressing the
            // other findings. Its presence also keeps PATH_OK out.
            list.Insert(0, new NetworkRecommendation(
                RecommendationSeverity.Info, "NETWORK_CHANGED",
                $"اتصال شبکه {seconds:F0} ثانیه پیش عوض شد — نشانی و مسیر بسته‌ها تازه است و اعداد این " +
                $"پنجره هنوز از مسیر جدید نمی‌آیند.",
                "چند لحظه صبر کنید تا پروب دوباره مسیر را ببیند؛ در این پنجره هیچ تنظیمی نشانه‌ی خرابی نیست. اگر بعد از پایدار شدن مسیر همچنان تصویر نیامد، آن‌وقت تنظیمات را بررسی کنید."));
        }

        // PATH_OK appears only when no other finding was produced.
        if (list.Count == 0)
        {
            list.Add(new NetworkRecommendation(
                RecommendationSeverity.Info, "PATH_OK",
                o.IsDirectUdp
                    ? $"مسیر مستقیم UDP فعال و پایدار است (RTT {o.RttMs:F0}ms، تحویل {FormatRatio(o.FrameDeliveryRatio)})."
                    : $"مسیر رله کار می‌کند (RTT {o.RttMs:F0}ms، تحویل {FormatRatio(o.FrameDeliveryRatio)}).",
                "تغییری لازم نیست. حالت Auto همان تنظیمات فعلی را ادامه می‌دهد."));
        }

        return list;
    }

    /// <summary>
    /// Produce a new configuration from the findings that name a parameter. The input is
    /// never modified.
    /// </summary>
    public static NetworkConfiguration? SuggestConfiguration(
        NetworkObservation o, NetworkConfiguration current, out IReadOnlyList<string> applied)
    {
        // The out value must be assigned before the early return.
        applied = Array.Empty<string>();
        // Each parameter is named by at most one finding, so no later change overwrites an earlier
        // one.
        var actionable = Advise(o).Where(r => r.Parameter is not null).ToList();
        if (actionable.Count == 0) return null;

        // Works on a clone so the caller's configuration is untouched. Normalizing once after all
        // writes clamps the combined result.
        var next = current.Clone();
        var changes = new List<string>();
        foreach (var r in actionable)
        {
            var change = Apply(next, r.Parameter!, r.SuggestedValue);
            // A null change means the parameter is unknown or its value did not parse. The clone
            // is still returned, so applied can be empty while the result is non-null.
            if (change is not null) changes.Add(change);
        }
        next.Normalize();
        applied = changes;
        return next;
    }

    /// <summary>
    /// Write one suggested value into the configuration it was suggested about. The
    /// reverse of the live-config mapping: a value advised in config terms must be
    /// written in config terms, or applying it has no effect at all.
    /// </summary>
    private static string? Apply(NetworkConfiguration c, string parameter, string rawValue)
    {
        switch (parameter)
        {
            // An unparsable value fails the when guard and falls through to default, which returns
            // null.
            case "keepAlive.responseTimeoutMs" when int.TryParse(rawValue, out var v):
                c.KeepAlive.ResponseTimeoutMs = v;
                return $"keepAlive.responseTimeoutMs = {v}ms";

            case "udp.maxFragmentPayload" when int.TryParse(rawValue, out var v):
                c.Udp.MaxFragmentPayload = v;
                return $"udp.maxFragmentPayload = {v}B";

            case "udp.endpointDriftGraceMs" when int.TryParse(rawValue, out var v):
                c.Udp.EndpointDriftGraceMs = v;
                return $"udp.endpointDriftGraceMs = {v}ms";

            case "probe.requiredSuccessSamples" when int.TryParse(rawValue, out var v):
                c.Probe.RequiredSuccessSamples = v;
                return $"probe.requiredSuccessSamples = {v}";

            case "video.maxBitrateBps" when long.TryParse(rawValue, out var v):
                c.Video.MaxBitrateBps = v;
                // Integer division for display: 2,700,000 bps shows as 2700kbps.
                return $"video.maxBitrateBps = {v / 1000}kbps";

            // The suggested value is ignored; this only ever turns fallback on.
            case "fallback.automaticRelayFallback":
                c.Fallback.AutomaticRelayFallback = true;
                return "fallback.automaticRelayFallback = true";

            default:
                return null;
        }
    }

    /// <summary>
    /// P0 renders 0.42 as a whole percentage in the current culture. Null means nothing was
    /// measured.
    /// </summary>
    private static string FormatRatio(double? ratio) =>
        ratio is double v ? v.ToString("P0") : "اندازه‌گیری‌نشده";
}
