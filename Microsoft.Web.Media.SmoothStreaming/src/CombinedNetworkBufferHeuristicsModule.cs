/*
 * Blends the buffer and network modules into one bitrate suggestion. Every report call and
 * Shutdown is forwarded to both child modules, buffer first, while ReportTimeout and
 * GetEligibleBitrates keep the base defaults. SuggestBitrateForChunk queries both modules. The
 * network's worst-case bandwidth over recent chunks can override a lower buffer suggestion, and a
 * full buffer can override a lower network suggestion; otherwise the smaller nonzero value is
 * used.
 */
using System;
using Microsoft.Web.Media.Diagnostics;

namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// Allows control of threshold for bitrate selection based on network performance
    /// </summary>
    internal class CombinedNetworkBufferHeuristicsModule : IHeuristicsModule
    {
        const string className = "CombinedNetworkBufferHeuristicsModule";
        private BufferHeuristicsModule bufferHeuristicsModule;
        private NetworkHeuristicsModule networkHeuristicsModule;

        #region Internal Functions

        public CombinedNetworkBufferHeuristicsModule(ApplicationStateInfo applicationStateInfo)
        {
            ModuleName = "Combined Network Buffer Heuristics";
            this.applicationStateInfo = applicationStateInfo;
            // Each combined module owns its own pair of child modules, and both share the same
            // application state.
            bufferHeuristicsModule = new BufferHeuristicsModule(applicationStateInfo);
            networkHeuristicsModule = new NetworkHeuristicsModule(applicationStateInfo);
        }

        public override void ReportChosenBitrate(ulong bitrate)
        {
            bufferHeuristicsModule.ReportChosenBitrate(bitrate);
            networkHeuristicsModule.ReportChosenBitrate(bitrate);
        }

        public override void ReportDownloadComplete(MediaChunk mediaChunk, DateTime downloadStartTime, DateTime downloadEndTime)
        {
            bufferHeuristicsModule.ReportDownloadComplete(mediaChunk, downloadStartTime, downloadEndTime);
            networkHeuristicsModule.ReportDownloadComplete(mediaChunk, downloadStartTime, downloadEndTime);
        }

        public override void ReportDownloadError(MediaChunk mediaChunk)
        {
            bufferHeuristicsModule.ReportDownloadError(mediaChunk);
            networkHeuristicsModule.ReportDownloadError(mediaChunk);
        }

        public override void ReportParseError(MediaChunk mediaChunk)
        {
            bufferHeuristicsModule.ReportParseError(mediaChunk);
            networkHeuristicsModule.ReportParseError(mediaChunk);
        }

        public override void Shutdown()
        {
            bufferHeuristicsModule.Shutdown();
            networkHeuristicsModule.Shutdown();
        }

        public override ulong SuggestBitrateForChunk(MediaChunk mediaChunk, ulong lastBitrate, ulong[] bitrateSelection)
        {
            // Get suggestions from network and buffer modules
            ulong bufferSuggestion = bufferHeuristicsModule.SuggestBitrateForChunk(mediaChunk, lastBitrate, bitrateSelection);
            // The buffer module is queried first, so its CurrentBufferLevelMilliseconds reflects
            // this chunk when it is read further down.
            ulong networkSuggestion = networkHeuristicsModule.SuggestBitrateForChunk(mediaChunk, lastBitrate, bitrateSelection);

            // Window size, in chunks, for the minimum download rate used to justify an upswitch.
            int numChunks = 16;

            // If both are zero, there is no selection
            if (bufferSuggestion == 0 && networkSuggestion == 0)
            {
                // When both modules give 0, the first entry is used.
                return bitrateSelection[0];
            }
            // If both suggest the same, use it
            else if (bufferSuggestion == networkSuggestion)
            {
                return bufferSuggestion;
            }

            // Buffer suggestion is lower than the network suggestion
            else if (bufferSuggestion < networkSuggestion)
            {
                // See if minimum over last 16 fragments would justify an upswitch
                double downloadRateForWindow;
                // For example, take buffer 700 and network 1500 over {300, 700, 1000, 1500}. If
                // SelectBitrateForBandwidth maps the window minimum to 1000, 1000 is returned; if
                // it maps it to 300, control falls through to Math.Min and returns 700.
                downloadRateForWindow = networkHeuristicsModule.GetDownloadRateForWindow(StatisticType.Minimum, numChunks);

                ulong minBitrate = NetworkHeuristicsModule.SelectBitrateForBandwidth(downloadRateForWindow, bitrateSelection);

                if (minBitrate > bufferSuggestion)
                {
                    Tracing.Trace(className, "SuggestBitrateForChunk", TraceArea.Heuristic, TraceLevel.Verbose,
                        "Choosing bitrate {0} over buffer heuristics suggestion {1} - min perceived bandwidth over last {2} chunks is {3}", minBitrate,
                        bufferSuggestion, numChunks, downloadRateForWindow);

                    return minBitrate;
                }
            }
            // Otherwise ignore network suggestion if buffer level is high
            else
            {
                uint bufferLevel = bufferHeuristicsModule.CurrentBufferLevelMilliseconds;
                // Here the network suggestion is the lower one; a buffer at or above the
                // configured level keeps the higher buffer choice, otherwise control drops to the
                // checks below.
                if (bufferLevel >= GlobalConfig.CurrentSettings.Heuristics.BufferTrumpsNetworkBufferLevelMilliseconds)
                {
                    Tracing.Trace(className, "SuggestBitrateForChunk", TraceArea.Heuristic, TraceLevel.Verbose,
                        "Choosing bitrate {0} over network heuristics suggestion {1}.  Buffer size = {2} ms",
                        bufferSuggestion, networkSuggestion, bufferLevel);

                    return bufferSuggestion;
                }
            }

            // If one is 0 (but not both) return the other one
            if (bufferSuggestion == 0)
            {
                // Reached only when no branch above returned; a 0 from one module means no
                // preference, so the other module's value is used.
                return networkSuggestion;
            }
            else if (networkSuggestion == 0)
            {
                return bufferSuggestion;
            }

            // Otherwise return the minimum value
            return Math.Min(networkSuggestion, bufferSuggestion);
        }

        #endregion
    }
}
