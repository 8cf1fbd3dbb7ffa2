// Stand-in for the BestHTTP web client: HTTP requests handed on to System.Net.Http. The work runs
// in the background; every callback is queued and run on the main thread by HTTPManager.OnUpdate,
// which the game calls once a frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace BestHTTP
{
    public enum HTTPMethods { Get, Post }

    public enum HTTPRequestStates { Initial, Processing, Finished, Error }

    public static class HTTPManager
    {
        internal static readonly HttpClient Client = new HttpClient();
        private static readonly ConcurrentQueue<Action> callbacks = new ConcurrentQueue<Action>();

        internal static void Enqueue(Action callback)
        {
            callbacks.Enqueue(callback);
        }

        /// <summary>
        /// Runs the callbacks that have come back since the last call, in order.
        /// </summary>
        public static void OnUpdate()
        {
            while (callbacks.TryDequeue(out Action callback))
                callback();
        }
    }

    public class HTTPResponse
    {
        public int StatusCode;
        public string Message;
        public byte[] Data;

        public string DataAsText
        {
            get { return Data == null ? null : Encoding.UTF8.GetString(Data); }
        }
    }

    public class HTTPRequest
    {
        public Uri Uri;
        public HTTPMethods MethodType;
        public HTTPRequestStates State = HTTPRequestStates.Initial;
        public HTTPResponse Response;
        public Exception Exception;
        public Action<HTTPRequest, long, long> OnProgress;
        private Action<HTTPRequest, HTTPResponse> callback;
        private List<KeyValuePair<string, string>> fields;

        public HTTPRequest(Uri uri, Action<HTTPRequest, HTTPResponse> callback) : this(uri, HTTPMethods.Get, callback) { }

        public HTTPRequest(Uri uri, HTTPMethods method, Action<HTTPRequest, HTTPResponse> callback)
        {
            Uri = uri;
            MethodType = method;
            this.callback = callback;
        }

        /// <summary>
        /// Form fields, sent url-encoded in the body.
        /// </summary>
        public void AddField(string name, string value)
        {
            if (fields == null)
                fields = new List<KeyValuePair<string, string>>();
            fields.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// On failure the callback gets a null response, with State Error and Exception set.
        /// </summary>
        public HTTPRequest Send()
        {
            State = HTTPRequestStates.Processing;
            Task.Run(async () =>
            {
                try
                {
                    var message = new HttpRequestMessage(MethodType == HTTPMethods.Post ? HttpMethod.Post : HttpMethod.Get, Uri);
                    if (fields != null)
                        message.Content = new FormUrlEncodedContent(fields);
                    using (HttpResponseMessage reply = await HTTPManager.Client.SendAsync(message))
                    {
                        var response = new HTTPResponse { StatusCode = (int)reply.StatusCode, Message = reply.ReasonPhrase, Data = await reply.Content.ReadAsByteArrayAsync() };
                        HTTPManager.Enqueue(() =>
                        {
                            State = HTTPRequestStates.Finished;
                            Response = response;
                            // Unlike BestHTTP, which reports progress again and again as data
                            // arrives, this stub calls OnProgress only once, after the whole body
                            // has been read, with both counts set to the body length. It never
                            // calls it when the request fails.
                            if (OnProgress != null)
                                OnProgress(this, response.Data.Length, response.Data.Length);
                            if (callback != null)
                                callback(this, response);
                        });
                    }
                }
                catch (Exception ex)
                {
                    HTTPManager.Enqueue(() =>
                    {
                        State = HTTPRequestStates.Error;
                        Exception = ex;
                        if (callback != null)
                            callback(this, null);
                    });
                }
            });
            return this;
        }
    }
}
