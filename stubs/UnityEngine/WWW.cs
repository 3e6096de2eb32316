// Stand-ins for UnityEngine.WWW and UnityEngine.WWWForm (Unity's simple web requests). The request
// is really made (HttpClient, on a worker thread); isDone turns true when the reply is in. error
// is null on success, "<code> <reason>" for an HTTP error, else the network failure's message.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class WWW
    {
        private readonly Internal.HttpJob job = new Internal.HttpJob();

        public WWW(string url)
        {
            job.Start("GET", url, null, null);
        }

        /// <summary>Posts the form's fields (url-encoded).</summary>
        public WWW(string url, WWWForm form)
        {
            job.Start("POST", url, form.data, form.headers["Content-Type"]);
        }

        public bool isDone { get { return job.Done; } }

        public float progress { get { return job.Done ? 1f : job.DownloadProgress; } }

        public byte[] bytes { get { return job.Done ? job.Data : new byte[0]; } }

        public string text
        {
            get
            {
                byte[] data = bytes;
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
                return job.StatusCode >= 400 ? job.StatusCode + " " + job.ReasonPhrase : null;
            }
        }

        /// <summary>The reply as an image (see Texture2D.LoadImage).</summary>
        public Texture2D texture
        {
            get
            {
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.LoadImage(bytes);
                return tex;
            }
        }
    }

    public class WWWForm
    {
        private readonly StringBuilder body = new StringBuilder();

        public void AddField(string fieldName, string value)
        {
            if (body.Length > 0)
            {
                body.Append('&');
            }
            body.Append(Uri.EscapeDataString(fieldName)).Append('=').Append(Uri.EscapeDataString(value ?? string.Empty));
        }

        public void AddField(string fieldName, int i)
        {
            AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public Dictionary<string, string> headers
        {
            get { return new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } }; }
        }

        public byte[] data { get { return Encoding.UTF8.GetBytes(body.ToString()); } }
    }
}
