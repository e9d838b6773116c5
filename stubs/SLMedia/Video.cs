// Stand-in for the SLMedia player library's SLMedia.Video: the controller loads an item's Source into
// its adapter as a media element would and keeps the play state. No renderer runs here, so nothing
// advances the position and the host says when playback reached the end.
using System;
using System.Windows;

namespace SLMedia.Video
{
    public class VideoItem
    {
        public string Source { get; set; }
    }

    public class VideoAdapter
    {
        public event RoutedEventHandler MediaEnded;

        public bool IsPlaying { get; private set; }
        public TimeSpan Position { get; set; }
        public Uri Source { get; set; }

        public void Play()
        {
            IsPlaying = true;
        }

        /// <summary>
        /// Stops playback and goes back to the start.
        /// </summary>
        public void Stop()
        {
            IsPlaying = false;
            Position = TimeSpan.Zero;
        }

        /// <summary>
        /// Called by the host: playback reached the end of media that lasts duration.
        /// </summary>
        public void ReportMediaEnded(TimeSpan duration)
        {
            Position = duration;
            if (MediaEnded != null)
            {
                MediaEnded(this, new RoutedEventArgs());
            }
        }
    }

    public class VideoController
    {
        public VideoController()
        {
            VideoAdapter = new VideoAdapter();
        }

        public bool AutoPlay { get; set; }
        public VideoItem CurrentItem { get; private set; }
        public VideoAdapter VideoAdapter { get; private set; }

        public TimeSpan Position
        {
            get { return VideoAdapter.Position; }
            set { VideoAdapter.Position = value; }
        }

        // Where the loaded media starts.
        public TimeSpan Start
        {
            get { return TimeSpan.Zero; }
        }

        /// <summary>
        /// Loads the item's Source (a malformed URL throws) and plays it when AutoPlay is set.
        /// </summary>
        public void PlayItem(VideoItem item)
        {
            VideoAdapter.Source = new Uri(item.Source);
            CurrentItem = item;
            if (AutoPlay)
            {
                VideoAdapter.Play();
            }
        }
    }
}
