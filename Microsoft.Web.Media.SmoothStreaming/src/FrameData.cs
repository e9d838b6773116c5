using System;


namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// This class holds data that indicates the frame offset
    /// and its properties.
    /// </summary>
    class FrameData
    {
        #region C'Tor/D'Tor
        /// <summary>
        /// StartOffset is measured in the same unit as the chunk's Size, and Timestamp uses the
        /// chunk's StartTime time base. MediaChunk derives its remaining size and duration from
        /// both.
        /// </summary>
        public FrameData(UInt64 timestamp, uint startOffset, uint frameSize, String sampleIdentifier)
        {
            Timestamp = timestamp;
            StartOffset = startOffset;
            FrameSize = frameSize;
            DrmSampleIdentifier = sampleIdentifier;
        }
        #endregion

        #region public Properties
        // Used only in protected video content.
        public String DrmSampleIdentifier { get; private set; }
        public UInt32 FrameSize { get; private set; }
        public UInt32 StartOffset { get; private set; }
        public UInt64 Timestamp { get; private set; }
        #endregion
    }
}
