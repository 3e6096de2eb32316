// Stand-in for UnityEngine.Networking.UnityWebRequest and its handlers (Unity's web requests).
// SendWebRequest really makes the request (HttpClient, on a worker thread); isDone turns true
// when the reply is in, and the returned operation's completed event runs on the next frame.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] received;
        internal bool complete;

        public bool isDone { get { return complete; } }

        public byte[] data { get { return received; } }

        public string text
        {
            get
            {
                if (received == null)
                {
                    return null;
                }
                int skip = received.Length >= 3 && received[0] == 0xEF && received[1] == 0xBB && received[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(received, skip, received.Length - skip);
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] payload;

        public byte[] data { get { return payload; } }

        public string contentType { get; set; }

        public float progress { get; internal set; }

        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            payload = data;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }

        public override float progress { get { return webRequest == null ? 0f : webRequest.downloadProgress; } }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbCREATE = "CREATE";
        public const string kHttpVerbDELETE = "DELETE";

        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Internal.HttpJob job;
        private UnityWebRequestAsyncOperation operation;

        public UnityWebRequest()
        {
            method = kHttpVerbGET;
        }

        public UnityWebRequest(string url)
            : this()
        {
            this.url = url;
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }

        /// <summary>Seconds before the request gives up; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public int redirectLimit { get; set; } = 32;
        public bool chunkedTransfer { get; set; }
        public bool useHttpContinue { get; set; } = true;
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public bool isDone { get { return job != null && job.Done; } }

        public bool isModifiable { get { return job == null; } }

        public long responseCode { get { return job != null && job.Done && job.NetworkError == null ? job.StatusCode : 0; } }

        public bool isNetworkError { get { return job != null && job.Done && job.NetworkError != null; } }

        public bool isHttpError { get { return job != null && job.Done && job.NetworkError == null && job.StatusCode >= 400; } }

        public Result result
        {
            get
            {
                if (job == null || !job.Done)
                {
                    return Result.InProgress;
                }
                if (job.NetworkError != null)
                {
                    return Result.ConnectionError;
                }
                return job.StatusCode >= 400 ? Result.ProtocolError : Result.Success;
            }
        }

        public string error
        {
            get
            {
                if (job == null || !job.Done)
                {
                    return null;
                }
                if (job.NetworkError != null)
                {
                    return job.NetworkError;
                }
                if (job.StatusCode >= 400)
                {
                    return "HTTP/" + job.HttpVersion + " " + job.StatusCode + " " + job.ReasonPhrase;
                }
                return null;
            }
        }

        public float downloadProgress { get { return job == null ? -1f : job.DownloadProgress; } }
        public float uploadProgress { get { return job == null ? -1f : job.UploadProgress; } }
        public ulong downloadedBytes { get { return job == null ? 0UL : (ulong)job.BytesDownloaded; } }
        public ulong uploadedBytes { get { return uploadHandler != null && uploadHandler.data != null && isDone ? (ulong)uploadHandler.data.Length : 0UL; } }

        public void SetRequestHeader(string name, string value)
        {
            requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name)
        {
            string value;
            return requestHeaders.TryGetValue(name, out value) ? value : null;
        }

        public string GetResponseHeader(string name)
        {
            string value;
            return job != null && job.ResponseHeaders.TryGetValue(name, out value) ? value : null;
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            return job == null ? null : new Dictionary<string, string>(job.ResponseHeaders);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null)
            {
                Debug.LogError("UnityWebRequest has already been sent; it can only be sent once.");
                return operation;
            }
            operation = new UnityWebRequestAsyncOperation();
            operation.webRequest = this;
            job = new Internal.HttpJob();
            byte[] body = uploadHandler != null ? uploadHandler.data : null;
            string contentType = uploadHandler != null ? uploadHandler.contentType : null;
            if (body != null && string.IsNullOrEmpty(contentType) && !requestHeaders.ContainsKey("Content-Type"))
            {
                contentType = "application/octet-stream";
            }
            Internal.HttpJob started = job;
            UnityWebRequestAsyncOperation op = operation;
            job.Finished = () =>
            {
                if (downloadHandler != null)
                {
                    downloadHandler.received = started.Data;
                    downloadHandler.complete = true;
                }
                if (uploadHandler != null)
                {
                    uploadHandler.progress = 1f;
                }
                op.Complete();
            };
            job.Start(method, url, body, contentType, requestHeaders, timeout);
            return operation;
        }

        [Obsolete("Use SendWebRequest.")]
        public AsyncOperation Send()
        {
            return SendWebRequest();
        }

        public void Abort()
        {
            if (job != null && !job.Done)
            {
                job.Abort();
            }
        }

        public void Dispose()
        {
            Abort();
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        }

        public static UnityWebRequest Delete(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbDELETE);
        }

        public static UnityWebRequest Head(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbHEAD);
        }

        public static UnityWebRequest Put(string uri, byte[] bodyData)
        {
            UploadHandlerRaw upload = new UploadHandlerRaw(bodyData);
            upload.contentType = "application/octet-stream";
            return new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), upload);
        }

        public static UnityWebRequest Put(string uri, string bodyData)
        {
            return Put(uri, Encoding.UTF8.GetBytes(bodyData));
        }

        /// <summary>As in Unity, the string is URL-encoded and sent as a form body.</summary>
        public static UnityWebRequest Post(string uri, string postData)
        {
            byte[] body = string.IsNullOrEmpty(postData) ? null : Encoding.UTF8.GetBytes(WebUtility.UrlEncode(postData));
            return PostBody(uri, body, "application/x-www-form-urlencoded");
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            UnityWebRequest request = PostBody(uri, formData.data, null);
            foreach (KeyValuePair<string, string> header in formData.headers)
            {
                if (header.Key == "Content-Type")
                {
                    request.uploadHandler.contentType = header.Value;
                }
                else
                {
                    request.SetRequestHeader(header.Key, header.Value);
                }
            }
            return request;
        }

        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            WWWForm form = new WWWForm();
            foreach (KeyValuePair<string, string> field in formFields)
            {
                form.AddField(field.Key, field.Value);
            }
            return Post(uri, form);
        }

        private static UnityWebRequest PostBody(string uri, byte[] body, string contentType)
        {
            UploadHandlerRaw upload = new UploadHandlerRaw(body);
            upload.contentType = contentType;
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }

        public static string EscapeURL(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        public static string UnEscapeURL(string s)
        {
            return WebUtility.UrlDecode(s);
        }
    }
}
