using System;
using System.Windows.Media;

namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// What the manifest says of the presentation. A plain holder: its creator fills it.
    /// </summary>
    internal class ManifestInfo
    {
        public ManifestInfo(bool isLive, ulong endTime, params StreamInfo[] streams)
        {
            this.IsLive = isLive;
            this.EndTime = endTime;
            this.Streams = streams;
        }

        /// <summary>
        /// Gets or sets the end of the last announced fragment, in 100 ns units.
        /// </summary>
        public ulong EndTime { get; set; }
        public bool IsLive { get; set; }
        public StreamInfo[] Streams { get; set; }

        /// <summary>
        /// Returns the first stream of the given type, or null when there is none.
        /// </summary>
        public StreamInfo GetStreamInfoForStreamType(MediaStreamType streamType)
        {
            return Array.Find(Streams, stream => stream.StreamType == streamType);
        }
    }

    /// <summary>
    /// One stream of the manifest with the bitrates it is offered at.
    /// </summary>
    internal class StreamInfo
    {
        public StreamInfo(MediaStreamType streamType, params ManifestBitrateInfo[] manifestBitrateInfo)
        {
            this.StreamType = streamType;
            this.ManifestBitrateInfo = manifestBitrateInfo;
        }

        public ManifestBitrateInfo[] ManifestBitrateInfo { get; set; }
        public MediaStreamType StreamType { get; set; }
    }

    internal class ManifestBitrateInfo
    {
        public ManifestBitrateInfo(ulong bitrate)
        {
            this.Bitrate = bitrate;
        }

        /// <summary>
        /// Gets or sets the bitrate in bits per second.
        /// </summary>
        public ulong Bitrate { get; set; }
    }
}
