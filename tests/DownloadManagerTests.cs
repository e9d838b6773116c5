/*
 * Runs DownloadManager against a local HttpListener and checks, through the stages its
 * DownloadStateChange event reports, that a download completes with its bytes, that a missing or
 * malformed URL ends in Error without stopping later downloads, that each timeout interval on a
 * slow answer reports Timeout, that cancelling reports Cancel, and that Shutdown waits for the
 * worker thread. Reports arrive on other threads, so the stages list is guarded by a lock and
 * WaitFor polls it for up to ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.Media.SmoothStreaming;
using Xunit;

namespace Tests
{
    public sealed class DownloadManagerTests : IDisposable
    {
        /// <summary>
        /// The values are i mod 251, so a byte out of place shows when the whole body is compared.
        /// </summary>
        private static readonly byte[] Body = Enumerable.Range(0, 30000).Select(i => (byte)(i % 251)).ToArray();

        private readonly HttpListener listener = new HttpListener();
        private readonly DownloadManager downloadManager = new DownloadManager();
        private readonly List<DownloadStage> stages = new List<DownloadStage>();
        private readonly string url;

        // Serves /file (30,000 bytes), /slow (the same after 1.5 s) and 404 for anything else, on 127.0.0.1.
        public DownloadManagerTests()
        {
            // Port 0 asks the system for a free port, which is noted and then released so that the
            // HttpListener can listen on it.
            TcpListener portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)portFinder.LocalEndpoint).Port + "/";
            portFinder.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            // The serving loop has no exit of its own; once Dispose closes the listener,
            // GetContextAsync throws and the task ends.
            Task.Run(Serve);

            // Every reported stage is appended, repeats included, so a test can count how many
            // Timeout reports came.
            downloadManager.DownloadStateChange += (sender, info) =>
            {
                lock (stages)
                {
                    stages.Add(info.DownloadStage);
                }
            };
        }

        public void Dispose()
        {
            downloadManager.Dispose();
            listener.Close();
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                // Each request is answered on its own task, so the delay of a /slow answer does
                // not hold up other requests.
                _ = Task.Run(async () =>
                {
                    string path = context.Request.Url.AbsolutePath;
                    if (path == "/slow")
                    {
                        await Task.Delay(1500);
                    }
                    if (path == "/file" || path == "/slow")
                    {
                        context.Response.ContentLength64 = Body.Length;
                        context.Response.OutputStream.Write(Body, 0, Body.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                });
            }
        }

        private List<DownloadStage> WaitFor(DownloadStage stage)
        {
            // Fails with the stage's name if it is not reported within 10 s; otherwise returns a
            // copy taken under the lock, so the caller can inspect it while reports keep arriving.
            Assert.True(SpinWait.SpinUntil(() => { lock (stages) { return stages.Contains(stage); } }, 10000), "no " + stage + " report");
            lock (stages)
            {
                return stages.ToList();
            }
        }

        [Fact]
        public void ScheduledUrlIsDownloadedWithItsBytes()
        {
            DownloadStateInfo info = downloadManager.ScheduleDownload(url + "file", null);

            // The DownloadStateInfo returned by ScheduleDownload is expected to hold the bytes and
            // times once Complete has been reported.
            WaitFor(DownloadStage.Complete);
            Assert.Equal(30000, info.BytesReceived);
            Assert.Equal(Body, info.RawData);
            Assert.True(info.DownloadEndTime >= info.DownloadStartTime);
        }

        [Fact]
        public void MissingUrlEndsInError()
        {
            downloadManager.ScheduleDownload(url + "missing", null);

            // The snapshot taken when Error appears must not contain Complete.
            Assert.DoesNotContain(DownloadStage.Complete, WaitFor(DownloadStage.Error));
        }

        [Fact]
        public void MalformedUrlEndsInErrorAndLaterDownloadsStillRun()
        {
            // Text that is not a URL must still be reported as Error, and the same manager must
            // then complete an ordinary download.
            DownloadStateInfo malformed = downloadManager.ScheduleDownload("not a url", null);
            WaitFor(DownloadStage.Error);
            Assert.Equal(DownloadStage.Error, malformed.DownloadStage);

            downloadManager.ScheduleDownload(url + "file", null);
            WaitFor(DownloadStage.Complete);
        }

        [Fact]
        public void SlowAnswerTimesOutAtEachInterval()
        {
            // The answer comes after 1.5 s, longer than both the 300 ms and 600 ms intervals, so
            // two Timeout reports are expected before the download still completes.
            downloadManager.ScheduleDownload(url + "slow", new[] { TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(600) });

            List<DownloadStage> reported = WaitFor(DownloadStage.Complete);
            Assert.Equal(2, reported.Count(stage => stage == DownloadStage.Timeout));
        }

        [Fact]
        public void CancelledDownloadReportsCancel()
        {
            DownloadStateInfo info = downloadManager.ScheduleDownload(url + "slow", null);
            // Cancelling only after StartDownload means the request is already out while /slow
            // holds back its answer.
            WaitFor(DownloadStage.StartDownload);

            downloadManager.CancelDownload(info, true);

            WaitFor(DownloadStage.Cancel);
            // Waiting past the 1.5 s answer checks that the late response does not move the stage
            // away from Cancel.
            Thread.Sleep(1700);
            Assert.Equal(DownloadStage.Cancel, info.DownloadStage);
        }

        [Fact]
        public void ShutdownLetsTheWorkerEndItsPassFirst()
        {
            WorkerHold hold = new WorkerHold();
            bool useGlobalLock = Trace.UseGlobalLock;
            // With the global lock off, Trace serialises nothing around this thread-safe listener,
            // so the worker held inside WriteLine does not block the trace lines of Shutdown; the
            // setting is restored in the finally block.
            Trace.UseGlobalLock = false;
            Trace.Listeners.Add(hold);
            try
            {
                hold.Armed = true;
                downloadManager.ScheduleDownload(url + "file", null);
                // Shutdown is called only once the worker is held between its loop check and its
                // wait.
                Assert.True(hold.Holding.Wait(10000), "the worker did not come round to wait");

                downloadManager.Shutdown();
            }
            finally
            {
                Trace.Listeners.Remove(hold);
                Trace.UseGlobalLock = useGlobalLock;
            }
            // The listener releases the worker when Shutdown ends or after a second; the worker's
            // exit coming first shows Shutdown waited for the held pass to finish.
            Assert.Equal(new[] { "WorkerThread: exit", "Shutdown: exit" }, hold.Exits);
        }

        // Once armed, holds the worker on its next "Waiting" trace line, between its loop check and its
        // wait, until Shutdown has ended or a second has passed; records which of the two ended first.
        private sealed class WorkerHold : TraceListener
        {
            /// <summary>
            /// Set when the worker is first caught at its Waiting line; the test waits on it before
            /// calling Shutdown.
            /// </summary>
            public readonly ManualResetEventSlim Holding = new ManualResetEventSlim();
            public readonly List<string> Exits = new List<string>();
            /// <summary>
            /// Written by the test thread and read on the worker thread inside WriteLine.
            /// </summary>
            public volatile bool Armed;
            private readonly ManualResetEventSlim shutdownEnded = new ManualResetEventSlim();

            /// <summary>
            /// Reporting thread safety lets Trace call this listener without a lock of its own when
            /// UseGlobalLock is off.
            /// </summary>
            public override bool IsThreadSafe
            {
                get { return true; }
            }

            /// <summary>
            /// Only whole lines are matched, so partial writes are ignored.
            /// </summary>
            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                foreach (string exit in new[] { "WorkerThread: exit", "Shutdown: exit" })
                {
                    // EndsWith lets the match work whatever the trace line carries before the
                    // class and method name.
                    if (message.EndsWith("DownloadManager." + exit))
                    {
                        lock (Exits)
                        {
                            Exits.Add(exit);
                        }
                        if (exit == "Shutdown: exit")
                        {
                            shutdownEnded.Set();
                        }
                    }
                }
                // The IsSet check holds only the first Waiting line after arming; later ones pass
                // straight through.
                if (Armed && message.Contains("DownloadManager.WorkerThread: Waiting") && !Holding.IsSet)
                {
                    Holding.Set();
                    // At most one second, so the worker is let go even if Shutdown never ends.
                    shutdownEnded.Wait(1000);
                }
            }
        }
    }
}
