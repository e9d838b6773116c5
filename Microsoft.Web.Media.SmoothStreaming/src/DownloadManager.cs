/*
 * Runs one background worker thread that starts queued HTTP GET downloads once their start time
 * arrives, drives each through asynchronous response and read callbacks, and watches per-download
 * timeout deadlines. Callers queue DownloadStateInfo objects through ScheduleDownload into
 * downloadsToProcess and set the wake-up event. The worker moves due items into
 * downloadsInProgress and calls StartDownload, whose BeginGetResponse leads to ResponseCallBack
 * and then a chain of ReadResponseDataCallback calls that fill RawData. Stage changes are
 * published through DownloadStateChange, and ReportDownloadStateChange drops cancelled, completed
 * or failed items from the in-progress list. Each DownloadStateInfo is the lock for its own stage
 * and HTTP objects, and each list is locked on itself.
 */
using System;
using System.Net;
using System.Threading;
using System.IO;
using System.Collections.Generic;

using Microsoft.Web.Media.Diagnostics;

namespace Microsoft.Web.Media.SmoothStreaming
{
    /// <summary>
    /// Each instance owns one thread, started by the constructor, that keeps running until Shutdown
    /// or Dispose clears running and wakes it.
    /// </summary>
    internal class DownloadManager : IDisposable
    {
        #region Private Variables

        private const string className = "DownloadManager";
        /// <summary>
        /// Size of each BeginRead chunk, and the buffer size used when the response reports no
        /// positive content length.
        /// </summary>
        private const int defaultReadSize = 4096;

        /// <summary>
        /// Downloads handed to StartDownload that have not reached Cancel, Complete or Error; the
        /// worker scans it for timeouts, and CancelDownload and ReportDownloadStateChange remove
        /// items from it.
        /// </summary>
        private List<DownloadStateInfo> downloadsInProgress;
        /// <summary>
        /// Downloads queued by ScheduleDownload that have not started yet; the worker moves an item
        /// out once its DownloadStartTime is less than 10 ms away.
        /// </summary>
        private List<DownloadStateInfo> downloadsToProcess;
        /// <summary>
        /// Cleared by Shutdown; the worker tests it before each pass and again right after each
        /// wait.
        /// </summary>
        private bool running;
        private Thread workerThread;
        /// <summary>
        /// Manual-reset, so it stays signaled until the worker resets it, which it does only when
        /// downloadsToProcess is empty; Shutdown sets it so a pending wait returns at once.
        /// </summary>
        private ManualResetEvent workerThreadWakeUpEvent;

        #endregion

        #region Constructor and Dispose Methods

        //  constructor
        public DownloadManager()
        {
            // Set before the thread starts, so the worker loop's first test of running passes.
            running = true;

            workerThreadWakeUpEvent = new ManualResetEvent(false);
            downloadsToProcess = new List<DownloadStateInfo>();
            downloadsInProgress = new List<DownloadStateInfo>();

            // With nothing queued, the worker's first wait uses -1, an unbounded wait that ends
            // when ScheduleDownload or Shutdown sets the event.
            workerThread = new Thread(WorkerThread);
            workerThread.Start();
        }

        //  Dispose method
        public void Dispose()
        {
            // Shutdown returns early once running is false, so a second Dispose does no further
            // work.
            Shutdown();
            GC.SuppressFinalize(this);
        }

        #endregion Constructor and Dispose Methods

        #region DownloadManager events

        /// <summary>
        /// Raised when an item is scheduled, after StartDownload, and from
        /// ReportDownloadStateChange for Timeout, Error, Complete and Cancel; handlers run on the
        /// scheduling caller's thread, the worker thread or whichever thread runs an asynchronous
        /// callback.
        /// </summary>
        public event EventHandler<DownloadStateInfo> DownloadStateChange;

        #endregion DownloadManager events

        #region Public Methods

        /// <summary>
        /// Each list is emptied under its own lock and its items are then cancelled one at a time
        /// with the event raised for each.
        /// </summary>
        public void CancelAllDownloads()
        {
            CancelDownloads(downloadsInProgress);
            CancelDownloads(downloadsToProcess);
        }

        /// <summary>
        /// Marks the item Cancel under its own lock, then aborts the request and closes the
        /// response and stream; ResponseCallBack, ReadResponseDataCallback and StartDownload test
        /// the stage under the same lock and stop when they see Cancel.
        /// </summary>
        public void CancelDownload(DownloadStateInfo downloadStateInfo, bool raiseEvent)
        {
            string errorMessage = null;

            Tracing.TraceFunctionEntry(className, "CancelDownload", TraceArea.DownloadManager);

            // Holding the item's lock makes the stage change and teardown one step relative to the
            // callbacks, which cannot begin their own work on this item until it is released.
            lock (downloadStateInfo)
            {
                Tracing.TraceFunctionEntry(className, "CancelDownload", TraceArea.DownloadManager);
                downloadStateInfo.DownloadStage = DownloadStage.Cancel;

                //  Handle an abort - close any session if needed.
                try
                {
                    if (downloadStateInfo.HttpWebRequest != null)
                    {
                        downloadStateInfo.HttpWebRequest.Abort();
                    }

                    if (downloadStateInfo.HttpWebResponse != null)
                    {
                        downloadStateInfo.HttpWebResponse.Close();
                    }

                    if (downloadStateInfo.ResponseStream != null)
                    {
                        downloadStateInfo.ResponseStream.Close();
                    }
                }
                catch (IOException ioExc)
                {
                    // Failures while tearing down are only traced as a warning below; the item
                    // still leaves both lists and the event may still be raised.
                    errorMessage = ioExc.Message;
                }
                catch (WebException wExc)
                {
                    errorMessage = wExc.Message;
                }
                catch (NotSupportedException nsExc)
                {
                    errorMessage = nsExc.Message;
                }
                catch (ArgumentNullException argNullExc)
                {
                    errorMessage = argNullExc.Message;
                }
                catch (ArgumentException argExc)
                {
                    errorMessage = argExc.Message;
                }
                catch (System.Security.SecurityException secExc)
                {
                    errorMessage = secExc.Message;
                }
                catch (ProtocolViolationException protExc)
                {
                    errorMessage = protExc.Message;
                }
                catch (InvalidOperationException invOpExc)
                {
                    errorMessage = invOpExc.Message;
                }

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Tracing.Trace(className,
                                  "CancelDownload",
                                  TraceArea.DownloadManager,
                                  TraceLevel.Warning,
                                  "Caught exception trying to abort a web request: {0}", errorMessage);
                }
            }

            // List removal happens after the item lock is released; when called from
            // CancelDownloads the item was already cleared from its list, so Contains is false
            // here.
            lock (downloadsToProcess)
            {
                if (downloadsToProcess.Contains(downloadStateInfo))
                {
                    downloadsToProcess.Remove(downloadStateInfo);
                }
            }

            lock (downloadsInProgress)
            {
                if (downloadsInProgress.Contains(downloadStateInfo))
                {
                    downloadsInProgress.Remove(downloadStateInfo);
                }
            }

            // With raiseEvent false the cancel is silent; with true, ReportDownloadStateChange
            // raises the event and tries the in-progress removal again, which does nothing for an
            // item no longer present.
            if (raiseEvent)
            {
                ReportDownloadStateChange(downloadStateInfo);
            }

            Tracing.TraceFunctionExit(className, "CancelDownload", TraceArea.DownloadManager);
        }

        /// <summary>
        /// Cancels only started downloads, leaving queued ones to start when due.
        /// </summary>
        public void CancelDownloadsInProgress()
        {
            CancelDownloads(downloadsInProgress);
        }

        /// <summary>
        /// Cancels only queued downloads; downloads already started keep running.
        /// </summary>
        public void CancelScheduledDownloads()
        {
            CancelDownloads(downloadsToProcess);
        }

        /// <summary>
        /// Queues an existing state object as it is, so its DownloadStartTime decides when the
        /// worker starts it and its Timeouts decide the deadlines.
        /// </summary>
        public void ScheduleDownload(DownloadStateInfo downloadStateInfo)
        {
            Tracing.TraceFunctionEntry(className, "ScheduleDownload", TraceArea.DownloadManager);

            lock (downloadsToProcess)
            {
                downloadsToProcess.Add(downloadStateInfo);
                // Setting the event inside the same lock the worker holds when it resets the event
                // on an empty queue means an add can never be followed by a reset that hides it.
                workerThreadWakeUpEvent.Set();
            }

            // Raised after the queue lock is released, so handlers do not run while holding it; an
            // item built by the three-argument constructor is still in the Scheduled stage here.
            if (DownloadStateChange != null)
            {
                DownloadStateChange(this, downloadStateInfo);
            }

            Tracing.TraceFunctionExit(className, "ScheduleDownload", TraceArea.DownloadManager);
        }

        /// <summary>
        /// Returns the new state object so the caller can cancel it or match it against later
        /// events; a startTime 2 s ahead gives the worker a wait of about 2000 ms before starting
        /// it.
        /// </summary>
        public DownloadStateInfo ScheduleDownload(string url, DateTime startTime, TimeSpan[] timeouts)
        {
            Tracing.TraceFunctionEntry(className, "ScheduleDownload", TraceArea.DownloadManager);

            DownloadStateInfo downloadStateInfo = new DownloadStateInfo(url, startTime, timeouts);
            ScheduleDownload(downloadStateInfo);

            Tracing.TraceFunctionExit(className, "ScheduleDownload", TraceArea.DownloadManager);

            return downloadStateInfo;
        }

        /// <summary>
        /// A start time of now is within the worker's 10 ms margin on its next pass, so the
        /// download starts as soon as the worker wakes.
        /// </summary>
        public DownloadStateInfo ScheduleDownload(string url, TimeSpan[] timeouts)
        {
            return ScheduleDownload(url, DateTime.Now, timeouts);
        }

        /// <summary>
        /// Order matters: cancel everything (raising events), clear running, wake the worker, wait
        /// for it to exit, then close the event it waits on.
        /// </summary>
        public void Shutdown()
        {
            Tracing.TraceFunctionEntry(className, "Shutdown", TraceArea.DownloadManager);

            // Later calls after the first one end here, including the one made by Dispose after an
            // explicit Shutdown.
            if (!running)
            {
                return;
            }

            CancelAllDownloads();

            // Cleared before the event is set, so the woken worker sees false right after WaitOne
            // and returns.
            running = false;

            if (workerThreadWakeUpEvent != null)
            {
                workerThreadWakeUpEvent.Set();

                //  Let the worker finish its pass before its wake up event goes away
                if (workerThread != Thread.CurrentThread)
                {
                    // Skipped when Shutdown runs on the worker thread itself, such as from a
                    // DownloadStateChange handler raised there, since a thread joining itself
                    // would block forever.
                    workerThread.Join();
                }

                // Closed only after the worker has exited, when Shutdown was called from another
                // thread.
                workerThreadWakeUpEvent.Close();
                workerThreadWakeUpEvent = null;
            }

            Tracing.TraceFunctionExit(className, "Shutdown", TraceArea.DownloadManager);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Raises the event first, so handlers still see a finished item in downloadsInProgress,
        /// then removes it if its stage is Cancel, Complete or Error; Timeout and other stages keep
        /// it in the list so the worker keeps checking its later deadlines.
        /// </summary>
        internal void ReportDownloadStateChange(DownloadStateInfo downloadStateInfo)
        {
            Tracing.TraceFunctionEntry(className, "ReportDownloadStateChange", TraceArea.DownloadManager);

            if (DownloadStateChange != null)
            {
                DownloadStateChange(this, downloadStateInfo);
            }

            lock (downloadsInProgress)
            {
                if (downloadStateInfo.DownloadStage == DownloadStage.Cancel ||
                    downloadStateInfo.DownloadStage == DownloadStage.Complete ||
                    downloadStateInfo.DownloadStage == DownloadStage.Error)
                {
                    // The inner lock is on the monitor already held by the outer lock; monitors
                    // are reentrant, so this does not block.
                    lock (downloadsInProgress)
                    {
                        downloadsInProgress.Remove(downloadStateInfo);
                    }
                }
            }

            Tracing.TraceFunctionExit(className, "ReportDownloadStateChange", TraceArea.DownloadManager);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Completes one asynchronous read, grows RawData if the stream reports more bytes
        /// remaining, and issues the next read at offset BytesReceived; once nothing is left to
        /// read it records the end time, closes stream and response, marks Complete and reports.
        /// Static, so it reaches the manager through the DownloadManager property set in
        /// StartDownload.
        /// </summary>
        private static void ReadResponseDataCallback(IAsyncResult asynchronousResult)
        {
            Tracing.TraceFunctionEntry(className, "ReadResponseDataCallback", TraceArea.DownloadManager);

            string errorMessage = null;
            DownloadStateInfo downloadStateInfo = null;
            // Stays 0 unless another read is needed; 0 after the locked block means the data is
            // finished.
            int bytesToRead = 0;
            long extraBytes = 0;
            long extraBytesNeeded = 0;

            try
            {
                downloadStateInfo = asynchronousResult.AsyncState as DownloadStateInfo;

                // CancelDownload sets the stage and closes the stream under this same lock, so a
                // cancelled item is seen here before EndRead touches a closed stream.
                lock (downloadStateInfo)
                {
                    if (downloadStateInfo.DownloadStage == DownloadStage.Cancel ||
                        downloadStateInfo.DownloadStage == DownloadStage.Error)
                    {
                        Tracing.TraceFunctionExit(className, "ReadResponseDataCallback", TraceArea.DownloadManager);
                        return;
                    }

                    //  get a chunk of data
                    int bytesRead = downloadStateInfo.ResponseStream.EndRead(asynchronousResult);

                    // A read of 0 bytes means end of stream, leaving bytesToRead at 0 so the
                    // cleanup below runs.
                    if (bytesRead > 0)
                    {
                        // Set up next buffer pass if needed.
                        if (downloadStateInfo.ResponseStream.Position < downloadStateInfo.ResponseStream.Length)
                        {
                            //  extra bytes may be needed since some web servers do not set the content length
                            extraBytes = downloadStateInfo.ResponseStream.Length - downloadStateInfo.ResponseStream.Position;
                            // Example: BytesReceived 0, bytesRead 4096, Length 10000, Position
                            // 4096 give extraBytes 5904 and extraBytesNeeded 10000; a 4096-byte
                            // RawData from a response with no content length is then grown to
                            // 10000, and the next read asks for min(5904, 4096) = 4096 bytes at
                            // offset 4096.
                            extraBytesNeeded = downloadStateInfo.BytesReceived + bytesRead + extraBytes;

                            if (extraBytesNeeded > downloadStateInfo.RawData.Length)
                            {
                                //  Resize the buffer to accommodate the total size we just computed
                                byte[] tmpBuffer = downloadStateInfo.RawData;
                                // Array.Resize allocates a new array and copies the existing
                                // bytes, which is why the result is assigned back to RawData.
                                Array.Resize<byte>(ref tmpBuffer, (int)extraBytesNeeded);
                                downloadStateInfo.RawData = tmpBuffer;
                            }

                            downloadStateInfo.BytesReceived += bytesRead;

                            // Reads stay capped at 4096 bytes even when more remain, so each
                            // callback handles at most one chunk.
                            bytesToRead = (int)Math.Min(extraBytes, defaultReadSize);
                        }
                        else
                        {
                            // Position has reached Length, so this was the last chunk and
                            // bytesToRead stays 0.
                            downloadStateInfo.BytesReceived += bytesRead;
                        }
                    }

                    //  Cleanup if all data has been read in
                    if (bytesToRead == 0)
                    {
                        // Stream and response are closed while still holding the item lock, before
                        // Complete is set below.
                        downloadStateInfo.DownloadEndTime = DateTime.Now;
                        downloadStateInfo.ResponseStream.Close();
                        downloadStateInfo.HttpWebResponse.Close();
                    }
                }

                // The next read is issued after the item lock is released; its completion calls
                // this method again with the same state object.
                if (bytesToRead > 0)
                {
                    // Offset BytesReceived appends the next chunk after the data already stored in
                    // RawData.
                    downloadStateInfo.ResponseStream.BeginRead(downloadStateInfo.RawData,
                                                               (int)downloadStateInfo.BytesReceived,
                                                               bytesToRead,
                                                               ReadResponseDataCallback,
                                                               downloadStateInfo);
                }
            }
            catch (IOException ioExc)
            {
                // Any caught failure leads to the Error block below, which closes the stream and
                // response and reports the item so it leaves downloadsInProgress.
                errorMessage = ioExc.Message;
            }
            catch (WebException wExc)
            {
                errorMessage = wExc.Message;
            }
            catch (NotSupportedException nsExc)
            {
                errorMessage = nsExc.Message;
            }
            catch (ArgumentNullException argNullExc)
            {
                errorMessage = argNullExc.Message;
            }
            catch (ArgumentException argExc)
            {
                errorMessage = argExc.Message;
            }
            catch (System.Security.SecurityException secExc)
            {
                errorMessage = secExc.Message;
            }
            catch (ProtocolViolationException protExc)
            {
                errorMessage = protExc.Message;
            }
            catch (InvalidOperationException invOpExc)
            {
                errorMessage = invOpExc.Message;
            }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                Tracing.Trace(className,
                              "ReadResponseDataCallback",
                              TraceArea.DownloadManager,
                              TraceLevel.Error,
                              "Caught exception {0} trying to read response data", errorMessage);

                downloadStateInfo.ResponseStream.Close();
                downloadStateInfo.HttpWebResponse.Close();
                downloadStateInfo.DownloadStage = DownloadStage.Error;
                downloadStateInfo.DownloadManager.ReportDownloadStateChange(downloadStateInfo);
            }
            else if (bytesToRead == 0 && downloadStateInfo != null && downloadStateInfo.DownloadManager != null)
            {
                #region Call DownloadManager

                // Complete is tested and set under the item lock but reported outside it, so it is
                // reported at most once per item even if this point is reached more than once, and
                // handlers run without the lock held.
                bool reportChange = false;

                lock (downloadStateInfo)
                {
                    //  There could be multiple state changes, so first determine
                    //  if the state has previously been completed.
                    if (downloadStateInfo.DownloadStage != DownloadStage.Complete)
                    {
                        reportChange = true;
                        downloadStateInfo.DownloadStage = DownloadStage.Complete;
                    }
                }

                if (reportChange)
                {
                    downloadStateInfo.DownloadManager.ReportDownloadStateChange(downloadStateInfo);
                }

                #endregion Call DownloadManager
            }

            Tracing.TraceFunctionExit(className, "ReadResponseDataCallback", TraceArea.DownloadManager);
        }

        /// <summary>
        /// Ends the asynchronous GetResponse; on 200 OK it stores the response stream, sizes
        /// RawData and starts the first read, and on any other status it marks Error and reports.
        /// Example: ContentLength 1500 gives a 1500-byte RawData and one 1500-byte read;
        /// ContentLength 0 or -1 gives a 4096-byte RawData.
        /// </summary>
        private static void ResponseCallBack(IAsyncResult asynchronousResult)
        {
            Tracing.TraceFunctionEntry(className, "ResponseCallBack", TraceArea.DownloadManager);

            DownloadStateInfo downloadStateInfo = null;
            string errorMessage = null;
            int bytesToRead = 0;

            try
            {
                downloadStateInfo = asynchronousResult.AsyncState as DownloadStateInfo;

                // A download cancelled or failed before its response arrived stops here without
                // touching the request.
                lock (downloadStateInfo)
                {
                    if (downloadStateInfo.DownloadStage == DownloadStage.Cancel ||
                        downloadStateInfo.DownloadStage == DownloadStage.Error)
                    {
                        Tracing.TraceFunctionExit(className, "ResponseCallBack", TraceArea.DownloadManager);
                        return;
                    }

                    // Set before EndGetResponse, so a failure there still reaches the catch path,
                    // which overwrites this with Error.
                    downloadStateInfo.DownloadStage = DownloadStage.ReadResponse;

                    // EndGetResponse may throw WebException for a failed request; the catch below
                    // turns that into Error, with HttpWebResponse left null.
                    downloadStateInfo.HttpWebResponse = (HttpWebResponse)downloadStateInfo.HttpWebRequest.EndGetResponse(asynchronousResult);

                    if (downloadStateInfo.HttpWebResponse.StatusCode == HttpStatusCode.OK)
                    {
                        //  Get a stream of the file.
                        downloadStateInfo.ResponseStream = downloadStateInfo.HttpWebResponse.GetResponseStream();

                        //  get the number of bytes (this could be zero)
                        downloadStateInfo.ContentLength = downloadStateInfo.HttpWebResponse.ContentLength;

                        //  Allocate space to store the data
                        if (downloadStateInfo.ContentLength > 0)
                        {
                            downloadStateInfo.RawData = new byte[downloadStateInfo.ContentLength];
                        }
                        else
                        {
                            downloadStateInfo.RawData = new byte[defaultReadSize];
                        }

                        // On OK, RawData is at least one byte long, so bytesToRead is always
                        // positive and the else branch below runs only for a non-OK status.
                        bytesToRead = Math.Min(defaultReadSize, downloadStateInfo.RawData.Length);
                    }
                    else
                    {
                        // A non-OK status skips reading; the response is closed and reported as
                        // Error below.
                        bytesToRead = 0;
                        downloadStateInfo.DownloadStage = DownloadStage.Error;
                    }
                }

                if (bytesToRead > 0)
                {
                    downloadStateInfo.ResponseStream.BeginRead(downloadStateInfo.RawData, 0, bytesToRead, ReadResponseDataCallback, downloadStateInfo);
                }
                else
                {
                    // Reached only for a non-OK status, so HttpWebResponse is set and its status
                    // can be traced.
                    Tracing.Trace(className,
                              "ResponseCallBack",
                              TraceArea.DownloadManager,
                              TraceLevel.Error,
                              "Error in http response: {0} - {1}", downloadStateInfo.HttpWebResponse.StatusCode, downloadStateInfo.HttpWebResponse.StatusDescription);

                    downloadStateInfo.HttpWebResponse.Close();
                    downloadStateInfo.DownloadStage = DownloadStage.Error;
                    downloadStateInfo.DownloadManager.ReportDownloadStateChange(downloadStateInfo);
                }
            }
            catch (IOException ioExc)
            {
                errorMessage = ioExc.Message;
            }
            catch (WebException wExc)
            {
                errorMessage = wExc.Message;
            }
            catch (NotSupportedException nsExc)
            {
                errorMessage = nsExc.Message;
            }
            catch (ArgumentNullException argNullExc)
            {
                errorMessage = argNullExc.Message;
            }
            catch (ArgumentException argExc)
            {
                errorMessage = argExc.Message;
            }
            catch (System.Security.SecurityException secExc)
            {
                errorMessage = secExc.Message;
            }
            catch (ProtocolViolationException protExc)
            {
                errorMessage = protExc.Message;
            }
            catch (InvalidOperationException invOpExc)
            {
                errorMessage = invOpExc.Message;
            }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                Tracing.Trace(className,
                              "ResponseCallBack",
                              TraceArea.DownloadManager,
                              TraceLevel.Error,
                              "Error '{0}' trying to download URL {1}",
                              errorMessage,
                              downloadStateInfo.Url);

                // HttpWebResponse is null when EndGetResponse itself threw, so it is closed only
                // if present.
                if (downloadStateInfo.HttpWebResponse != null)
                {
                    downloadStateInfo.HttpWebResponse.Close();
                }

                downloadStateInfo.DownloadStage = DownloadStage.Error;
                downloadStateInfo.DownloadManager.ReportDownloadStateChange(downloadStateInfo);
            }

            Tracing.TraceFunctionExit(className, "ResponseCallBack", TraceArea.DownloadManager);
        }

        //  Copy the list to avoid holding the lock too long
        private void CancelDownloads(List<DownloadStateInfo> listOfDownloads)
        {
            Tracing.TraceFunctionEntry(className, "CancelDownloads", TraceArea.DownloadManager);

            DownloadStateInfo[] tmpList = null;

            lock (listOfDownloads)
            {
                tmpList = listOfDownloads.ToArray();
                // Clearing while still holding the lock means items added afterwards are not
                // cancelled; each copied item is then cancelled with the event raised, and its own
                // list removal finds nothing.
                listOfDownloads.Clear();
            }

            if (tmpList == null || tmpList.Length == 0)
            {
                return;
            }

            for (int i = 0; i < tmpList.Length; i++)
            {
                CancelDownload(tmpList[i], true);
            }

            Tracing.TraceFunctionExit(className, "CancelDownloads", TraceArea.DownloadManager);
        }

        /// <summary>
        /// Builds a GET request for the item, copies its non-empty headers, links the item to this
        /// manager, marks it StartDownload with a start time and first deadline, then begins the
        /// asynchronous response. Returns true once BeginGetResponse is issued; false for an empty
        /// URL, an item already cancelled or failed, or a caught exception, the last of which also
        /// marks Error and reports.
        /// </summary>
        private bool StartDownload(DownloadStateInfo downloadStateInfo)
        {
            Tracing.TraceFunctionEntry(className, "StartDownload", TraceArea.DownloadManager);

            bool returnValue = false;
            string errorMessage = null;

            // An empty URL returns false with no stage change and no event.
            if (string.IsNullOrEmpty(downloadStateInfo.Url))
            {
                returnValue = false;
            }
            else
            {
                try
                {
                    lock (downloadStateInfo)
                    {
                        // The item may have been cancelled between leaving the queue and reaching
                        // here; such items are skipped.
                        if (downloadStateInfo.DownloadStage == DownloadStage.Cancel ||
                            downloadStateInfo.DownloadStage == DownloadStage.Error)
                        {
                            Tracing.Trace(className,
                                          "StartDownload",
                                          TraceArea.DownloadManager,
                                          TraceLevel.Debug,
                                          "Unexpected download state: {0}, skipping this download {1}", downloadStateInfo.DownloadStage, downloadStateInfo.Url);

                            returnValue = false;
                            Tracing.TraceFunctionExit(className, "StartDownload", TraceArea.DownloadManager);
                            return returnValue;
                        }

                        //  Create the HttpWebRequest
                        downloadStateInfo.HttpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(downloadStateInfo.Url));
                        downloadStateInfo.HttpWebRequest.Method = "GET";
                        // Asks the platform to buffer the response data; ReadResponseDataCallback
                        // relies on the response stream reporting Length and Position.
                        downloadStateInfo.HttpWebRequest.AllowReadStreamBuffering = true;

                        //  Set any header key value pairs needed on the request
                        if (downloadStateInfo.HttpRequestHeaders != null)
                        {
                            ICollection<string> keyCollection = downloadStateInfo.HttpRequestHeaders.Keys;

                            if (keyCollection != null)
                            {
                                foreach (string key in keyCollection)
                                {
                                    // Empty keys and empty values are both skipped, so no header
                                    // is set to an empty string.
                                    if (!string.IsNullOrEmpty(key))
                                    {
                                        string value = null;

                                        if (downloadStateInfo.HttpRequestHeaders.TryGetValue(key, out value))
                                        {
                                            if (!string.IsNullOrEmpty(value))
                                            {
                                                downloadStateInfo.HttpWebRequest.Headers[key] = value;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        //  set the download manager instance
                        downloadStateInfo.DownloadManager = this;

                        //  At this point, the download is in scheduled or started state
                        downloadStateInfo.DownloadStage = DownloadStage.StartDownload;

                        //  Record the start download date, time
                        downloadStateInfo.DownloadStartTime = DateTime.Now;

                        // The first deadline is DownloadStartTime plus Timeouts[0]; with start T
                        // and Timeouts {5 s, 15 s} NextTimeout becomes T + 5 s, and with null
                        // Timeouts it stays at DateTime.MaxValue, which the worker skips.
                        if (downloadStateInfo.Timeouts != null)
                        {
                            downloadStateInfo.NextTimeout = downloadStateInfo.DownloadStartTime + downloadStateInfo.Timeouts[0];
                        }
                    }

                    // Begun after releasing the item lock; ResponseCallBack takes that lock when
                    // the response arrives.
                    downloadStateInfo.HttpWebRequest.BeginGetResponse(ResponseCallBack, downloadStateInfo);

                    returnValue = true;
                }
                catch (IOException ioExc)
                {
                    errorMessage = ioExc.Message;
                }
                catch (WebException wExc)
                {
                    errorMessage = wExc.Message;
                }
                catch (NotSupportedException nsExc)
                {
                    errorMessage = nsExc.Message;
                }
                catch (ArgumentNullException argNullExc)
                {
                    errorMessage = argNullExc.Message;
                }
                catch (ArgumentException argExc)
                {
                    errorMessage = argExc.Message;
                }
                catch (System.Security.SecurityException secExc)
                {
                    errorMessage = secExc.Message;
                }
                catch (ProtocolViolationException protExc)
                {
                    errorMessage = protExc.Message;
                }
                catch (InvalidOperationException invOpExc)
                {
                    errorMessage = invOpExc.Message;
                }
                catch (UriFormatException uriExc)
                {
                    // Raised by the Uri constructor for a malformed URL.
                    errorMessage = uriExc.Message;
                }

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Tracing.Trace(className,
                                  "StartDownload",
                                  TraceArea.DownloadManager,
                                  TraceLevel.Error,
                                  "Error downloading URL '{0}'.  Error = {1}", downloadStateInfo.Url, errorMessage);

                    lock (downloadStateInfo)
                    {
                        downloadStateInfo.DownloadStage = DownloadStage.Error;
                    }

                    // The Error stage makes ReportDownloadStateChange remove the item from
                    // downloadsInProgress after raising the event.
                    ReportDownloadStateChange(downloadStateInfo);
                }
            }

            Tracing.TraceFunctionExit(className, "StartDownload", TraceArea.DownloadManager);

            return returnValue;
        }

        /// <summary>
        /// Each pass waits until the event is set or the nearest deadline passes, starts queued
        /// items that are due, then checks in-progress items for passed timeout deadlines and
        /// reports them as Timeout. Caught exceptions of the listed types are traced and the loop
        /// continues.
        /// </summary>
        private void WorkerThread()
        {
            Tracing.TraceFunctionEntry(className, "WorkerThread", TraceArea.DownloadManager);

            DateTime nextTimeout = DateTime.Now;
            bool timeoutsSet = false;
            // -1 makes WaitOne wait with no time limit, used when no start time or timeout
            // deadline is pending.
            int sleepTime = -1;
            string errorMessage = null;
            List<DownloadStateInfo> downloadsToBeStarted = new List<DownloadStateInfo>();
            List<DownloadStateInfo> downloadsToBeRetried = new List<DownloadStateInfo>();

            while (running)
            {
                try
                {
                    //  If a timeout was used (see below), adjust the amount of time to sleep
                    if (timeoutsSet)
                    {
                        // Example: nextTimeout 250 ms ahead gives 250; a deadline already passed
                        // gives a negative value, clamped to 0 below.
                        sleepTime = (int)(nextTimeout - DateTime.Now).TotalMilliseconds;
                    }
                    else
                    {
                        sleepTime = -1;
                    }

                    //  this boundary case can sometimes occur - minimum
                    //  'sleepTime' value must be > 0
                    if ((sleepTime < 0) && (sleepTime != -1))
                    {
                        sleepTime = 0;
                    }

                    Tracing.Trace(className,
                                  "WorkerThread",
                                  TraceArea.DownloadManager,
                                  TraceLevel.Info,
                                  "Waiting {0} milliseconds for next download", sleepTime);

                    //  Wait on work items and firing of any timeout events
                    workerThreadWakeUpEvent.WaitOne(sleepTime);

                    // Shutdown clears running before setting the event, so a wake caused by
                    // Shutdown ends the thread here.
                    if (running == false)
                    {
                        Tracing.TraceFunctionExit(className, "WorkerThread", TraceArea.DownloadManager);
                        return;
                    }

                    //  Always reset this flag
                    timeoutsSet = false;

                    // One time snapshot is used for both the start checks and the timeout checks
                    // in this pass.
                    DateTime currentTime = DateTime.Now;

                    downloadsToBeStarted.Clear();
                    downloadsToBeRetried.Clear();

                    #region Clear down downloadsToProcess

                    //  work through the queue of downloads to be started.
                    lock (downloadsToProcess)  // lock on queue
                    {
                        //  Walk backwards, so we can use 'RemoveAt' - this is the fastest way to
                        //  remove an element from a List<T>
                        for (int i = downloadsToProcess.Count - 1; i >= 0; i--)
                        {
                            TimeSpan tempTimeSpan = downloadsToProcess[i].DownloadStartTime - currentTime;

                            // Anything due within 10 ms counts as due now, so an item scheduled 5
                            // ms ahead starts at once instead of forcing a near-zero wait.
                            if (tempTimeSpan.TotalMilliseconds < 10)
                            {
                                //  Add the item to a temporary collection, and process later.
                                downloadsToBeStarted.Add(downloadsToProcess[i]);
                                downloadsToProcess.RemoveAt(i);
                            }
                            else
                            {
                                // Items not yet due set the next wake time to the earliest start
                                // time among them.
                                if (timeoutsSet == false)
                                {
                                    timeoutsSet = true;
                                    nextTimeout = downloadsToProcess[i].DownloadStartTime;
                                }
                                else if (downloadsToProcess[i].DownloadStartTime < nextTimeout)
                                {
                                    nextTimeout = downloadsToProcess[i].DownloadStartTime;
                                }
                            }
                        }     // end for

                        // Reset only when the queue is empty, under the same lock ScheduleDownload
                        // uses to add and set, so a new item cannot be missed.
                        if (downloadsToProcess.Count == 0)
                        {
                            //  reset the wake up event - no downloads ready to be used.
                            workerThreadWakeUpEvent.Reset();
                        }

                    }  // end lock

                    #endregion Clear down downloadsToProcess

                    //  Start download for all downloads that have been sitting on the queue
                    for (int i = 0; i < downloadsToBeStarted.Count; i++)
                    {
                        // Added to the in-progress list before StartDownload, so an Error reported
                        // from inside StartDownload can remove it again.
                        lock (downloadsInProgress)
                        {
                            //  Move from the 'ToProcess' queue to the 'InProgress' queue
                            downloadsInProgress.Add(downloadsToBeStarted[i]);
                        }

                        StartDownload(downloadsToBeStarted[i]);

                        // Raised after StartDownload, so handlers see the StartDownload stage, or
                        // Error or Cancel if it did not start.
                        if (this.DownloadStateChange != null)
                        {
                            DownloadStateChange(this, downloadsToBeStarted[i]);
                        }
                    }

                    #region Clean down downloadsInProgress

                    //  Check for timeouts on downloads currently in progress
                    lock (downloadsInProgress)  // lock on queue
                    {
                        // Walks backwards over the list while holding its lock for the whole scan.
                        for (int i = downloadsInProgress.Count - 1; i >= 0; i--)
                        {
                            //  Skip any item where timeouts are not setup
                            if (downloadsInProgress[i].NextTimeout == DateTime.MaxValue)
                            {
                                continue;
                            }

                            if (downloadsInProgress[i].NextTimeout <= currentTime)
                            {
                                //  Time out has been exceeded.  Either retry
                                //  the download, or fail on an error.
                                downloadsToBeRetried.Add(downloadsInProgress[i]);

                                //  Check for additional timeout intervals
                                int timeoutIndex = (++downloadsInProgress[i].TimeoutIndex);

                                // Each deadline is measured from DownloadStartTime, not from the
                                // previous one: with Timeouts {5 s, 15 s}, the expiry at start + 5
                                // s moves the index to 1 and the deadline to start + 15 s, and the
                                // next expiry moves it to 2, past the end, so NextTimeout becomes
                                // MaxValue.
                                if (timeoutIndex < downloadsInProgress[i].Timeouts.Length)
                                {
                                    downloadsInProgress[i].NextTimeout = downloadsInProgress[i].DownloadStartTime + downloadsInProgress[i].Timeouts[timeoutIndex];
                                }
                                else
                                {
                                    downloadsInProgress[i].NextTimeout = DateTime.MaxValue;
                                }
                            }

                            // The earliest in-progress deadline competes with the earliest queued
                            // start time for the next wake time.
                            if (timeoutsSet == false)
                            {
                                timeoutsSet = true;
                                nextTimeout = downloadsInProgress[i].NextTimeout;
                            }
                            else if (downloadsInProgress[i].NextTimeout < nextTimeout)
                            {
                                nextTimeout = downloadsInProgress[i].NextTimeout;
                            }
                        }     // end for
                    }  // end lock

                    // Timeout is reported after the list lock is released;
                    // ReportDownloadStateChange keeps Timeout items in downloadsInProgress, so
                    // their requests keep running.
                    for (int i = 0; i < downloadsToBeRetried.Count; i++)
                    {
                        lock (downloadsToBeRetried[i])
                        {
                            downloadsToBeRetried[i].DownloadStage = DownloadStage.Timeout;
                        }

                        ReportDownloadStateChange(downloadsToBeRetried[i]);
                    }

                    #endregion Clean down downloadsInProgress
                }
                catch (IOException ioExc)
                {
                    errorMessage = ioExc.Message;
                }
                catch (WebException wExc)
                {
                    errorMessage = wExc.Message;
                }
                catch (NotSupportedException nsExc)
                {
                    errorMessage = nsExc.Message;
                }
                catch (ArgumentNullException argNullExc)
                {
                    errorMessage = argNullExc.Message;
                }
                catch (ArgumentException argExc)
                {
                    errorMessage = argExc.Message;
                }
                catch (System.Security.SecurityException secExc)
                {
                    errorMessage = secExc.Message;
                }
                catch (ProtocolViolationException protExc)
                {
                    errorMessage = protExc.Message;
                }
                catch (InvalidOperationException invOpExc)
                {
                    errorMessage = invOpExc.Message;
                }

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Tracing.Trace(className,
                                  "WorkerThread",
                                  TraceArea.DownloadManager,
                                  TraceLevel.Error,
                                  "Caught exception in download manager: {0}", errorMessage);

                    // Cleared so the next pass traces only its own failure.
                    errorMessage = null;
                }
            }     // end while

            Tracing.TraceFunctionExit(className, "WorkerThread", TraceArea.DownloadManager);
        }

        #endregion
    }      // end class
}      // end namespace
