// Stand-in for the BestHTTP web socket, handed on to System.Net.WebSockets. Its events are queued
// and run on the main thread by HTTPManager.OnUpdate, like the request callbacks.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BestHTTP.WebSocket
{
    public class WebSocket
    {
        public Action<WebSocket> OnOpen;
        public Action<WebSocket, string> OnMessage;
        public Action<WebSocket, byte[]> OnBinary;
        public Action<WebSocket, ushort, string> OnClosed;
        public Action<WebSocket, Exception> OnError;
        public Action<WebSocket, string> OnErrorDesc;

        /// <summary>
        /// The opening request; its Response holds the server's status when the handshake is refused.
        /// </summary>
        public HTTPRequest InternalRequest;

        private readonly ClientWebSocket socket = new ClientWebSocket();
        private Task sending = Task.CompletedTask;

        public WebSocket(Uri uri)
        {
            InternalRequest = new HTTPRequest(uri, null);
            socket.Options.CollectHttpResponseDetails = true;
        }

        public bool IsOpen
        {
            get { return socket.State == WebSocketState.Open; }
        }

        public void Open()
        {
            Task.Run(async () =>
            {
                try
                {
                    await socket.ConnectAsync(InternalRequest.Uri, CancellationToken.None);
                    HTTPManager.Enqueue(() => OnOpen?.Invoke(this));
                    await Receive();
                }
                catch (Exception ex)
                {
                    if (socket.HttpStatusCode != 0)
                        InternalRequest.Response = new HTTPResponse { StatusCode = (int)socket.HttpStatusCode, Message = socket.HttpStatusCode.ToString() };
                    HTTPManager.Enqueue(() =>
                    {
                        OnError?.Invoke(this, ex);
                        OnErrorDesc?.Invoke(this, ex.Message);
                    });
                }
            });
        }

        private async Task Receive()
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (socket.State == WebSocketState.CloseReceived)
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                    ushort code = (ushort)(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure);
                    string reason = result.CloseStatusDescription ?? string.Empty;
                    HTTPManager.Enqueue(() => OnClosed?.Invoke(this, code, reason));
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                byte[] data = message.ToArray();
                message.SetLength(0);
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    string text = Encoding.UTF8.GetString(data);
                    HTTPManager.Enqueue(() => OnMessage?.Invoke(this, text));
                }
                else
                    HTTPManager.Enqueue(() => OnBinary?.Invoke(this, data));
            }
        }

        /// <summary>
        /// Messages go out one after another, in the order sent.
        /// </summary>
        public void Send(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            lock (socket)
                sending = sending.ContinueWith(_ => socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap();
        }

        /// <summary>
        /// OnClosed follows once the server has answered the close.
        /// </summary>
        public void Close()
        {
            if (IsOpen)
                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
        }
    }
}
