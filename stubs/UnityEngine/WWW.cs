// Stand-ins for UnityEngine.WWW and UnityEngine.WWWForm (Unity's simple web requests). The request
// is really made (HttpClient, on a worker thread); isDone turns true when the reply is in.
// error is null on success, "<code> <reason>" for an HTTP error, else the network failure.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        private readonly Internal.HttpJob job = new Internal.HttpJob();
        private readonly string requestUrl;

        public WWW(string url)
            : this(url, "GET", null, null, null)
        {
        }

        public WWW(string url, WWWForm form)
            : this(url, "POST", form.data, null, form.headers)
        {
        }

        public WWW(string url, byte[] postData)
            : this(url, postData == null ? "GET" : "POST", postData, "application/x-www-form-urlencoded", null)
        {
        }

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
            : this(url, postData == null ? "GET" : "POST", postData, "application/x-www-form-urlencoded", headers)
        {
        }

        private WWW(string url, string method, byte[] body, string contentType, Dictionary<string, string> headers)
        {
            requestUrl = url;
            job.Start(method, url, body, contentType, headers, 0);
        }

        public string url { get { return requestUrl; } }

        public bool isDone { get { return job.Done; } }

        public override bool keepWaiting { get { return !job.Done; } }

        public float progress { get { return job.Done ? 1f : job.DownloadProgress; } }

        public float uploadProgress { get { return job.UploadProgress; } }

        public int bytesDownloaded { get { return (int)job.BytesDownloaded; } }

        public byte[] bytes { get { return job.Done ? job.Data : new byte[0]; } }

        public int size { get { return bytes.Length; } }

        public string text
        {
            get
            {
                if (!job.Done)
                {
                    return string.Empty;
                }
                byte[] data = job.Data;
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }

        public string error
        {
            get
            {
                if (!job.Done)
                {
                    return null;
                }
                if (job.NetworkError != null)
                {
                    return job.NetworkError;
                }
                if (job.StatusCode >= 400)
                {
                    return job.StatusCode + " " + job.ReasonPhrase;
                }
                return null;
            }
        }

        public Dictionary<string, string> responseHeaders
        {
            get
            {
                Dictionary<string, string> headers = new Dictionary<string, string>(job.ResponseHeaders, StringComparer.OrdinalIgnoreCase);
                if (job.Done && job.NetworkError == null)
                {
                    headers["STATUS"] = "HTTP/" + job.HttpVersion + " " + job.StatusCode + " " + job.ReasonPhrase;
                }
                return headers;
            }
        }

        public Texture2D texture
        {
            get
            {
                Texture2D tex = new Texture2D(2, 2);
                tex.LoadImage(bytes);
                return tex;
            }
        }

        public Texture2D textureNonReadable { get { return texture; } }

        public void LoadImageIntoTexture(Texture2D tex)
        {
            tex.LoadImage(bytes);
        }

        public void Dispose()
        {
            if (!job.Done)
            {
                job.Abort();
            }
        }

        public static string EscapeURL(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        public static string EscapeURL(string s, Encoding e)
        {
            return WebUtility.UrlEncode(s);
        }

        public static string UnEscapeURL(string s)
        {
            return WebUtility.UrlDecode(s);
        }

        public static string UnEscapeURL(string s, Encoding e)
        {
            return WebUtility.UrlDecode(s);
        }
    }

    public class WWWForm
    {
        private readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        private readonly List<Tuple<string, byte[], string, string>> files = new List<Tuple<string, byte[], string, string>>();
        private readonly string boundary = "----UnityHostBoundary" + Guid.NewGuid().ToString("N");

        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value ?? string.Empty));
        }

        public void AddField(string fieldName, string value, Encoding e)
        {
            AddField(fieldName, value);
        }

        public void AddField(string fieldName, int i)
        {
            AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public void AddBinaryData(string fieldName, byte[] contents)
        {
            AddBinaryData(fieldName, contents, null, null);
        }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName)
        {
            AddBinaryData(fieldName, contents, fileName, null);
        }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            files.Add(Tuple.Create(fieldName, contents ?? new byte[0], fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream"));
        }

        public Dictionary<string, string> headers
        {
            get
            {
                Dictionary<string, string> h = new Dictionary<string, string>();
                h["Content-Type"] = files.Count > 0 ? "multipart/form-data; boundary=\"" + boundary + "\"" : "application/x-www-form-urlencoded";
                return h;
            }
        }

        public byte[] data
        {
            get
            {
                if (files.Count == 0)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (KeyValuePair<string, string> entry in fields)
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append('&');
                        }
                        sb.Append(Uri.EscapeDataString(entry.Key)).Append('=').Append(Uri.EscapeDataString(entry.Value));
                    }
                    return Encoding.UTF8.GetBytes(sb.ToString());
                }

                MemoryStream body = new MemoryStream();
                foreach (KeyValuePair<string, string> entry in fields)
                {
                    Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + entry.Key + "\"\r\nContent-Type: text/plain; charset=\"utf-8\"\r\n\r\n" + entry.Value + "\r\n");
                }
                foreach (Tuple<string, byte[], string, string> file in files)
                {
                    Write(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + file.Item1 + "\"; filename=\"" + file.Item3 + "\"\r\nContent-Type: " + file.Item4 + "\r\n\r\n");
                    body.Write(file.Item2, 0, file.Item2.Length);
                    Write(body, "\r\n");
                }
                Write(body, "--" + boundary + "--\r\n");
                return body.ToArray();
            }
        }

        private static void Write(Stream stream, string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            stream.Write(b, 0, b.Length);
        }
    }
}
