// Stand-in for the Crestron SIMPL# SDK's WebSocket client
// (Crestron.SimplSharp.CrestronWebSocketClient), which no registry serves. It holds only the
// members that CrestronHttpTransport calls and talks for real through
// System.Net.WebSockets.ClientWebSocket.
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronWebSocketClient
{
    /// <summary>
    /// ConnectAsync, ReceiveAsync and SendAsync each return PENDING at once and report later from a
    /// pool thread through the matching callback property, read when the work finishes.
    /// ReceiveAsync posts one 64 KiB read per call, so the caller must post again for further
    /// fragments, and fragments after the first of a message come as continuations. A close, or a
    /// failed read, reports opcode CLOSE. SendAsync copies the data first and lets only one send
    /// run at a time through a one-slot semaphore. Dispose cancels pending work and aborts the
    /// socket.
    /// </summary>
    public sealed class WebSocketClient : IDisposable
    {
        public enum WEBSOCKET_RESULT_CODES
        {
            WEBSOCKET_CLIENT_SUCCESS,
            WEBSOCKET_CLIENT_PENDING,
            WEBSOCKET_CLIENT_ERROR,
            WEBSOCKET_CLIENT_NOT_CONNECTED,
            WEBSOCKET_CLIENT_DISPOSED
        }

        /// <summary>The frame opcodes of RFC 6455.</summary>
        public enum WEBSOCKET_PACKET_TYPES
        {
            LWS_WS_OPCODE_07__CONTINUATION = 0,
            LWS_WS_OPCODE_07__TEXT_FRAME = 1,
            LWS_WS_OPCODE_07__BINARY_FRAME = 2,
            LWS_WS_OPCODE_07__CLOSE = 8,
            LWS_WS_OPCODE_07__PING = 9,
            LWS_WS_OPCODE_07__PONG = 10
        }

        public delegate int ConnectionHandler(WEBSOCKET_RESULT_CODES error);
        public delegate int ReceiveHandler(byte[] data, uint length, WEBSOCKET_PACKET_TYPES opcode, WEBSOCKET_RESULT_CODES error);
        public delegate int SendHandler(WEBSOCKET_RESULT_CODES error);

        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);
        private bool _inMessage;

        public string URL { get; set; }
        public bool SSL { get; set; }
        public bool VerifyServerCertificate { get; set; }
        public bool KeepAlive { get; set; }
        public bool Connected { get { return _socket.State == WebSocketState.Open; } }
        public ConnectionHandler ConnectionCallBack { get; set; }
        public ReceiveHandler ReceiveCallBack { get; set; }
        public SendHandler SendCallBack { get; set; }

        public WEBSOCKET_RESULT_CODES ConnectAsync()
        {
            if (!VerifyServerCertificate)
            {
                _socket.Options.RemoteCertificateValidationCallback = delegate { return true; };
            }
            if (!KeepAlive)
            {
                _socket.Options.KeepAliveInterval = TimeSpan.Zero;
            }
            Uri uri = new Uri(URL);
            Task.Run(async delegate
            {
                WEBSOCKET_RESULT_CODES result = WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS;
                try
                {
                    await _socket.ConnectAsync(uri, _cancel.Token);
                }
                catch (Exception)
                {
                    result = WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_ERROR;
                }
                ConnectionHandler callback = ConnectionCallBack;
                if (callback != null)
                {
                    callback(result);
                }
            });
            return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_PENDING;
        }

        /// <summary>Posts one receive; ReceiveCallBack reports the fragment that arrives.</summary>
        public WEBSOCKET_RESULT_CODES ReceiveAsync()
        {
            if (!Connected)
            {
                return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_NOT_CONNECTED;
            }
            Task.Run(async delegate
            {
                byte[] buffer = new byte[65536];
                WEBSOCKET_PACKET_TYPES opcode = WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__CLOSE;
                WEBSOCKET_RESULT_CODES error = WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS;
                uint length = 0;
                try
                {
                    WebSocketReceiveResult received = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cancel.Token);
                    length = (uint)received.Count;
                    if (received.MessageType != WebSocketMessageType.Close)
                    {
                        opcode = _inMessage ? WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__CONTINUATION
                            : received.MessageType == WebSocketMessageType.Text ? WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__TEXT_FRAME
                            : WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__BINARY_FRAME;
                        _inMessage = !received.EndOfMessage;
                    }
                }
                catch (Exception)
                {
                    error = WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_ERROR;
                }
                ReceiveHandler callback = ReceiveCallBack;
                if (callback != null)
                {
                    callback(buffer, length, opcode, error);
                }
            });
            return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_PENDING;
        }

        /// <summary>
        /// Sends one whole frame; SendCallBack reports the outcome. ClientWebSocket answers pings
        /// itself, so a pong is accepted and not sent again.
        /// </summary>
        public WEBSOCKET_RESULT_CODES SendAsync(byte[] data, uint length, WEBSOCKET_PACKET_TYPES type)
        {
            if (!Connected)
            {
                return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_NOT_CONNECTED;
            }
            if (type == WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__PONG)
            {
                return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS;
            }
            WebSocketMessageType kind = type == WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__BINARY_FRAME
                ? WebSocketMessageType.Binary : WebSocketMessageType.Text;
            byte[] copy = new byte[length];
            Array.Copy(data, copy, (int)length);
            Task.Run(async delegate
            {
                WEBSOCKET_RESULT_CODES result = WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS;
                try
                {
                    await _sendGate.WaitAsync(_cancel.Token);
                    try
                    {
                        await _socket.SendAsync(new ArraySegment<byte>(copy), kind, true, _cancel.Token);
                    }
                    finally
                    {
                        _sendGate.Release();
                    }
                }
                catch (Exception)
                {
                    result = WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_ERROR;
                }
                SendHandler callback = SendCallBack;
                if (callback != null)
                {
                    callback(result);
                }
            });
            return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_PENDING;
        }

        public void Dispose()
        {
            _cancel.Cancel();
            _socket.Abort();
            _socket.Dispose();
        }
    }
}
