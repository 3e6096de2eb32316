// One real HTTP request for the WWW and UnityWebRequest stand-ins (Unity does this natively):
// sent with HttpClient on a worker thread; Done turns true when the reply (or failure) is in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Internal
{
    internal sealed class HttpJob
    {
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };

        // Requests to this machine never go through a proxy the environment may name.
        private static readonly HttpClient loopbackClient = new HttpClient(new HttpClientHandler { UseCookies = false, UseProxy = false })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };

        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private volatile bool done;

        public byte[] Data = new byte[0];
        public long StatusCode;
        public string ReasonPhrase = string.Empty;
        public string HttpVersion = "1.1";
        public string NetworkError;
        public bool Aborted;
        public Dictionary<string, string> ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public volatile float DownloadProgress;
        public volatile float UploadProgress;
        public long BytesDownloaded;

        /// <summary>Runs on the worker thread once Done is true.</summary>
        public Action Finished;

        public bool Done { get { return done; } }

        public void Start(string method, string url, byte[] body, string contentType, IDictionary<string, string> headers, int timeoutSeconds)
        {
            if (timeoutSeconds > 0)
            {
                cancel.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            }
            Task.Run(() => Run(method, url, body, contentType, headers));
        }

        public void Abort()
        {
            Aborted = true;
            cancel.Cancel();
        }

        private async Task Run(string method, string url, byte[] body, string contentType, IDictionary<string, string> headers)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    if (body != null)
                    {
                        ByteArrayContent content = new ByteArrayContent(body);
                        if (!string.IsNullOrEmpty(contentType))
                        {
                            content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                        }
                        request.Content = content;
                    }
                    if (headers != null)
                    {
                        foreach (KeyValuePair<string, string> header in headers)
                        {
                            if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                            {
                                if (request.Content != null)
                                {
                                    request.Content.Headers.Remove("Content-Type");
                                    request.Content.Headers.TryAddWithoutValidation("Content-Type", header.Value);
                                }
                            }
                            else if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null)
                            {
                                request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                            }
                        }
                    }

                    HttpClient sender = request.RequestUri.IsLoopback ? loopbackClient : client;
                    using (HttpResponseMessage response = await sender.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false))
                    {
                        UploadProgress = 1f;
                        StatusCode = (int)response.StatusCode;
                        ReasonPhrase = response.ReasonPhrase ?? string.Empty;
                        HttpVersion = response.Version.ToString();
                        foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers)
                        {
                            ResponseHeaders[header.Key] = string.Join(", ", header.Value);
                        }
                        foreach (KeyValuePair<string, IEnumerable<string>> header in response.Content.Headers)
                        {
                            ResponseHeaders[header.Key] = string.Join(", ", header.Value);
                        }
                        long? total = response.Content.Headers.ContentLength;
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (MemoryStream buffer = new MemoryStream())
                        {
                            byte[] chunk = new byte[16384];
                            int n;
                            while ((n = await stream.ReadAsync(chunk, 0, chunk.Length, cancel.Token).ConfigureAwait(false)) > 0)
                            {
                                buffer.Write(chunk, 0, n);
                                BytesDownloaded += n;
                                if (total.HasValue && total.Value > 0)
                                {
                                    DownloadProgress = Math.Min(1f, (float)BytesDownloaded / total.Value);
                                }
                            }
                            Data = buffer.ToArray();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                NetworkError = Aborted ? "Request aborted" : "Request timeout";
            }
            catch (Exception e)
            {
                NetworkError = e.InnerException != null ? e.InnerException.Message : e.Message;
            }
            DownloadProgress = 1f;
            UploadProgress = 1f;
            done = true;
            Action finished = Finished;
            if (finished != null)
            {
                finished();
            }
        }
    }
}
