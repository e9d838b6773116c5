namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// The library's settings. No settings file is read: the defaults below are in force.
    /// </summary>
    internal class GlobalConfig
    {
        public static GlobalConfig CurrentSettings { get; } = new GlobalConfig();

        public HeuristicsConfig Heuristics { get; } = new HeuristicsConfig();
    }

    /// <summary>
    /// Buffer thresholds of the bitrate heuristics, in milliseconds of buffered media.
    /// </summary>
    internal class HeuristicsConfig
    {
        public uint BufferTrumpsNetworkBufferLevelMilliseconds { get; set; } = 12000;
        public uint LiveStableBufferSizeMilliseconds { get; set; } = 6000;
        public uint LiveToOnDemandCrossoverTimeMilliseconds { get; set; } = 30000;
        public uint LiveUpgradeBufferSizeMilliseconds { get; set; } = 2000;
        public uint OnDemandStableBufferSizeMilliseconds { get; set; } = 15000;
        public uint OnDemandUpgradeBufferSizeMilliseconds { get; set; } = 5000;
    }
}
