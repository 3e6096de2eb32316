// One real HTTP request for the WWW stand-in (Unity does this natively): sent with HttpClient on
// a worker thread; Done turns true when the reply (or the failure) is in. Requests to this
// machine bypass any proxy the environment names.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Internal
{
    public sealed class HttpJob
    {
        private static readonly HttpClient client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private static readonly HttpClient loopbackClient = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        private static int pending;

        private volatile bool done;

        /// <summary>Requests sent and not yet answered; the host may wait for them between frames.</summary>
        public static int Pending { get { return pending; } }

        public byte[] Data = new byte[0];
        public int StatusCode;
        public string ReasonPhrase = string.Empty;
        public string NetworkError;
        public volatile float DownloadProgress;

        public bool Done { get { return done; } }

        public void Start(string method, string url, byte[] body, string contentType)
        {
            System.Threading.Interlocked.Increment(ref pending);
            Task.Run(() => Run(method, url, body, contentType));
        }

        private async Task Run(string method, string url, byte[] body, string contentType)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    if (body != null)
                    {
                        request.Content = new ByteArrayContent(body);
                        request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                    }
                    HttpClient sender = request.RequestUri.IsLoopback ? loopbackClient : client;
                    using (HttpResponseMessage response = await sender.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        StatusCode = (int)response.StatusCode;
                        ReasonPhrase = response.ReasonPhrase ?? string.Empty;
                        long? total = response.Content.Headers.ContentLength;
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (MemoryStream buffer = new MemoryStream())
                        {
                            byte[] chunk = new byte[16384];
                            int n;
                            while ((n = await stream.ReadAsync(chunk, 0, chunk.Length).ConfigureAwait(false)) > 0)
                            {
                                buffer.Write(chunk, 0, n);
                                if (total.HasValue && total.Value > 0)
                                {
                                    DownloadProgress = Math.Min(1f, (float)buffer.Length / total.Value);
                                }
                            }
                            Data = buffer.ToArray();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                NetworkError = e.InnerException != null ? e.InnerException.Message : e.Message;
            }
            DownloadProgress = 1f;
            done = true;
            System.Threading.Interlocked.Decrement(ref pending);
        }
    }
}
