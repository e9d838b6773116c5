/*
 * Holds one download's shared state: URL, request headers, timing, timeout schedule, HTTP request,
 * response and stream, and the received bytes.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;

namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// Derives from EventArgs so the same object can be passed as the argument of
    /// DownloadStateChange.
    /// </summary>
    internal class DownloadStateInfo : EventArgs
    {
        #region Public Properties

        public long BytesReceived { get; set; }
        public long ContentLength { get; set; }
        public DateTime DownloadEndTime { get; set; }
        public DownloadManager DownloadManager { get; set; }
        public DownloadStage DownloadStage { get; set; }
        public DateTime DownloadStartTime { get; set; }
        public IDictionary<string, string> HttpRequestHeaders { get; set; }
        public HttpWebRequest HttpWebRequest { get; set; }
        public HttpWebResponse HttpWebResponse { get; set; }
        public DateTime NextTimeout { get; set; }
        /// <summary>
        /// Only the first BytesReceived bytes hold data; a 1000-byte response with no content
        /// length leaves a 4096-byte array.
        /// </summary>
        public byte[] RawData { get; set; }
        public Stream ResponseStream { get; set; }
        /// <summary>
        /// Index into Timeouts of the deadline now held in NextTimeout.
        /// </summary>
        public int TimeoutIndex { get; set; }
        public TimeSpan[] Timeouts { get; set; }
        public string Url { get; set; }

        #endregion

        #region Constructor Methods

        //  constructor - create a structure to schedule a download
        public DownloadStateInfo(string url, DateTime startTime, TimeSpan[] timeouts)
        {
            this.Url = url;
            this.DownloadStartTime = startTime;
            this.DownloadStage = DownloadStage.Scheduled;
            this.TimeoutIndex = 0;
            this.Timeouts = timeouts;
            // MaxValue means no deadline is set.
            this.NextTimeout = DateTime.MaxValue;
        }

        //  constructor - intended to create an instance for DownloadStateChange events
        public DownloadStateInfo()
        {
        }

        #endregion Constructor Methods
    }
}
