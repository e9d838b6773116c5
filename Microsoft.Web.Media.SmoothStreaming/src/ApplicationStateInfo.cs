/*
 * Collects playback statistics about one MediaElement, together with buffer levels and manifest
 * data supplied by other code. The constructor starts a thread-pool timer that first fires after
 * one second and then every 500 ms. Each tick schedules a refresh through UIDispatcher, so the
 * element is read on the UI thread. That refresh copies the position, the display size and the
 * manifest end time into properties. Buffer levels arrive separately through OnBufferStatusUpdate.
 * Shutdown stops the timer and drops the element, so any refresh still queued does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.Media.Diagnostics;


namespace Microsoft.Web.Media.SmoothStreaming
{
    class ApplicationStateInfo : IDisposable
    {
        private const string className = "ApplicationStateInfo";
        /// <summary>
        /// Runs on the thread pool and only schedules work; it is null after Shutdown.
        /// </summary>
        private System.Threading.Timer mediaElementTimer;
        private MediaElement mediaElement;
        private Action refreshAction;
        // Used to cache the result of the ManifestVideoBitrateInfo property
        private ManifestBitrateInfo[] manifestVideoBitrateInfo;


        public ApplicationStateInfo(MediaElement mediaElement)
        {
            this.mediaElement = mediaElement;            
            // Built once here, so every timer tick schedules the same delegate.
            refreshAction = new Action(RefreshMediaElementStatsFromUIThread);
            CreateMediaElementTimer();
        }


        public uint AudioBufferLevelMilliseconds { get; set; }        
        public double DisplayHeight { get; private set; }
        public double DisplayWidth { get; private set; }
        public string ErrorMessage { get; set; }


        internal ManifestInfo ManifestInfo { get; set; }

        
        public Uri ManifestUri { get; set; }
        public ManifestBitrateInfo[] ManifestVideoBitrateInfo 
        { 
            get 
            {                
                // The value is cached only after ManifestInfo is set; until then this returns null
                // and tries again on the next read. A ManifestInfo assigned after caching is not
                // reflected.
                if (manifestVideoBitrateInfo == null && ManifestInfo != null)
                {
                    manifestVideoBitrateInfo =
                        ManifestInfo.GetStreamInfoForStreamType(MediaStreamType.Video).ManifestBitrateInfo;
                }
                return manifestVideoBitrateInfo; 
            } 
        }
        public ulong MaxAllowedBitrate { get; set; }
        public ulong MinAllowedBitrate { get; set; }
        /// <summary>
        /// Held in ticks of 100 ns.
        /// </summary>
        public ulong PlaybackPosition { get; private set; }
        public int RebufferCount { get; set; }
        public uint VideoBufferLevelMilliseconds { get; set; }
        public ulong LatestTimestamp { get; private set; }


        public void Dispose()
        {
            Shutdown();
            
            GC.SuppressFinalize(this);
        }


        public void OnBufferStatusUpdate(object sender, BufferStatusUpdateEventArgs args)
        {
            AudioBufferLevelMilliseconds = args.AudioBufferLevelMilliseconds;
            VideoBufferLevelMilliseconds = args.VideoBufferLevelMilliseconds;
        }


        public void Shutdown()
        {
            if (mediaElementTimer != null)
            {
                mediaElementTimer.Dispose();
                mediaElementTimer = null;
            }

            // A refresh already queued on the UI thread sees null and returns without reading the
            // element.
            mediaElement = null;
        }

                        
        private void CreateMediaElementTimer()
        {
            // Any earlier timer is disposed first, so only one timer is ever live.
            if (mediaElementTimer != null)
            {
                mediaElementTimer.Dispose();
                mediaElementTimer = null;
            }

            mediaElementTimer = new System.Threading.Timer(RefreshMediaElementStats, 
                                                           null, 
                                                           new TimeSpan(0, 0, 1), 
                                                           new TimeSpan(0, 0, 0, 0, 500));
        }


        private void RefreshMediaElementStats(object notUsed)
        {
            UIDispatcher.Schedule(refreshAction);            
        }


        private void RefreshMediaElementStatsFromUIThread()
        {
            if (mediaElement == null)
            {
                return;
            }

            // Converts seconds to ticks; for example, a position of 2.5 s gives 25,000,000.
            PlaybackPosition = (ulong)(mediaElement.Position.TotalSeconds * TimeSpan.TicksPerSecond);

            DisplayHeight = mediaElement.ActualHeight;
            DisplayWidth = mediaElement.ActualWidth;

            if (ManifestInfo != null)
            {
                LatestTimestamp = ManifestInfo.EndTime;
            }
        }
    }
}
