namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// The stages a download goes through, each reported by DownloadManager.DownloadStateChange.
    /// </summary>
    internal enum DownloadStage
    {
        Scheduled,
        StartDownload,
        ReadResponse,
        Complete,
        Error,
        Cancel,
        Timeout
    }
}
