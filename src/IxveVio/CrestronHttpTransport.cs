/*
 * Carries API requests to a Crestron device over HTTP or HTTPS and keeps an optional WebSocket
 * open for realtime codec messages. Configure normalizes the endpoint, picks the scheme and builds
 * one of the two HTTP clients; Send then routes each request through that client and reports the
 * outcome through a Completion guard so the caller hears back once. StartRealtime derives a ws or
 * wss URL from the same base and hands it to the nested CodecSocketClient, which connects,
 * reassembles text frames, sends heartbeats and reconnects after failures until disposed. The
 * _sync lock guards the configuration, both clients and the socket reference, and Configure, Abort
 * and Dispose each stop the realtime socket before doing their own work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Crestron.SimplSharp.CrestronWebSocketClient;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Net.Https;
using Torsaren.Crestron.Core;

namespace IxveVio
{
    public sealed class CrestronHttpTransport : ITransport, IDisposable, IRealtimeTransport
    {
        /// <summary>
        /// Guards every field of this class; the realtime socket itself is started and disposed
        /// outside this lock.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Set while realtime is running; StopRealtime swaps it to null under the lock before
        /// disposing it, so concurrent stops dispose it once.
        /// </summary>
        private CodecSocketClient _codecSocket;
        /// <summary>
        /// Normalized endpoint with a scheme and no trailing slash; stays null until Configure
        /// succeeds, which Send checks before dispatching.
        /// </summary>
        private string _baseUrl;
        private bool _useHttps;
        private bool _allowSelfSigned;
        private bool _disposed;
        /// <summary>
        /// Configure disposes both clients and then creates only the one matching _useHttps, so
        /// Send always uses the client that fits the scheme.
        /// </summary>
        private HttpClient _http;
        private HttpsClient _https;

        public void StartRealtime(RealtimeMessageHandler message, RealtimeStatusHandler status)
        {
            CodecSocketClient client;
            lock (_sync)
            {
                ThrowIfDisposed();
                if (_codecSocket != null)
                {
                    return;
                }
                UriBuilder builder = new UriBuilder(_baseUrl)
                {
                    Scheme = _useHttps ? "wss" : "ws",
                    Path = RealtimeCodecProjection.N60CodecPath,
                    Query = string.Empty,
                    Fragment = string.Empty
                };
                client = new CodecSocketClient(builder.Uri.AbsoluteUri, _useHttps, _allowSelfSigned,
                    message, status);
                _codecSocket = client;
            }
            // Start runs after the lock is released, so connection work and the handlers it
            // triggers do not run under _sync.
            client.Start();
        }

        /// <summary>
        /// Takes the socket out under the lock and disposes it outside, so a second call finds null
        /// and does nothing.
        /// </summary>
        public void StopRealtime()
        {
            CodecSocketClient client;
            lock (_sync)
            {
                client = _codecSocket;
                _codecSocket = null;
            }
            if (client != null)
            {
                client.Dispose();
            }
        }

        public void Configure(string endpoint, bool useHttps, bool allowSelfSigned)
        {
            if (string.IsNullOrEmpty(endpoint))
            {
                throw new ArgumentException("Endpoint is required.");
            }
            // Realtime is stopped first because its URL was derived from the old base URL;
            // StartRealtime must be called again after reconfiguring.
            StopRealtime();

            string normalized = endpoint.Trim().TrimEnd('/');
            if (normalized.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                normalized = (useHttps ? "https://" : "http://") + normalized;
            }
            if (useHttps && normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                normalized = "https://" + normalized.Substring(7);
            }

            lock (_sync)
            {
                ThrowIfDisposed();
                _baseUrl = normalized;
                _useHttps = useHttps || normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                _allowSelfSigned = allowSelfSigned;
                // Old clients are aborted and disposed before new ones are built, so requests
                // still pending on them are cut off.
                DisposeClients();

                if (_useHttps)
                {
                    _https = new HttpsClient();
                    _https.TimeoutEnabled = true;
                    // Timeout of 10 with redirects not followed, the same as the plain HTTP client
                    // below.
                    _https.Timeout = 10;
                    _https.KeepAlive = true;
                    _https.AllowAutoRedirect = false;
                    // Self-signed mode switches off both peer and host verification together.
                    _https.PeerVerification = !_allowSelfSigned;
                    _https.HostVerification = !_allowSelfSigned;
                }
                else
                {
                    _http = new HttpClient();
                    _http.TimeoutEnabled = true;
                    _http.Timeout = 10;
                    _http.KeepAlive = true;
                    _http.AllowAutoRedirect = false;
                }
            }
        }

        /// <summary>
        /// Null arguments and a disposed transport throw; any other failure, including an
        /// unconfigured transport or a throwing dispatch, arrives through the callback instead,
        /// e.g. "Crestron transport failed: InvalidOperationException".
        /// </summary>
        public void Send(ApiRequest request, TransportCallback callback)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }
            lock (_sync)
            {
                ThrowIfDisposed();
                // Completion lets the caller's callback run at most once even if the async
                // delegate, the dispatch-failure path or the catch block below all report.
                Completion completion = new Completion(callback);
                try
                {
                    if (string.IsNullOrEmpty(_baseUrl))
                    {
                        throw new InvalidOperationException("Transport is not configured.");
                    }
                    if (_useHttps)
                    {
                        SendHttps(request, completion.Complete);
                    }
                    else
                    {
                        SendHttp(request, completion.Complete);
                    }
                }
                catch (Exception exception)
                {
                    completion.Complete(ExceptionResponse(exception));
                }
            }
        }

        /// <summary>
        /// Builds the request from base URL plus path, method, body, content type and headers, then
        /// dispatches it asynchronously; runs with _sync held by Send.
        /// </summary>
        private void SendHttp(ApiRequest source, TransportCallback callback)
        {
            HttpClientRequest request = new HttpClientRequest();
            request.Url = new global::Crestron.SimplSharp.Net.Http.UrlParser(Join(source.Path));
            request.RequestType = ParseHttpMethod(source.Method);
            request.KeepAlive = true;
            if (!string.IsNullOrEmpty(source.Body))
            {
                request.ContentString = source.Body;
            }
            if (!string.IsNullOrEmpty(source.ContentType))
            {
                request.Header.ContentType = source.ContentType;
            }
            foreach (KeyValuePair<string,string> header in source.Headers)
            {
                request.Header.SetHeaderValue(header.Key, header.Value);
            }

            // A null response, status 0 or any error code other than COMPLETED_OK gets
            // ErrorMessage from the error code name, and TimedOut when that name contains
            // "timeout". The response is disposed before the callback runs, so its body is read
            // into a string first.
            HttpClient.DISPATCHASYNC_ERROR result = _http.DispatchAsync(request, delegate(HttpClientResponse response, HTTP_CALLBACK_ERROR error)
            {
                TransportResponse normalized = new TransportResponse();
                try
                {
                    if (response != null)
                    {
                        normalized.StatusCode = response.Code;
                        normalized.Body = response.ContentString;
                    }
                    if (response == null || normalized.StatusCode == 0 || error != HTTP_CALLBACK_ERROR.COMPLETED_OK)
                    {
                        normalized.ErrorMessage = SafeError(error.ToString());
                        normalized.TimedOut = ContainsTimeout(normalized.ErrorMessage);
                    }
                }
                catch (Exception exception)
                {
                    normalized = ExceptionResponse(exception);
                }
                finally
                {
                    if (response != null)
                    {
                        response.Dispose();
                    }
                }
                callback(normalized);
            });

            // Any result other than PENDING means the request was not queued and the delegate will
            // not report, so the failure is reported here.
            if (result != HttpClient.DISPATCHASYNC_ERROR.PENDING)
            {
                callback(new TransportResponse { ErrorMessage = "HTTP dispatch failed: " + result.ToString() });
            }
        }

        /// <summary>
        /// Mirrors SendHttp with the HTTPS types; the same status-0 and error-code rules apply, and
        /// the client carries the verification settings from Configure.
        /// </summary>
        private void SendHttps(ApiRequest source, TransportCallback callback)
        {
            HttpsClientRequest request = new HttpsClientRequest();
            request.Url = new global::Crestron.SimplSharp.Net.Https.UrlParser(Join(source.Path));
            request.RequestType = ParseHttpsMethod(source.Method);
            request.KeepAlive = true;
            if (!string.IsNullOrEmpty(source.Body))
            {
                request.ContentString = source.Body;
            }
            if (!string.IsNullOrEmpty(source.ContentType))
            {
                request.Header.ContentType = source.ContentType;
            }
            foreach (KeyValuePair<string,string> header in source.Headers)
            {
                request.Header.SetHeaderValue(header.Key, header.Value);
            }

            HttpsClient.DISPATCHASYNC_ERROR result = _https.DispatchAsync(request, delegate(HttpsClientResponse response, HTTPS_CALLBACK_ERROR error)
            {
                TransportResponse normalized = new TransportResponse();
                try
                {
                    if (response != null)
                    {
                        normalized.StatusCode = response.Code;
                        normalized.Body = response.ContentString;
                    }
                    if (response == null || normalized.StatusCode == 0 || error != HTTPS_CALLBACK_ERROR.COMPLETED_OK)
                    {
                        normalized.ErrorMessage = SafeError(error.ToString());
                        normalized.TimedOut = ContainsTimeout(normalized.ErrorMessage);
                    }
                }
                catch (Exception exception)
                {
                    normalized = ExceptionResponse(exception);
                }
                finally
                {
                    if (response != null)
                    {
                        response.Dispose();
                    }
                }
                callback(normalized);
            });

            if (result != HttpsClient.DISPATCHASYNC_ERROR.PENDING)
            {
                callback(new TransportResponse { ErrorMessage = "HTTPS dispatch failed: " + result.ToString() });
            }
        }

        /// <summary>
        /// Owns one WebSocket at a time. _socket names the live attempt and every callback or timer
        /// first checks Current(socket), so events from a replaced or retired socket are ignored. A
        /// failure clears _socket and schedules Start after 10000 ms, repeating until Dispose sets
        /// _stopped.
        /// </summary>
        private sealed class CodecSocketClient : IDisposable
        {
            private readonly string _url;
            private readonly bool _ssl;
            private readonly bool _allowSelfSigned;
            private readonly RealtimeMessageHandler _message;
            private readonly RealtimeStatusHandler _status;
            /// <summary>
            /// Guards _socket, _timer, _stopped and _incoming.
            /// </summary>
            private readonly object _gate = new object();
            /// <summary>
            /// Holds the bytes of one text message spread over a text frame and its continuation
            /// frames.
            /// </summary>
            private readonly MemoryStream _incoming = new MemoryStream();
            private WebSocketClient _socket;
            /// <summary>
            /// One slot shared by the 15000 ms connect watchdog, the 30000 ms heartbeat and the
            /// 10000 ms reconnect; each new timer disposes the previous one.
            /// </summary>
            private Timer _timer;
            private bool _stopped;

            public CodecSocketClient(string url, bool ssl, bool allowSelfSigned,
                RealtimeMessageHandler message, RealtimeStatusHandler status)
            {
                _url = url;
                _ssl = ssl;
                _allowSelfSigned = allowSelfSigned;
                _message = message;
                _status = status;
            }

            /// <summary>
            /// Also the target of every reconnect timer.
            /// </summary>
            public void Start()
            {
                try
                {
                    StartAttempt();
                }
                catch
                {
                    // If StartAttempt threw after registering a socket, Fail retires it and
                    // schedules the retry; if it threw before, there is no socket for Fail to
                    // match, so the retry timer is set here directly.
                    WebSocketClient failed;
                    lock (_gate)
                    {
                        if (_stopped)
                        {
                            return;
                        }
                        failed = _socket;
                        if (failed == null)
                        {
                            if (_timer != null)
                            {
                                _timer.Dispose();
                            }
                            _timer = new Timer(delegate(object state) { Start(); }, null, 10000, Timeout.Infinite);
                        }
                    }
                    if (failed != null)
                    {
                        Fail(failed);
                    }
                    else
                    {
                        _status(false, "Codec WebSocket unavailable");
                    }
                }
            }

            /// <summary>
            /// Returns at once when stopped or when a socket is already current, so overlapping
            /// timer and Start calls produce a single connection attempt.
            /// </summary>
            private void StartAttempt()
            {
                WebSocketClient socket;
                lock (_gate)
                {
                    if (_stopped || _socket != null)
                    {
                        return;
                    }
                    socket = new WebSocketClient();
                    socket.URL = _url;
                    socket.SSL = _ssl;
                    socket.VerifyServerCertificate = !_allowSelfSigned;
                    socket.KeepAlive = false;
                    _socket = socket;
                    // Drops any partial message left from the previous connection.
                    _incoming.SetLength(0L);
                }

                // On success: reports connected, replaces the watchdog with the heartbeat timer,
                // posts the first read and sends one heartbeat immediately.
                socket.ConnectionCallBack = delegate(WebSocketClient.WEBSOCKET_RESULT_CODES error)
                {
                    if (!Current(socket))
                    {
                        return 0;
                    }
                    if (error != WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS)
                    {
                        Fail(socket);
                    }
                    else
                    {
                        _status(true, "Codec WebSocket connected");
                        ArmHeartbeat(socket);
                        Receive(socket);
                        Heartbeat(socket);
                    }
                    return 0;
                };
                // Each call handles one frame and then posts the next read, so reading continues
                // only while frames arrive without error; a close frame or an error code fails the
                // connection.
                socket.ReceiveCallBack = delegate(byte[] data, uint length, WebSocketClient.WEBSOCKET_PACKET_TYPES opcode, WebSocketClient.WEBSOCKET_RESULT_CODES error)
                {
                    if (!Current(socket))
                    {
                        return 0;
                    }
                    if (error != WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS ||
                        opcode == WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__CLOSE)
                    {
                        Fail(socket);
                    }
                    else
                    {
                        string realtime = null;
                        if (opcode == WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__TEXT_FRAME ||
                            opcode == WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__CONTINUATION)
                        {
                            lock (_gate)
                            {
                                if (_socket != socket || _stopped)
                                {
                                    return 0;
                                }
                                // A text frame starts a new message; continuation frames append to
                                // it.
                                if (opcode == WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__TEXT_FRAME)
                                {
                                    _incoming.SetLength(0L);
                                }
                                // The limit is checked against the buffered byte count; null data,
                                // a length beyond the array or a message past
                                // MaximumMessageCharacters discards the whole buffer.
                                if (data != null && length <= (uint)data.Length &&
                                    _incoming.Length + length <= RealtimeCodecProjection.MaximumMessageCharacters)
                                {
                                    _incoming.Write(data, 0, (int)length);
                                    // The whole buffer is decoded and tried after each frame;
                                    // while TryNormalize rejects it, e.g. JSON split over two
                                    // frames, the bytes stay buffered for the next continuation.
                                    // Once accepted, the text is kept for delivery and the buffer
                                    // cleared.
                                    string payload = Encoding.UTF8.GetString(_incoming.ToArray());
                                    JsonValue parsed;
                                    if (RealtimeCodecProjection.TryNormalize(payload, 0L, out parsed))
                                    {
                                        realtime = payload;
                                        _incoming.SetLength(0L);
                                    }
                                }
                                else
                                {
                                    _incoming.SetLength(0L);
                                }
                            }
                        }
                        else if (opcode == WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__PING)
                        {
                            try
                            {
                                // Answers a ping with a pong carrying the same payload.
                                socket.SendAsync(data, length,
                                    WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__PONG);
                            }
                            catch
                            {
                                Fail(socket);
                            }
                        }
                        // The message handler runs outside _gate and only if this socket is still
                        // current.
                        if (realtime != null && Current(socket))
                        {
                            _message(realtime);
                        }
                        Receive(socket);
                    }
                    return 0;
                };
                // Any failed send, heartbeat or pong, fails the whole connection.
                socket.SendCallBack = delegate(WebSocketClient.WEBSOCKET_RESULT_CODES error)
                {
                    if (error != WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS)
                    {
                        Fail(socket);
                    }
                    return 0;
                };

                lock (_gate)
                {
                    if (_stopped || _socket != socket)
                    {
                        return;
                    }
                    if (_timer != null)
                    {
                        _timer.Dispose();
                    }
                    // If the socket is still current but not connected 15000 ms later, it is
                    // failed so the retry path runs.
                    _timer = new Timer(delegate(object state)
                    {
                        if (Current(socket) && !socket.Connected)
                        {
                            Fail(socket);
                        }
                    }, null, 15000, Timeout.Infinite);
                }
                try
                {
                    // ConnectAsync returning neither SUCCESS nor PENDING is treated as an
                    // immediate failure.
                    if (Current(socket) && !Accepted(socket.ConnectAsync()))
                    {
                        Fail(socket);
                    }
                }
                catch
                {
                    Fail(socket);
                }
            }

            /// <summary>
            /// Posts one asynchronous read; a rejected or throwing call fails the socket.
            /// </summary>
            private void Receive(WebSocketClient socket)
            {
                if (!Current(socket))
                {
                    return;
                }
                try
                {
                    if (!Accepted(socket.ReceiveAsync()))
                    {
                        Fail(socket);
                    }
                }
                catch
                {
                    Fail(socket);
                }
            }

            /// <summary>
            /// Replaces the connect watchdog with a timer that first fires after 30000 ms and then
            /// every 30000 ms.
            /// </summary>
            private void ArmHeartbeat(WebSocketClient socket)
            {
                lock (_gate)
                {
                    if (_stopped || _socket != socket)
                    {
                        return;
                    }
                    if (_timer != null)
                    {
                        _timer.Dispose();
                    }
                    _timer = new Timer(delegate(object state) { Heartbeat(socket); }, null, 30000, 30000);
                }
            }

            /// <summary>
            /// Sends the heartbeat text as a text frame; skipped for stale sockets.
            /// </summary>
            private void Heartbeat(WebSocketClient socket)
            {
                if (!Current(socket))
                {
                    return;
                }
                byte[] data = Encoding.UTF8.GetBytes(RealtimeCodecProjection.Heartbeat);
                try
                {
                    if (!Accepted(socket.SendAsync(data, (uint)data.Length,
                        WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__TEXT_FRAME)))
                    {
                        Fail(socket);
                    }
                }
                catch
                {
                    Fail(socket);
                }
            }

            /// <summary>
            /// Only the current socket can fail, so several callbacks reporting the same broken
            /// socket cause one retirement, one status report and one retry timer. Disposal and the
            /// status report happen outside _gate.
            /// </summary>
            private void Fail(WebSocketClient socket)
            {
                lock (_gate)
                {
                    if (_stopped || _socket != socket)
                    {
                        return;
                    }
                    _socket = null;
                    _incoming.SetLength(0L);
                    if (_timer != null)
                    {
                        _timer.Dispose();
                    }
                    _timer = new Timer(delegate(object state) { Start(); }, null, 10000, Timeout.Infinite);
                }
                Retire(socket);
                _status(false, "Codec WebSocket unavailable");
            }

            /// <summary>
            /// True only for the socket registered by the latest attempt, and never after Dispose.
            /// </summary>
            private bool Current(WebSocketClient socket)
            {
                lock (_gate)
                {
                    return !_stopped && _socket == socket;
                }
            }

            /// <summary>
            /// PENDING counts as accepted because the async calls finish later through the
            /// callbacks.
            /// </summary>
            private static bool Accepted(WebSocketClient.WEBSOCKET_RESULT_CODES code)
            {
                return code == WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS ||
                    code == WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_PENDING;
            }

            /// <summary>
            /// Disposes on a thread-pool thread and swallows its exceptions, so the caller,
            /// including the socket's own callbacks, does not wait on the disposal.
            /// </summary>
            private static void Retire(WebSocketClient socket)
            {
                ThreadPool.QueueUserWorkItem(delegate(object state)
                {
                    try
                    {
                        socket.Dispose();
                    }
                    catch
                    {
                    }
                });
            }

            /// <summary>
            /// Once _stopped is set, pending callbacks, timers and Start calls do nothing and no
            /// further reconnect is scheduled.
            /// </summary>
            public void Dispose()
            {
                WebSocketClient socket;
                lock (_gate)
                {
                    _stopped = true;
                    socket = _socket;
                    _socket = null;
                    if (_timer != null)
                    {
                        _timer.Dispose();
                    }
                    _timer = null;
                    _incoming.SetLength(0L);
                }
                if (socket != null)
                {
                    Retire(socket);
                }
            }
        }

        /// <summary>
        /// Stops realtime and aborts pending requests on the current clients but keeps the clients
        /// and configuration; does nothing more after Dispose.
        /// </summary>
        public void Abort()
        {
            StopRealtime();
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                if (_http != null)
                {
                    _http.Abort();
                }
                if (_https != null)
                {
                    _https.Abort();
                }
            }
        }

        /// <summary>
        /// Repeat calls still run StopRealtime but skip the rest; after the first call Send,
        /// StartRealtime and Configure throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            StopRealtime();
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                DisposeClients();
            }
        }

        /// <summary>
        /// Called with _sync held, from Configure and Dispose.
        /// </summary>
        private void DisposeClients()
        {
            if (_http != null)
            {
                _http.Abort();
                _http.Dispose();
                _http = null;
            }
            if (_https != null)
            {
                _https.Abort();
                _https.Dispose();
                _https = null;
            }
        }

        /// <summary>
        /// The base URL has no trailing slash, so one slash is inserted when the path lacks it:
        /// "status" and "/status" both give base + "/status", and null gives base + "/".
        /// </summary>
        private string Join(string path)
        {
            return _baseUrl + (path != null && path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + (path ?? string.Empty));
        }

        /// <summary>
        /// Case-insensitive match on the word "timeout" anywhere in the text.
        /// </summary>
        private static bool ContainsTimeout(string value)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Caps error text at 256 characters; null or empty becomes "Transport error.".
        /// </summary>
        private static string SafeError(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "Transport error.";
            }
            return value.Length <= 256 ? value : value.Substring(0, 256);
        }

        /// <summary>
        /// Uses only the exception's type name, never its message; e.g. TimeoutException sets
        /// TimedOut and AuthenticationException sets TlsFailure.
        /// </summary>
        private static TransportResponse ExceptionResponse(Exception exception)
        {
            string safe = exception.GetType().Name;
            return new TransportResponse
            {
                ErrorMessage = "Crestron transport failed: " + safe,
                TimedOut = ContainsTimeout(safe),
                TlsFailure = safe.IndexOf("Certificate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    safe.IndexOf("Authentication", StringComparison.OrdinalIgnoreCase) >= 0
            };
        }

        /// <summary>
        /// Case-insensitive; null gives GET and any unlisted method, e.g. HEAD, also falls back to
        /// GET.
        /// </summary>
        private static global::Crestron.SimplSharp.Net.Http.RequestType ParseHttpMethod(string method)
        {
            string value = (method ?? "GET").ToUpperInvariant();
            if (value == "POST")
            {
                return global::Crestron.SimplSharp.Net.Http.RequestType.Post;
            }
            if (value == "PUT")
            {
                return global::Crestron.SimplSharp.Net.Http.RequestType.Put;
            }
            if (value == "DELETE")
            {
                return global::Crestron.SimplSharp.Net.Http.RequestType.Delete;
            }
            if (value == "PATCH")
            {
                return global::Crestron.SimplSharp.Net.Http.RequestType.Patch;
            }
            return global::Crestron.SimplSharp.Net.Http.RequestType.Get;
        }

        /// <summary>
        /// Same mapping as ParseHttpMethod, for the HTTPS request types.
        /// </summary>
        private static global::Crestron.SimplSharp.Net.Https.RequestType ParseHttpsMethod(string method)
        {
            string value = (method ?? "GET").ToUpperInvariant();
            if (value == "POST")
            {
                return global::Crestron.SimplSharp.Net.Https.RequestType.Post;
            }
            if (value == "PUT")
            {
                return global::Crestron.SimplSharp.Net.Https.RequestType.Put;
            }
            if (value == "DELETE")
            {
                return global::Crestron.SimplSharp.Net.Https.RequestType.Delete;
            }
            if (value == "PATCH")
            {
                return global::Crestron.SimplSharp.Net.Https.RequestType.Patch;
            }
            return global::Crestron.SimplSharp.Net.Https.RequestType.Get;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("CrestronHttpTransport");
            }
        }

        /// <summary>
        /// Wraps one TransportCallback so it fires once per Send.
        /// </summary>
        private sealed class Completion
        {
            private readonly TransportCallback _callback;
            private int _completed;

            public Completion(TransportCallback callback)
            {
                _callback = callback;
            }

            public void Complete(TransportResponse response)
            {
                // Interlocked.Exchange lets only the first caller see 0, even when two threads
                // race.
                if (Interlocked.Exchange(ref _completed, 1) == 0)
                {
                    _callback(response);
                }
            }
        }
    }
}
