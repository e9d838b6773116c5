/*
 * Base class for bitrate heuristics in which every hook is virtual with a no-op or empty default,
 * so subclasses override only the reports and decisions they use. The shown subclasses set
 * applicationStateInfo in their constructors.
 */
using System;
using Microsoft.Web.Media.Diagnostics;

namespace Microsoft.Web.Media.SmoothStreaming
{
    internal abstract class IHeuristicsModule
    {
        protected ApplicationStateInfo applicationStateInfo;
        public string ModuleName { get; protected set; }

        #region Reporting Functions

        /// <summary>
        /// Null means no restriction on which bitrates may be used.
        /// </summary>
        public virtual ulong[] GetEligibleBitrates(MediaChunk mediaChunk, ulong[] allPossibleBitrates)
        {
            // default implementation
            return null;
        }

        public virtual void ReportChosenBitrate(ulong bitrate)
        {
            // default implementation
        }

        public virtual void ReportDownloadComplete(MediaChunk mediaChunk, DateTime downloadStartTime, DateTime downloadEndTime)
        {
            // default implementation
        }

        public virtual void ReportDownloadError(MediaChunk mediaChunk)
        {
            // default implementation
        }

        public virtual void ReportParseError(MediaChunk mediaChunk)
        {
            // default implementation
        }

        public virtual void ReportTimeout(MediaChunk mediaChunk)
        {
            // default implementation
        }

        public virtual void Shutdown()
        {
            // default implementation
        }

        /// <summary>
        /// 0 means no preference; the combined module replaces a 0 with the other module's value,
        /// or with the first entry when both give 0.
        /// </summary>
        public virtual ulong SuggestBitrateForChunk(MediaChunk mediaChunk, ulong lastBitrate, ulong[] bitrateSelection)
        {
            // default implementation
            return 0;
        }

        #endregion

    }
}
