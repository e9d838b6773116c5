using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.Media.Diagnostics;

namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// Which statistic GetDownloadRateForWindow takes over its window.
    /// </summary>
    internal enum StatisticType
    {
        Minimum
    }

    /// <summary>
    /// Control threshold for bitrate selection based on the measured download rate of chunks
    /// </summary>
    internal class NetworkHeuristicsModule : IHeuristicsModule
    {
        const string className = "NetworkHeuristicsModule";

        // Download rates in bits per second, oldest first.
        private List<double> downloadRates;

        #region Internal Functions

        public NetworkHeuristicsModule(ApplicationStateInfo applicationStateInfo)
        {
            ModuleName = "Network Heuristics";
            this.applicationStateInfo = applicationStateInfo;
            downloadRates = new List<double>();
        }

        /// <summary>
        /// Records the chunk's download rate: its size in bytes times 8 over the download seconds.
        /// </summary>
        public override void ReportDownloadComplete(MediaChunk mediaChunk, DateTime downloadStartTime, DateTime downloadEndTime)
        {
            double seconds = (downloadEndTime - downloadStartTime).TotalSeconds;
            if (seconds > 0)
            {
                double rate = mediaChunk.Size * 8 / seconds;
                lock (downloadRates)
                {
                    downloadRates.Add(rate);
                }
                Tracing.Trace(className, "ReportDownloadComplete", TraceArea.Heuristic, TraceLevel.Verbose, "Chunk {0} of {1} bytes downloaded at {2} bps", mediaChunk.Id, mediaChunk.Size, rate);
            }
        }

        /// <summary>
        /// Returns the statistic over the last numChunks recorded rates, 0 when none was recorded.
        /// </summary>
        public double GetDownloadRateForWindow(StatisticType statisticType, int numChunks)
        {
            lock (downloadRates)
            {
                int count = Math.Min(numChunks, downloadRates.Count);
                return count == 0 ? 0 : downloadRates.GetRange(downloadRates.Count - count, count).Min();
            }
        }

        /// <summary>
        /// Returns the highest bitrate of the ascending selection that the bandwidth supports, the
        /// lowest when it supports none.
        /// </summary>
        public static ulong SelectBitrateForBandwidth(double bandwidth, ulong[] bitrateSelection)
        {
            ulong selectedBitrate = bitrateSelection[0];
            foreach (ulong bitrate in bitrateSelection)
            {
                if (bitrate <= bandwidth)
                {
                    selectedBitrate = bitrate;
                }
            }
            return selectedBitrate;
        }

        /// <summary>
        /// Suggests the bitrate that the last measured download rate supports. 0 if no preference:
        /// no selection, or no download measured yet.
        /// </summary>
        public override ulong SuggestBitrateForChunk(MediaChunk mediaChunk, ulong lastBitrate, ulong[] bitrateSelection)
        {
            double rate;
            lock (downloadRates)
            {
                if (bitrateSelection == null || downloadRates.Count == 0)
                {
                    return 0;
                }
                rate = downloadRates[downloadRates.Count - 1];
            }

            ulong selectedBitrate = SelectBitrateForBandwidth(rate, bitrateSelection);
            Tracing.Trace(className, "SuggestBitrateForChunk", TraceArea.Heuristic, TraceLevel.Verbose, "Heuristics module {0} suggests bitrate {1} for a download rate of {2} bps", ModuleName, selectedBitrate, rate);
            return selectedBitrate;
        }

        #endregion
    }
}
