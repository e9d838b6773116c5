/*
 * Narrows the eligible bitrates to a single untried entry each time it is asked again about the
 * same chunk object, scanning the list from its start. A different chunk object resets the tried
 * list and returns null, leaving every bitrate open.
 */
using System;
using System.Collections.Generic;
using Microsoft.Web.Media.Diagnostics;

namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// Check for chunks that returned error for higher bitrate and use successfully downloaded lower bitrate (adapt down)
    /// </summary>
    internal class ChunkErrorHeuristicsModule : IHeuristicsModule
    {
        const string className = "ChunkErrorHeuristicsModule";
        /// <summary>
        /// Holds the bitrates already tried for lastMediaChunk; it is cleared whenever a different
        /// chunk object arrives.
        /// </summary>
        List<ulong> attemptedBitrates;
        MediaChunk lastMediaChunk;

        #region Internal Functions

        public ChunkErrorHeuristicsModule(ApplicationStateInfo applicationStateInfo)
        {
            ModuleName = "Chunk Error Heuristics";
            this.applicationStateInfo = applicationStateInfo;
            attemptedBitrates = new List<ulong>();
        }

        /// <summary>
        /// Return the lowest bitrate that hasn't been tried or null to cover all
        /// </summary>
        public override ulong[] GetEligibleBitrates(MediaChunk mediaChunk, ulong[] allPossibleBitrates)
        {
            // This is an identity comparison, so an equal but separate chunk object still counts
            // as new.
            if (!ReferenceEquals(mediaChunk, lastMediaChunk))
            {
                lastMediaChunk = mediaChunk;
                attemptedBitrates.Clear();
                return null;
            }

            // The chunk's current bitrate is recorded before the scan; over {300, 700, 1500},
            // tried {700} yields {300}, then tried {700, 300} yields {1500}.
            attemptedBitrates.Add(mediaChunk.Bitrate);

            for (int i = 0; i < allPossibleBitrates.Length; ++i)
            {
                if (!attemptedBitrates.Contains(allPossibleBitrates[i]))
                {
                    ulong[] result = new ulong[1];
                    result[0] = allPossibleBitrates[i];
                    Tracing.Trace(className, "GetEligibleBitrates", TraceArea.Heuristic, TraceLevel.Verbose, "{0} choosing lowest untried bitrate {1}", ModuleName, result[0]);
                    return result;
                }
            }

            Tracing.Trace(className, "GetEligibleBitrates", TraceArea.Heuristic, TraceLevel.Verbose, "{0} failed to find any untried bitrates - returning lowest bitrate {1}", ModuleName, allPossibleBitrates[0]);

            // Once every entry has been tried, the first entry is returned again instead of an
            // empty result.
            ulong[] result2 = new ulong[1];
            result2[0] = allPossibleBitrates[0];
            return result2;
        }

        #endregion
    }
}
