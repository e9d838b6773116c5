using System;

namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// This class adds the chunk and the seek flag to the base download state; the timing fields
    /// are set in its constructor.
    /// </summary>
    internal class MediaChunkDownloadStateInfo : DownloadStateInfo
    {
        /// <summary>
        /// Initializes a new instance of the MediaChunkDownloadStateInfo class.
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="startTime">DateTime of download start</param>
        /// <param name="timeouts">Timeout intervals</param>
        /// <param name="chunk">MediaChunk object associated with this download</param>
        /// <param name="isSeekChunk">Flag whether this chunk is from a seek</param>
        public MediaChunkDownloadStateInfo(string url, DateTime startTime, TimeSpan[] timeouts, MediaChunk chunk, bool isSeekChunk)
        {
            Url = url;
            // Every new download starts in the Scheduled stage with the first timeout interval and
            // no deadline armed; MaxValue for NextTimeout means no timeout can fire until one is
            // set.
            this.DownloadStage = DownloadStage.Scheduled;
            DownloadStartTime = startTime;
            TimeoutIndex = 0;
            Timeouts = timeouts;
            NextTimeout = System.DateTime.MaxValue;
            Chunk = chunk;
            IsSeekChunk = isSeekChunk;
        }

        #region Public Properties

        /// <summary>
        /// Gets or sets the MediaChunk object associated with this download.
        /// </summary>
        public MediaChunk Chunk
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a flag indicating whether the chunk is from a seek operation.
        /// </summary>
        public bool IsSeekChunk
        {
            get;
            set; 
        }

        #endregion
    }
}
