/*
 * Checks that ApplicationStateInfo copies buffer levels from a buffer status update and, on its
 * timer, takes position and display size from its MediaElement and the latest timestamp and video
 * bitrates from its ManifestInfo, and that Shutdown ends that polling. Both tests build the state
 * with HeuristicsTests.State and wait with HeuristicsTests.WaitForPoll.
 */
using System;
using System.Windows.Controls;
using Microsoft.Web.Media.SmoothStreaming;
using Xunit;

namespace Tests
{
    public class ApplicationStateInfoTests
    {
        [Fact]
        public void StateTakesBufferLevelsAndPollsTheMediaElement()
        {
            MediaElement mediaElement = new MediaElement { Position = TimeSpan.FromSeconds(2.5), ActualHeight = 480, ActualWidth = 640 };
            using (ApplicationStateInfo state = HeuristicsTests.State(false, 900000000, mediaElement))
            {
                // Of these arguments, the 4000 and 7000 are expected back as the audio and video
                // levels.
                state.OnBufferStatusUpdate(null, new BufferStatusUpdateEventArgs(System.Windows.Media.MediaStreamType.Video, 0, 4000, 0, 7000, 100, true));
                Assert.Equal(4000U, state.AudioBufferLevelMilliseconds);
                Assert.Equal(7000U, state.VideoBufferLevelMilliseconds);

                HeuristicsTests.WaitForPoll(state);
                // 2.5 s is 25,000,000 ticks of 100 ns, the unit PlaybackPosition is compared in.
                Assert.Equal(25000000UL, state.PlaybackPosition);
                Assert.Equal(480, state.DisplayHeight);
                Assert.Equal(640, state.DisplayWidth);
                Assert.Equal(900000000UL, state.LatestTimestamp);
                // Only the manifest's two video bitrates are expected, in manifest order.
                Assert.Equal(new ulong[] { 300000, 1000000 }, Array.ConvertAll(state.ManifestVideoBitrateInfo, b => b.Bitrate));
            }
        }

        [Fact]
        public void ShutdownStopsThePolling()
        {
            MediaElement mediaElement = new MediaElement { Position = TimeSpan.FromSeconds(1) };
            ApplicationStateInfo state = HeuristicsTests.State(false, 1, mediaElement);
            HeuristicsTests.WaitForPoll(state);
            state.Shutdown();
            mediaElement.Position = TimeSpan.FromSeconds(2);
            // The position moves to 2 s after Shutdown, yet after more than a second and a drained
            // dispatcher the state must still hold the 1 s (10,000,000 ticks) it read before.
            System.Threading.Thread.Sleep(1200);
            System.Windows.Deployment.Current.Dispatcher.WaitIdle();
            Assert.Equal(10000000UL, state.PlaybackPosition);
        }
    }
}
