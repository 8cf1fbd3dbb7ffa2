/*
 * Declares WebSocket, TcpClient and NetworkStream types that only hold data. The constructors
 * store their arguments, and the callbacks, request and response objects and flags are plain
 * properties or fields with no logic, so nothing here opens a connection or invokes a callback.
 * Their setters are internal, so only code in the same assembly can assign them.
 */
using System;
using UnityEngine;

namespace CrusadersGame.MetroCompatabilityScripts
{
    class WebSocket
    {
        private Uri uri;

        public WebSocket(Uri uri)
        {
            this.uri = uri;
        }

        public Action<WebSocket, string> OnMessage { get; internal set; }
        public Action<CrusadersGame.MetroCompatabilityScripts.WebSocket> OnOpen { get; internal set; }
        public Action<CrusadersGame.MetroCompatabilityScripts.WebSocket,Byte[]> OnBinary { get; internal set; }
        public Action<CrusadersGame.MetroCompatabilityScripts.WebSocket, UInt16, string> OnClosed { get; internal set; }
        public Action<CrusadersGame.MetroCompatabilityScripts.WebSocket, Exception> OnError { get; internal set; }
        public Action<CrusadersGame.MetroCompatabilityScripts.WebSocket, string> OnErrorDesc { get; internal set; }
        public Request InternalRequest { get; internal set; }
        public bool IsOpen { get; internal set; }

        /// <summary>
        /// Request only links to a Response, whose status code and message are both strings.
        /// </summary>
        public class Request
        {
            public Response Response;
        }

        public class Response
        {
            public string StatusCode;
            public string Message;
        }
    }

    class TcpClient
    {
        private string v;
        private int port;

        public TcpClient(string v, int port)
        {
            this.v = v;
            this.port = port;
        }
    }

    class NetworkStream
    {
        public bool DataAvailable { get; internal set; }
    }
}
