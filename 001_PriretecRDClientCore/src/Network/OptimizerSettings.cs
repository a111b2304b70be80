using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Client.Core.Network;

/// <summary>
/// Вся настройка адаптивного оптимизатора потока — внешние пороги решений:
/// RTT-полки, интервалы проверок, пороги потерь, MTU-пробы, рост битрейта,
/// пороги перегрузки, FPS-потолки и слабая полка. Оптимизатор только
/// ПРИМЕНЯЕТ их. Поля изменяемы: Normalize и каталог параметров правят их на месте.
/// </summary>
public sealed record OptimizerSettings
{
    // ───── RTT-полки адаптивных интервалов ─────
    /// <summary>Верхняя RTT-полка, мс.</summary>
    public int RttHighMs { get; set; } = 250;
    /// <summary>Средняя RTT-полка, мс: ниже <see cref="RttHighMs"/>.</summary>
    public int RttMidMs { get; set; } = 120;
    /// <summary>Интервал проверок в высокой RTT-полке, мс.</summary>
    public int IntervalHighRttMs { get; set; } = 4000;
    /// <summary>Интервал проверок в средней RTT-полке, мс.</summary>
    public int IntervalMidRttMs { get; set; } = 3000;
    /// <summary>Интервал проверок в низкой RTT-полке, мс.</summary>
    public int IntervalBaseRttMs { get; set; } = 2000;
    /// <summary>Минимальный шаг интервала, мс.</summary>
    public int MinIntervalStepMs { get; set; } = 1000;
    /// <summary>Множитель RTT для адаптивного таймаута ответа на измерительный запрос.</summary>
    public int ResponseTimeoutFactor { get; set; } = 3;

    // ───── Потери и сопутствующие счётчики ─────
    /// <summary>Высокая доля потерь.</summary>
    public double LossHighRate { get; set; } = 0.08;
    /// <summary>Средняя доля потерь.</summary>
    public double LossMidRate { get; set; } = 0.03;
    /// <summary>Сколько отказов подряд нужно при потерях выше <see cref="LossHighRate"/>.</summary>
    public int FailuresHighLoss { get; set; } = 4;
    /// <summary>Сколько отказов подряд нужно при потерях выше <see cref="LossMidRate"/>.</summary>
    public int FailuresMidLoss { get; set; } = 3;
    /// <summary>Сколько отказов подряд нужно при низких потерях.</summary>
    public int FailuresLowLoss { get; set; } = 2;
    /// <summary>Нижняя граница grace-периода ожидания кадра, мс.</summary>
    public int SilenceGraceFloorMs { get; set; } = 8000;
    /// <summary>Множитель в формуле grace-периода ожидания кадра.</summary>
    public int SilenceGraceFactor { get; set; } = 2;

    // ───── MTU-дисциплина ─────
    /// <summary>Минимально значимый сдвиг видеопакета при MTU-пробе, байт.</summary>
    public int MtuMinChangeBytes { get; set; } = 100;
    /// <summary>Сколько удерживается слабая фрагмент-полка после падения, мс.</summary>
    public int WeakLinkFragmentHoldMs { get; set; } = 30000;
    /// <summary>Шаг отказа от верхнего MTU-кандидата, байт.</summary>
    public int MtuRefusalStepBytes { get; set; } = 100;
    /// <summary>Минимум успешных проб подряд, чтобы удержать фрагмент-полку.</summary>
    public int MinProbeSuccessSamples { get; set; } = 3;

    // ───── Каденция роста битрейта ─────
    /// <summary>Чистое окно, после которого включается рост (прямое соединение / реле), с.</summary>
    public double ClimbDirectHoldSeconds { get; set; } = 5;
    /// <summary>
    /// Relay counterpart of ClimbDirectHoldSeconds; the summary above covers both values in direct
    /// / relay order. With the defaults, a relayed connection has to stay clean for 20 s before a
    /// bitrate climb may start, against 5 s for a direct one, so a relay waits four times longer.
    /// Changing one value leaves the other as it is, so the two windows are tuned independently.
    /// </summary>
    public double ClimbRelayHoldSeconds { get; set; } = 20;
    /// <summary>Пол доставки для роста.</summary>
    public double ClimbDeliveryRatio { get; set; } = 0.9;
    /// <summary>Потолок потерь для роста.</summary>
    public double ClimbLossCeiling { get; set; } = 0.02;
    /// <summary>Пол декода для роста.</summary>
    public double ClimbDecodeRatio { get; set; } = 0.5;
    /// <summary>Сколько чистых окон подряд нужно для шага роста.</summary>
    public int ClimbProofWindows { get; set; } = 2;

    // ───── Пороги перегрузки ─────
    /// <summary>Порог потерь тяжёлой перегрузки.</summary>
    public double CongestionSevereLossRate { get; set; } = 0.10;
    /// <summary>Порог потерь высокой перегрузки.</summary>
    public double CongestionHighLossRate { get; set; } = 0.05;
    /// <summary>Порог потерь средней перегрузки.</summary>
    public double CongestionMediumLossRate { get; set; } = 0.02;
    /// <summary>Битрейт, выше которого учитываются потери <see cref="CongestionHighLossRate"/>.</summary>
    public long CongestionHighBitrateBps { get; set; } = 6_000_000;
    /// <summary>Битрейт, выше которого учитываются потери <see cref="CongestionMediumLossRate"/>.</summary>
    public long CongestionMediumBitrateBps { get; set; } = 12_000_000;
    /// <summary>Доля доставки, ниже которой режется разрешение.</summary>
    public double ResolutionCutDeliveryRatio { get; set; } = 0.5;

    // ───── Очередь отправки ─────
    /// <summary>Задержка очереди, выше которой поток урезается, мс.</summary>
    public int QueueDelayCutMs { get; set; } = 250;

    // ───── Шаг восстановления ─────
    /// <summary>Коэффициент шага восстановления.</summary>
    public double RecoveryStepRatio { get; set; } = 1.5;

    // ───── FPS-потолки по RTT и интервал FPS-проб ─────
    /// <summary>Потолок FPS <see cref="FpsCapHighFps"/> при RTT >= <see cref="FpsCapHighRttMs"/>.</summary>
    public int FpsCapHighRttMs { get; set; } = 300;
    /// <summary>
    /// Frame rate ceiling paired with FpsCapHighRttMs. With the defaults, an RTT of 300 ms or more
    /// caps the stream at 10 fps. The weak shelf starts higher, at WeakLinkRttMs = 400 ms, and has
    /// its own WeakLinkFps = 3. So between 300 and 400 ms only this cap is in play, and the
    /// weak-shelf figure is lower still.
    /// </summary>
    public int FpsCapHighFps { get; set; } = 10;
    /// <summary>Средняя RTT-полка FPS-потолка.</summary>
    public int FpsCapMidRttMs { get; set; } = 150;
    /// <summary>
    /// Frame rate ceiling paired with FpsCapMidRttMs. With the defaults, the caps step down as
    /// delay grows: 150 ms gives 20 fps, 300 ms gives 10 fps, and the weak shelf at 400 ms gives 3
    /// fps. That descending order comes only from the default values. Nothing in this record keeps
    /// the mid pair below the high pair when either is overridden through init.
    /// </summary>
    public int FpsCapMidFps { get; set; } = 20;
    /// <summary>Минимальный интервал между измерениями, мс.</summary>
    public int MeasurementIntervalMs { get; set; } = 5000;

    // ───── Слабая полка ─────
    /// <summary>RTT, начиная с которой соединение считается слабым, мс.</summary>
    public int WeakLinkRttMs { get; set; } = 400;
    /// <summary>Битрейт слабой полки, бит/с.</summary>
    public long WeakLinkBitrateBps { get; set; } = 300_000;
    /// <summary>FPS слабой полки.</summary>
    public int WeakLinkFps { get; set; } = 3;
    /// <summary>Полезная нагрузка видеофрагмента на слабой полке, байт.</summary>
    public int WeakLinkFragmentPayloadB { get; set; } = 600;
    /// <summary>Масштаб FEC на слабой полке.</summary>
    public double WeakLinkFecScale { get; set; } = 1.6;
    /// <summary>Доля потерь, с которой на слабой полке включается тяжёлый FEC.</summary>
    public double WeakLinkFecHeavyLossRate { get; set; } = 0.06;
    /// <summary>Максимальное время сборки кадра на слабой полке, мс.</summary>
    public int WeakLinkReassemblyMaxMs { get; set; } = 10_000;
}
