namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// This is the info about a fragment.
    /// </summary>    
    public struct FragmentInfo
    {
        #region public Properties
        /// <summary>
        /// Gets or sets the duration of the fragment in 10MHZ 
        /// </summary>
        public ulong Duration
        {
            // One unit is 100 ns, so a two second fragment has a Duration of 20,000,000.
            get;
            set;
        }


        /// <summary>
        /// Gets or sets the start timestamp of the fragment in 10MHZ.
        /// </summary>
        public ulong StartTime
        {
            get;
            set;
        }
        #endregion
    }
}
