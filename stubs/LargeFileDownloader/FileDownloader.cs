// Replacement for the large-file downloader library (not its code): only what src/ calls.
// Downloads one file at a time, in queue order, over HTTP; its events reach their handlers on the
// thread that created the downloader (Unity's main thread).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LargeFileDownloader
{
    public enum DownloadStatus { IN_PROGRESS, SUCCESS, CANCEL, ERROR }

    public class DownloadEvent
    {
        public DownloadStatus status;
        public int progress;
        public string fileURL;
        public string error;
    }

    public delegate void DownloadEventHandler(DownloadEvent e);

    public class FileDownloader
    {
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        public static event DownloadEventHandler onProgress;
        public static event DownloadEventHandler onComplete;

        readonly SynchronizationContext mainThread = SynchronizationContext.Current ?? new SynchronizationContext();
        readonly List<(string url, string path)> waiting = new List<(string, string)>();
        string running;
        CancellationTokenSource cancelRunning;

        // Downloads waiting or running.
        public int ItemsInQueue => waiting.Count + (running != null ? 1 : 0);

        public bool IsInQueue(string url) => running == url || waiting.Any(w => w.url == url);

        public void DownloadInQueue(string url, string path)
        {
            waiting.Add((url, path));
            if (running == null) Next();
        }

        // Drops a waiting download, or stops the running one; either ends with CANCEL.
        public void CancelInQueue(string url)
        {
            if (running == url) cancelRunning.Cancel();
            else if (waiting.RemoveAll(w => w.url == url) > 0) Raise(onComplete, DownloadStatus.CANCEL, 0, url, null);
        }

        void Next()
        {
            if (waiting.Count == 0) return;
            (string url, string path) = waiting[0];
            waiting.RemoveAt(0);
            running = url;
            cancelRunning = new CancellationTokenSource();
            _ = Download(url, path, cancelRunning.Token);
        }

        async Task Download(string url, string path, CancellationToken cancel)
        {
            int progress = 0;
            DownloadStatus status = DownloadStatus.SUCCESS;
            string error = null;
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) throw new HttpRequestException((int)response.StatusCode + " " + response.ReasonPhrase);
                    long total = response.Content.Headers.ContentLength ?? -1, received = 0;
                    using (Stream source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
                    using (FileStream file = File.Create(path))
                    {
                        var buffer = new byte[81920];
                        for (int n; (n = await source.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0;)
                        {
                            await file.WriteAsync(buffer, 0, n, cancel).ConfigureAwait(false);
                            received += n;
                            int now = total > 0 ? (int)(received * 100 / total) : 0;
                            if (now != progress) Raise(onProgress, DownloadStatus.IN_PROGRESS, progress = now, url, null);
                        }
                        if (total > 0 && received < total) throw new IOException("The connection closed after " + received + " of " + total + " bytes");
                    }
                }
                progress = 100;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                status = DownloadStatus.CANCEL;
            }
            catch (Exception e)
            {
                status = DownloadStatus.ERROR;
                error = e.Message;
            }
            mainThread.Post(_ =>
            {
                running = null;
                Raise(onComplete, status, progress, url, error);
                Next();
            }, null);
        }

        void Raise(DownloadEventHandler handlers, DownloadStatus status, int progress, string url, string error)
        {
            var e = new DownloadEvent { status = status, progress = progress, fileURL = url, error = error };
            if (SynchronizationContext.Current == mainThread) Invoke(handlers, e);
            else mainThread.Post(_ => Invoke(handlers, e), null);
        }

        // A handler on a destroyed object (a scene that was dropped) is passed over.
        static void Invoke(DownloadEventHandler handlers, DownloadEvent e)
        {
            foreach (DownloadEventHandler handler in handlers?.GetInvocationList() ?? new Delegate[0])
            {
                if (!(handler.Target is UnityEngine.Object owner) || owner) handler(e);
            }
        }
    }
}
