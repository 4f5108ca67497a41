/*
 * Holds a read-only record of one transport channel's state. Every property is init-only, so its
 * values are set once in an object initializer and cannot change afterwards.
 */
namespace ZalveVik.Core
{
    /// <summary>
    /// Снапшот состояния одного физического транспортного канала.
    /// </summary>
    public sealed class AdapterChannelSnapshot
    {
        public PhysicalChannelKind Kind { get; init; }
        public bool IsOnline { get; init; }
        /// <summary>
        /// If the initializer leaves these out, the adapter name keeps this placeholder text and
        /// LocalIp keeps a dash, so neither is null.
        /// </summary>
        public string AdapterName { get; init; } = "Не обнаружен";
        public string InterfaceDescription { get; init; } = string.Empty;
        public string LocalIp { get; init; } = "—";
        public string GatewayIp { get; init; } = string.Empty;
        public int RttMs { get; init; }
        public int JitterMs { get; init; }
        public double LossPercent { get; init; }
        /// <summary>
        /// Defaults to 50 when no weight is given.
        /// </summary>
        public int WeightPercent { get; init; } = 50;
        public int ActiveSockets { get; init; }
        public int PreWarmedSockets { get; init; }
        public long RxBytes { get; init; }
        public long TxBytes { get; init; }
        public double SpeedMbps { get; init; }
        public double PeakSpeedMbps { get; init; }
    }
}
