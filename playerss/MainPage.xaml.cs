/*
 * Hosts a video player whose VideoController is taken from the DataContext of LayoutRoot once
 * InitializeComponent has run. Setting VideoUrl chooses an item type from the URL and plays it.
 * MediaEnded then stops the adapter and rewinds to the start position. AutoPlay feeds the
 * controller's flag, while the theme color properties only hold strings.
 */
namespace playerss {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using SLMedia.SmoothStreaming;
    using SLMedia.Video;

    public partial class MainPage:UserControl {
        private VideoController vc;
        private string videoUrl;
        private string themeColorOne;
        private string themeColorTwo;
        private string autoPlay;

        public MainPage() {
            InitializeComponent();

            this.vc = LayoutRoot.DataContext as VideoController;
        }

        public string VideoUrl {
            get {
                return this.videoUrl;
            }
            set {
                this.videoUrl = value;
                // This test runs before the file extension checks and matches anywhere in the URL:
                // "clip.ism" becomes the source "clip.ism/manifest". A URL matching none of these,
                // including an empty one, plays nothing.
                if(this.videoUrl.Contains(".ism")) {
                    this.vc.PlayItem(new SmoothVideoItem {Source = this.videoUrl+"/manifest"});
                    this.vc.VideoAdapter.MediaEnded += this.VideoAdapter_MediaEnded;
                } else if(this.videoUrl.Contains(".wmv") || this.videoUrl.Contains(".mov") || this.videoUrl.Contains(".mp4")) {
                    this.vc.PlayItem(new VideoItem {Source = this.videoUrl});
                    this.vc.VideoAdapter.MediaEnded += this.VideoAdapter_MediaEnded;
                }
            }
        }

        public string ThemeColorOne {
            get {
                return this.themeColorOne;
            }
            set {
                // A null value leaves the stored color unchanged.
                if(value!=null) {
                    this.themeColorOne = value;
                }
            }
        }

        public string ThemeColorTwo {
            get {
                return this.themeColorTwo;
            }
            set {
                if(value!=null) {
                    this.themeColorTwo = value;
                }
            }
        }

        public string AutoPlay {
            get {
                return this.autoPlay;
            }
            set {
                this.autoPlay = value;
                bool parsed;
                // TryParse ignores case, so "True" turns autoplay on, while "yes", null or an
                // empty string turns it off.
                this.vc.AutoPlay = bool.TryParse(this.autoPlay, out parsed) && parsed;
            }
        }

        private void VideoAdapter_MediaEnded(object sender, RoutedEventArgs e) {
            this.vc.VideoAdapter.Stop();
            this.vc.Position = this.vc.Start;
        }
    }
}
