// Stand-in for UnityEngine.Networking: UnityWebRequest does a real HTTP GET (or reads and decodes a file:// audio clip) in the background.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Runs each request on a thread-pool task and reads audio clips only from local files.
    /// </summary>
    public class DownloadHandler
    {
        public string text { get; internal set; } = "";
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip clip;
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Http = new HttpClient();
        private readonly System.Collections.Generic.Dictionary<string, string> _headers = new System.Collections.Generic.Dictionary<string, string>();
        private volatile bool _done;
        private AudioType _audioType;

        public string url { get; private set; }
        public int timeout { get; set; }
        public bool isDone => _done;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; private set; } = new DownloadHandler();

        public static UnityWebRequest Get(string url) => new UnityWebRequest { url = url };

        internal static UnityWebRequest AudioClipRequest(string url, AudioType type) =>
            new UnityWebRequest { url = url, _audioType = type, downloadHandler = new DownloadHandlerAudioClip() };

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        /// <summary>STANDIN_WEB_BASE, when set, takes every http(s) request: path and query kept.</summary>
        internal static string Route(string url)
        {
            string b = Environment.GetEnvironmentVariable("STANDIN_WEB_BASE");
            if (string.IsNullOrEmpty(b) || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
            if (u.Scheme != "http" && u.Scheme != "https") return url;
            return b.TrimEnd('/') + u.PathAndQuery;
        }

        public UnityWebRequest SendWebRequest()
        {
            Task.Run(() =>
            {
                try
                {
                    if (downloadHandler is DownloadHandlerAudioClip ah) LoadClip(ah);
                    else Fetch();
                }
                catch (Exception e) { Finish(Result.ConnectionError, e.GetBaseException().Message); }
            });
            // Returns the request itself, where Unity returns a UnityWebRequestAsyncOperation, so
            // completion shows only through isDone.
            return this;
        }

        private void Fetch()
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Route(url));
            foreach (var h in _headers) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
            // A timeout of 0 or less becomes 100 seconds here, whereas in Unity 0 means no
            // timeout.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeout > 0 ? timeout : 100));
            HttpResponseMessage resp;
            try { resp = Http.SendAsync(req, cts.Token).GetAwaiter().GetResult(); }
            catch (TaskCanceledException) { Finish(Result.ConnectionError, "Request timeout"); return; }
            using (resp)
            {
                responseCode = (long)resp.StatusCode;
                downloadHandler.text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (resp.IsSuccessStatusCode) Finish(Result.Success, null);
                else Finish(Result.ProtocolError, "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase);
            }
        }

        private void LoadClip(DownloadHandlerAudioClip ah)
        {
            // Any URL is treated as a file path, so an http(s) audio URL fails with
            // ConnectionError unless such a path exists, unlike Unity, which downloads it.
            string path = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? url.Substring(7) : url;
            while (path.StartsWith("//")) path = path.Substring(1);
            if (!File.Exists(path)) { Finish(Result.ConnectionError, "Cannot connect to destination host"); return; }
            try
            {
                ah.clip = AudioDecode.Decode(Path.GetFileNameWithoutExtension(path), File.ReadAllBytes(path), _audioType);
                responseCode = 200;
                Finish(Result.Success, null);
            }
            catch (Exception e) { Finish(Result.DataProcessingError, "Error: Cannot create FMOD::Sound instance for clip \"" + path + "\" (" + e.GetBaseException().Message + ")"); }
        }

        private void Finish(Result r, string err)
        {
            if (_done) return;   // an aborted request keeps its "User Aborted"
            result = r; error = err; _done = true;
        }

        /// <summary>An unfinished request ends at once as failed ("User Aborted"); a finished one is left as it is.</summary>
        public void Abort() => Finish(Result.ConnectionError, "User Aborted");

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => UnityWebRequest.AudioClipRequest(uri, audioType);
    }
}
