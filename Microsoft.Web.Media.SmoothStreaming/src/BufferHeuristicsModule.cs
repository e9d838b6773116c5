/*
 * Suggests a bitrate for the next chunk from how much media is already buffered for that chunk's
 * stream type. SuggestBitrateForChunk first handles the null, single-entry and first-chunk cases.
 * It then picks live or on-demand thresholds from the global heuristics settings and stores the
 * buffer level it used in CurrentBufferLevelMilliseconds. Finally it maps that level to the top
 * entry, the bottom entry, or one step above the last bitrate. Index 0 is treated as the lowest
 * bitrate and the last index as the highest, and the combined network and buffer module reads
 * CurrentBufferLevelMilliseconds right after each call.
 */
using System;
using Microsoft.Web.Media.Diagnostics;

namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// Control threshold for bitrate selection based on buffer fullness
    /// </summary>
    internal class BufferHeuristicsModule : IHeuristicsModule
    {
        const string className = "BufferHeuristicsModule";

        #region Internal Functions

        public BufferHeuristicsModule(ApplicationStateInfo applicationStateInfo)
        {
            ModuleName = "Buffer Heuristics";
            // The shared application state supplies the live flag, the playhead, the latest
            // timestamp and the per-stream buffer levels that SuggestBitrateForChunk reads.
            this.applicationStateInfo = applicationStateInfo;
        }

        /// <summary>
        /// Gets the buffer level in milliseconds used for the last suggestion.
        /// </summary>
        public uint CurrentBufferLevelMilliseconds
        {
            // Only the main branch of SuggestBitrateForChunk writes this, so the null,
            // single-bitrate and first-chunk cases leave the previous value in place.
            get;
            private set;
        }

        /// <summary>
        /// Select a bitrate based on network and buffer occupancy heuristics
        /// </summary>
        /// <param name="lastBitrate">The bitrate of the last chunk to be selected</param>
        /// <returns>The suggested next bitrate to use.  0 if no preference</returns>
        public override ulong SuggestBitrateForChunk(MediaChunk mediaChunk, ulong lastBitrate, ulong[] bitrateSelection)
        {
            ulong selectedBitrate = 0;
            // Stays true for non-live manifests; only a live stream that is close to its latest
            // timestamp switches to the live thresholds.
            bool useOnDemand = true;
            uint stableBufferSizeMilliseconds = 0;
            uint upgradeBufferSizeMilliseconds = 0;
            uint bufferAheadInMilliseconds = 0;

            Tracing.TraceFunctionEntry(className, "SuggestBitrateForChunk", TraceArea.Heuristic);

            // If no bitrates are sent, return 0
            if (bitrateSelection == null)
            {
                Tracing.Trace(className, "SuggestBitrateForChunk", TraceArea.Heuristic, TraceLevel.Warning, "Heuristics module {0} was passed a null bitrate selection", this.ModuleName);
                // A null list yields 0, which the combined module treats as no suggestion from
                // this module.
                selectedBitrate = 0;
            }
            // If only 1 bitrate is sent in the selection, return it since there is no selection to make
            else if (bitrateSelection.Length == 1)
            {
                Tracing.Trace(className, "SuggestBitrateForChunk", TraceArea.Heuristic, TraceLevel.Warning, "Heuristics module {0} was passed a single bitrate selection: {1}", this.ModuleName, bitrateSelection[0]);
                // With one entry there is nothing to choose, so buffer state is not consulted.
                selectedBitrate = bitrateSelection[0];
            }
            // If no last bitrate has been provided, this is the first fragment - start with the lowest
            else if (lastBitrate == 0)
            {
                Tracing.Trace(className, "SuggestBitrateForChunk", TraceArea.Heuristic, TraceLevel.Verbose, "Heuristics module {0} was passed a lastbitrate of 0 - starting from lowest bitrate {1}", this.ModuleName, bitrateSelection[0]);
                // A zero lastBitrate is read as the first fragment, so the lowest entry is used
                // before any buffer level matters.
                selectedBitrate = bitrateSelection[0];
            }
            else
            {
                // Live scenario
                if (applicationStateInfo.ManifestInfo.IsLive)
                {
                    // This is the distance between the newest available timestamp and the
                    // playhead, divided by 10000; for example, values 50,000,000 apart give 5000
                    // ms.
                    bufferAheadInMilliseconds = (uint)((applicationStateInfo.LatestTimestamp - applicationStateInfo.PlaybackPosition) / 10000);

                    // For example, with a crossover setting of 10000 ms, being 5000 ms behind
                    // selects the live thresholds, while 12000 ms keeps the on-demand ones.
                    if (bufferAheadInMilliseconds < GlobalConfig.CurrentSettings.Heuristics.LiveToOnDemandCrossoverTimeMilliseconds)
                    {
                        useOnDemand = false;
                    }
                }

                Tracing.Trace(className, "SuggestBitrateForChunk", TraceArea.Heuristic, TraceLevel.Verbose, "Current stream position is {0}, latest timestamp = {1}, useOnDemand = {2}", applicationStateInfo.PlaybackPosition, applicationStateInfo.LatestTimestamp, useOnDemand);

                if (useOnDemand)
                {
                    // At or above the stable level the top bitrate is chosen, and below the
                    // upgrade level the bottom one; between the two the loop further down moves up
                    // one step.
                    stableBufferSizeMilliseconds = GlobalConfig.CurrentSettings.Heuristics.OnDemandStableBufferSizeMilliseconds;
                    upgradeBufferSizeMilliseconds = GlobalConfig.CurrentSettings.Heuristics.OnDemandUpgradeBufferSizeMilliseconds;
                }
                else
                {
                    stableBufferSizeMilliseconds = GlobalConfig.CurrentSettings.Heuristics.LiveStableBufferSizeMilliseconds;
                    upgradeBufferSizeMilliseconds = GlobalConfig.CurrentSettings.Heuristics.LiveUpgradeBufferSizeMilliseconds;
                }

                // Video chunks are judged by the video buffer; every other media type, audio
                // included, uses the audio buffer level.
                if (mediaChunk.MediaType == System.Windows.Media.MediaStreamType.Video)
                {
                    CurrentBufferLevelMilliseconds = applicationStateInfo.VideoBufferLevelMilliseconds;
                }
                else
                {
                    CurrentBufferLevelMilliseconds = applicationStateInfo.AudioBufferLevelMilliseconds;
                }

                Tracing.Trace(className, "SuggestBitrateForChunk", TraceArea.Heuristic, TraceLevel.Verbose, "Heuristics module {0} using {1} settings - current level = {2}, upgrade level = {3}, stable level = {4}",
                    ModuleName, useOnDemand ? "On Demand" : "Live", CurrentBufferLevelMilliseconds, upgradeBufferSizeMilliseconds, stableBufferSizeMilliseconds);

                // Select highest bitrate if we are above the stable threshold
                if (CurrentBufferLevelMilliseconds >= stableBufferSizeMilliseconds)
                {
                    // The stable test runs before the upgrade test, so a level at or above the
                    // stable threshold picks the top entry even if it is also below the upgrade
                    // threshold.
                    selectedBitrate = bitrateSelection[bitrateSelection.Length - 1];
                    Tracing.Trace(className, "SuggestBitrateForChunk", TraceArea.Heuristic, TraceLevel.Verbose, "Heuristics module {0} suggests highest bitrate of {1}", ModuleName, selectedBitrate);
                }

                // Otherwise if under the upgrade size, select lowest
                else if (CurrentBufferLevelMilliseconds < upgradeBufferSizeMilliseconds)
                {
                    // Below the upgrade threshold the lowest entry is chosen regardless of the
                    // last bitrate.
                    selectedBitrate = bitrateSelection[0];
                    Tracing.Trace(className, "SuggestBitrateForChunk", TraceArea.Heuristic, TraceLevel.Verbose, "Heuristics module {0} suggests lowest bitrate of {1}", ModuleName, selectedBitrate);
                }
                else
                {
                    // The middle band steps one entry past the first entry that is at least
                    // lastBitrate. With {300, 700, 1500}, a last bitrate of 700 stops at index 1
                    // and returns 1500, a last of 500 also stops at 700 and returns 1500, and a
                    // last of 1500 has no next entry and stays at 1500.
                    bool foundBitrate = false;

                    // Middle occupancy - select the next bitrate above the last bitrate
                    for (int i = 0; i < bitrateSelection.Length; ++i)
                    {
                        if (bitrateSelection[i] >= lastBitrate)
                        {
                            foundBitrate = true;
                            if ((i + 1) < bitrateSelection.Length)
                            {
                                selectedBitrate = bitrateSelection[i + 1];
                                Tracing.Trace(className, "SuggestBitrateForChunk", TraceArea.Heuristic, TraceLevel.Verbose, "Heuristics module {0} suggests bitrate of {1}", ModuleName, selectedBitrate);
                                break;
                            }
                            else
                            {
                                // Last bitrate is max, so suggest that
                                selectedBitrate = bitrateSelection[i];
                                Tracing.Trace(className, "SuggestBitrateForChunk", TraceArea.Heuristic, TraceLevel.Verbose, "Heuristics module {0} suggests current max bitrate of {1}", ModuleName, selectedBitrate);
                                break;
                            }
                        }
                        else
                        {
                            // This remembers the entry below lastBitrate; if no entry matches, as
                            // with a last of 2000 in {300, 700, 1500}, the loop ends with the
                            // final entry, 1500, as the result.
                            selectedBitrate = bitrateSelection[i];
                        }
                    }

                    // If we are here without a match, the current bitrate isn't in the list
                    if (!foundBitrate)
                    {
                        Tracing.Trace(className, "SuggestBitrateForChunk", TraceArea.Heuristic, TraceLevel.Verbose, "Heuristics module {0} could not find current bitrate in the selection - choosing the next lowest selection {1}", ModuleName, selectedBitrate);
                    }
                }
            }

            Tracing.TraceFunctionExit(className, "SuggestBitrateForChunk", TraceArea.Heuristic);

            // Returns 0 only on the null-list path; every other path returns an entry from
            // bitrateSelection.
            return selectedBitrate;
        }

        #endregion
    }
}
