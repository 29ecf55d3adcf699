// Stand-in for the Unity engine (not Unity's code): the WWW request, over HttpClient.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly Task request;

        public string url { get; }
        public byte[] bytes { get; private set; } = new byte[0];
        // null on success; the status line for an answer outside 2xx; the message when the
        // connection fails.
        public string error { get; private set; }
        public Dictionary<string, string> responseHeaders { get; } = new Dictionary<string, string>();
        public bool isDone => request.IsCompleted;
        public string text => Encoding.UTF8.GetString(bytes);
        public override bool keepWaiting => !isDone;

        public Texture2D texture
        {
            get
            {
                var texture = new Texture2D(2, 2);
                texture.LoadImage(bytes);
                return texture;
            }
        }

        public WWW(string url) : this(url, null, null) { }

        // Lets go of the answer's bytes.
        public void Dispose() => bytes = new byte[0];

        // A GET when postData is null, else a POST.
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            request = Send(postData, headers ?? new Dictionary<string, string>());
        }

        async Task Send(byte[] postData, Dictionary<string, string> headers)
        {
            try
            {
                var message = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
                if (postData != null) message.Content = new ByteArrayContent(postData);
                foreach (KeyValuePair<string, string> header in headers)
                {
                    if (header.Key == "Content-Type") message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    else message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using (HttpResponseMessage response = await client.SendAsync(message).ConfigureAwait(false))
                {
                    bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    foreach (var header in response.Headers.Concat(response.Content.Headers))
                        responseHeaders[header.Key.ToUpperInvariant()] = string.Join(", ", header.Value);
                    if (!response.IsSuccessStatusCode) error = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }
    }
}
