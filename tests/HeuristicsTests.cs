/*
 * Checks the bitrate heuristics modules against a ladder of 300 kbps, 1 Mbps and 2 Mbps: the
 * buffer module's on-demand and live thresholds, the network module's measured download rates, the
 * combined module's choice between the two, and the chunk error module's order of bitrates. State
 * and WaitForPoll build and synchronise an ApplicationStateInfo for these tests and for
 * ApplicationStateInfoTests.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.Media.SmoothStreaming;
using Xunit;

namespace Tests
{
    public class HeuristicsTests
    {
        private static readonly ulong[] Bitrates = { 300000, 1000000, 2000000 };

        /// <summary>
        /// The manifest's video stream lists only 300 kbps and 1 Mbps, not the 2 Mbps of Bitrates;
        /// its end time is endTime, and callers dispose the state.
        /// </summary>
        internal static ApplicationStateInfo State(bool isLive, ulong endTime, MediaElement mediaElement = null)
        {
            ApplicationStateInfo state = new ApplicationStateInfo(mediaElement ?? new MediaElement());
            state.ManifestInfo = new ManifestInfo(isLive, endTime, new StreamInfo(MediaStreamType.Video, new ManifestBitrateInfo(300000), new ManifestBitrateInfo(1000000)));
            return state;
        }

        // Waits for the state's timer to poll the media element through the UI dispatcher.
        internal static void WaitForPoll(ApplicationStateInfo state)
        {
            // LatestTimestamp reaching the manifest's end time shows the timer has fired; WaitIdle
            // then lets the work it queued on the dispatcher run before the test reads the state.
            Assert.True(SpinWait.SpinUntil(() => state.LatestTimestamp == state.ManifestInfo.EndTime, 10000));
            Deployment.Current.Dispatcher.WaitIdle();
        }

        private static MediaChunk Chunk(ulong size = 0)
        {
            // Size is the byte count the network modules divide by download time, as 150,000 bytes
            // in one second giving 1.2 Mbps shows below.
            return new MediaChunk(1, 0, 20000000, MediaStreamType.Video) { Size = size };
        }

        private static ulong BufferSuggestion(ApplicationStateInfo state, uint videoBufferMilliseconds, ulong lastBitrate)
        {
            // The level is set on the shared state before a fresh module reads it, so each call
            // sees just the given level.
            state.VideoBufferLevelMilliseconds = videoBufferMilliseconds;
            return new BufferHeuristicsModule(state).SuggestBitrateForChunk(Chunk(), lastBitrate, Bitrates);
        }

        [Fact]
        public void BufferHeuristicsSuggestByOnDemandThresholds()
        {
            using (ApplicationStateInfo state = State(false, 0))
            {
                // 15 s of buffer jumps from the lowest straight to the highest, and 4,999 ms drops
                // from the highest straight to the lowest.
                Assert.Equal(2000000UL, BufferSuggestion(state, 15000, 300000));
                Assert.Equal(300000UL, BufferSuggestion(state, 4999, 2000000));
                // Between the thresholds the bitrate steps up one level, at most to the highest,
                // and a last bitrate above the selection falls to the highest entry below it.
                Assert.Equal(1000000UL, BufferSuggestion(state, 10000, 300000));
                Assert.Equal(2000000UL, BufferSuggestion(state, 10000, 2000000));
                Assert.Equal(2000000UL, BufferSuggestion(state, 10000, 5000000));
            }
        }

        [Fact]
        public void BufferHeuristicsStartLowAndNeedASelection()
        {
            using (ApplicationStateInfo state = State(false, 0))
            {
                // With 20 s of buffer, a last bitrate of 0 still gets the lowest entry, a
                // one-entry list gets that entry though it is above the last 300 kbps, and a null
                // list gets 0.
                BufferHeuristicsModule module = new BufferHeuristicsModule(state);
                state.VideoBufferLevelMilliseconds = 20000;
                Assert.Equal(300000UL, module.SuggestBitrateForChunk(Chunk(), 0, Bitrates));
                Assert.Equal(1000000UL, module.SuggestBitrateForChunk(Chunk(), 300000, new ulong[] { 1000000 }));
                Assert.Equal(0UL, module.SuggestBitrateForChunk(Chunk(), 300000, null));
            }
        }

        [Fact]
        public void BufferHeuristicsUseTheAudioLevelForAudioChunks()
        {
            using (ApplicationStateInfo state = State(false, 0))
            {
                state.VideoBufferLevelMilliseconds = 20000;
                state.AudioBufferLevelMilliseconds = 1000;
                MediaChunk audio = new MediaChunk(1, 0, 0, MediaStreamType.Audio);
                // The 1 s audio level, not the 20 s video level, decides for an audio chunk, so
                // the suggestion falls to the lowest entry.
                Assert.Equal(300000UL, new BufferHeuristicsModule(state).SuggestBitrateForChunk(audio, 1000000, Bitrates));
            }
        }

        [Fact]
        public void BufferHeuristicsUseLiveThresholdsNearTheLiveEdge()
        {
            // Five seconds behind the live edge, within the crossover time.
            MediaElement mediaElement = new MediaElement { Position = TimeSpan.FromSeconds(100) };
            // An end time of 1,050,000,000 ticks is 105 s and the position 100 s, which gives the
            // five seconds behind the edge.
            using (ApplicationStateInfo state = State(true, 1050000000, mediaElement))
            {
                WaitForPoll(state);
                // 7 s of buffer is past the live stable level and 3 s past the live upgrade level;
                // by the on-demand thresholds they would step up and fall to the lowest.
                Assert.Equal(2000000UL, BufferSuggestion(state, 7000, 300000));
                Assert.Equal(1000000UL, BufferSuggestion(state, 3000, 300000));
            }
        }

        [Fact]
        public void NetworkHeuristicsSuggestWhatTheMeasuredRateSupports()
        {
            NetworkHeuristicsModule module = new NetworkHeuristicsModule(null);
            // With no download reported yet, the suggestion is 0.
            Assert.Equal(0UL, module.SuggestBitrateForChunk(Chunk(), 0, Bitrates));

            DateTime start = DateTime.Now;
            // 150,000 bytes in one second is 1.2 Mbps; 50,000 bytes in half a second 0.8 Mbps.
            module.ReportDownloadComplete(Chunk(150000), start, start.AddSeconds(1));
            // 1.2 Mbps supports 1 Mbps but not 2 Mbps.
            Assert.Equal(1000000UL, module.SuggestBitrateForChunk(Chunk(), 300000, Bitrates));
            module.ReportDownloadComplete(Chunk(50000), start, start.AddSeconds(0.5));
            // 500,000 bytes in one second is 4 Mbps.
            module.ReportDownloadComplete(Chunk(500000), start, start.AddSeconds(1));

            // The window minimum is 0.8 Mbps, so the 2 Mbps suggestion is not taken from that
            // minimum.
            Assert.Equal(2000000UL, module.SuggestBitrateForChunk(Chunk(), 300000, Bitrates));
            // A window of 16 spans all three downloads and its minimum is 0.8 Mbps; a window of 1
            // holds only the latest, 4 Mbps, so the window counts the most recent downloads.
            Assert.Equal(800000, module.GetDownloadRateForWindow(StatisticType.Minimum, 16));
            Assert.Equal(4000000, module.GetDownloadRateForWindow(StatisticType.Minimum, 1));
        }

        [Fact]
        public void SelectBitrateForBandwidthTakesTheHighestSupportedOrTheLowest()
        {
            // Bandwidth equal to a bitrate supports it and one bit less does not; anything under
            // the lowest entry still gets the lowest.
            Assert.Equal(1000000UL, NetworkHeuristicsModule.SelectBitrateForBandwidth(1999999, Bitrates));
            Assert.Equal(2000000UL, NetworkHeuristicsModule.SelectBitrateForBandwidth(2000000, Bitrates));
            Assert.Equal(300000UL, NetworkHeuristicsModule.SelectBitrateForBandwidth(1000, Bitrates));
        }

        [Fact]
        public void CombinedHeuristicsRaiseALowBufferSuggestionToTheWindowMinimum()
        {
            using (ApplicationStateInfo state = State(false, 0))
            {
                CombinedNetworkBufferHeuristicsModule module = new CombinedNetworkBufferHeuristicsModule(state);
                DateTime start = DateTime.Now;
                module.ReportDownloadComplete(Chunk(150000), start, start.AddSeconds(1));
                module.ReportDownloadComplete(Chunk(500000), start, start.AddSeconds(1));

                // The buffer is empty, so the buffer module says 300 kbps and the last chunk's
                // 4 Mbps says 2 Mbps; the slowest of the window, 1.2 Mbps, supports 1 Mbps.
                Assert.Equal(1000000UL, module.SuggestBitrateForChunk(Chunk(), 300000, Bitrates));
            }
        }

        [Fact]
        public void CombinedHeuristicsTakeADeepBufferOverASlowNetwork()
        {
            using (ApplicationStateInfo state = State(false, 0))
            {
                CombinedNetworkBufferHeuristicsModule module = new CombinedNetworkBufferHeuristicsModule(state);
                DateTime start = DateTime.Now;
                // 40,000 bytes in one second is 320 kbps, which supports only the lowest entry.
                module.ReportDownloadComplete(Chunk(40000), start, start.AddSeconds(1));

                // At 12,000 ms the buffer's 2 Mbps wins over the network's 300 kbps; one
                // millisecond less and it does not, so 12 s is where the buffer takes over.
                state.VideoBufferLevelMilliseconds = 12000;
                Assert.Equal(2000000UL, module.SuggestBitrateForChunk(Chunk(), 1000000, Bitrates));
                // Below the level where the buffer wins, the lower suggestion is taken.
                state.VideoBufferLevelMilliseconds = 11999;
                Assert.Equal(300000UL, module.SuggestBitrateForChunk(Chunk(), 1000000, Bitrates));
            }
        }

        [Fact]
        public void ChunkErrorHeuristicsOfferTheLowestUntriedBitrate()
        {
            ChunkErrorHeuristicsModule module = new ChunkErrorHeuristicsModule(null);
            MediaChunk chunk = Chunk();
            // A chunk whose Bitrate has not been set gets null.
            Assert.Null(module.GetEligibleBitrates(chunk, Bitrates));

            // Each call offers a list of one: the entry next above the chunk's current bitrate,
            // and after the highest the lowest.
            chunk.Bitrate = 300000;
            Assert.Equal(new ulong[] { 1000000 }, module.GetEligibleBitrates(chunk, Bitrates));
            chunk.Bitrate = 1000000;
            Assert.Equal(new ulong[] { 2000000 }, module.GetEligibleBitrates(chunk, Bitrates));
            chunk.Bitrate = 2000000;
            Assert.Equal(new ulong[] { 300000 }, module.GetEligibleBitrates(chunk, Bitrates));

            // Another chunk starts its own history.
            Assert.Null(module.GetEligibleBitrates(Chunk(), Bitrates));
        }
    }
}
