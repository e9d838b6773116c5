using System;
using System.Windows;

namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// Runs work on the UI thread, where the media element may be touched.
    /// </summary>
    internal static class UIDispatcher
    {
        public static void Schedule(Action action)
        {
            Deployment.Current.Dispatcher.BeginInvoke(action);
        }
    }
}
