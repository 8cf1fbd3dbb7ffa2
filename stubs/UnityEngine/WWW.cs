// Part of the stand-in for the Unity engine: the WWW web request and its form, on System.Net.Http.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value));
        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => WWW.EscapeURL(f.Key) + "=" + WWW.EscapeURL(f.Value))));
    }

    /// <summary>Starts the request at once; it completes in the background and the game polls isDone each frame.</summary>
    public class WWW
    {
        static readonly HttpClient client = new HttpClient();
        volatile bool done;
        byte[] body = new byte[0];

        public string url { get; }
        public string error { get; private set; }

        public WWW(string url) : this(url, (byte[])null) { }
        public WWW(string url, WWWForm form) : this(url, form.data) { }
        public WWW(string url, byte[] postData)
        {
            this.url = url;
            var request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
            if (postData != null)
            {
                request.Content = new ByteArrayContent(postData);
                request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
            }
            Task.Run(async () =>
            {
                try
                {
                    using var response = await client.SendAsync(request);
                    body = await response.Content.ReadAsByteArrayAsync();
                    if (!response.IsSuccessStatusCode) error = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
                catch (Exception e)
                {
                    error = e.InnerException?.Message ?? e.Message;
                }
                done = true;
            });
        }

        /// <summary>Unity keeps a download cache by version; here every call downloads.</summary>
        public static WWW LoadFromCacheOrDownload(string url, int version) => new WWW(url);

        public bool isDone => done;
        /// <summary>
        /// Jumps straight from 0 to 1 on completion; Unity reports fractional progress while the
        /// download runs.
        /// </summary>
        public float progress => done ? 1f : 0f;
        public int bytesDownloaded => done ? body.Length : 0;
        public byte[] bytes => done ? body : new byte[0];
        public string text => done ? new TextAsset(body).text : "";

        public Texture2D texture
        {
            get
            {
                var t = new Texture2D(2, 2);
                t.LoadImage(bytes);
                return t;
            }
        }

        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);
        public static string UnEscapeURL(string s) => WebUtility.UrlDecode(s);
    }
}
