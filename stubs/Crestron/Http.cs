// Stand-in for the Crestron SIMPL# SDK's HTTP client (Crestron.SimplSharp.Net.Http), which no
// registry serves. It holds only the members that CrestronHttpTransport calls and sends the
// requests for real through System.Net.Http.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.Net.Http
{
    /// <summary>
    /// DispatchAsync hands each request to a Dispatcher, which creates one System.Net.Http client
    /// on its first request, using that call's redirect and certificate settings. The Dispatcher
    /// sends the request on a pool thread under a token linked to the per-request timeout and the
    /// current abort source. It then maps the outcome to HTTP_CALLBACK_ERROR and gives the callback
    /// a null response on any failure. A timeout of 0, or TimeoutEnabled off, means no time limit.
    /// Abort cancels only requests already in flight, because it swaps in a fresh token source.
    /// </summary>
    public enum RequestType { Get, Post, Put, Delete, Patch }

    public enum HTTP_CALLBACK_ERROR { COMPLETED_OK, REQUEST_TIMEOUT, CONNECTION_FAILED, ABORTED }

    public delegate void HttpClientResponseCallback(HttpClientResponse response, HTTP_CALLBACK_ERROR error);

    public sealed class UrlParser
    {
        public UrlParser(string url) { Url = url; }
        public string Url { get; private set; }
        public override string ToString() { return Url; }
    }

    /// <summary>Request headers; the content type travels with the body.</summary>
    public sealed class HttpHeaders
    {
        internal readonly List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();
        public string ContentType { get; set; }

        public void SetHeaderValue(string name, string value)
        {
            if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                ContentType = value;
                return;
            }
            Values.RemoveAll(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase));
            Values.Add(new KeyValuePair<string, string>(name, value));
        }
    }

    public sealed class HttpClientRequest
    {
        public HttpClientRequest() { Header = new HttpHeaders(); }
        public UrlParser Url { get; set; }
        public RequestType RequestType { get; set; }
        public bool KeepAlive { get; set; }
        public string ContentString { get; set; }
        public HttpHeaders Header { get; private set; }
    }

    public sealed class HttpClientResponse : IDisposable
    {
        public int Code { get; internal set; }
        public string ContentString { get; internal set; }
        public void Dispose() { }
    }

    public sealed class HttpClient : IDisposable
    {
        public enum DISPATCHASYNC_ERROR { PENDING, INVALID_REQUEST, CLIENT_DISPOSED }

        private readonly Dispatcher _dispatcher = new Dispatcher();
        public bool TimeoutEnabled { get; set; }
        /// <summary>Seconds.</summary>
        public int Timeout { get; set; }
        public bool KeepAlive { get; set; }
        public bool AllowAutoRedirect { get; set; }

        public DISPATCHASYNC_ERROR DispatchAsync(HttpClientRequest request, HttpClientResponseCallback callback)
        {
            if (request == null || request.Url == null || callback == null)
            {
                return DISPATCHASYNC_ERROR.INVALID_REQUEST;
            }
            bool started = _dispatcher.Start(request.Url.Url, request.RequestType.ToString(), request.KeepAlive,
                request.ContentString, request.Header, TimeoutEnabled ? Timeout : 0, AllowAutoRedirect, null,
                delegate(int code, string body, Dispatcher.Failure failure)
                {
                    HTTP_CALLBACK_ERROR error = failure == Dispatcher.Failure.None ? HTTP_CALLBACK_ERROR.COMPLETED_OK
                        : failure == Dispatcher.Failure.Timeout ? HTTP_CALLBACK_ERROR.REQUEST_TIMEOUT
                        : failure == Dispatcher.Failure.Aborted ? HTTP_CALLBACK_ERROR.ABORTED
                        : HTTP_CALLBACK_ERROR.CONNECTION_FAILED;
                    callback(failure == Dispatcher.Failure.None ? new HttpClientResponse { Code = code, ContentString = body } : null, error);
                });
            return started ? DISPATCHASYNC_ERROR.PENDING : DISPATCHASYNC_ERROR.CLIENT_DISPOSED;
        }

        public void Abort() { _dispatcher.Abort(); }
        public void Dispose() { _dispatcher.Dispose(); }
    }

    /// <summary>
    /// Sends each request on a pool thread and reports its outcome once. Shared by the HTTP and
    /// HTTPS clients.
    /// </summary>
    internal sealed class Dispatcher : IDisposable
    {
        internal enum Failure { None, Timeout, Aborted, Connection }

        private readonly object _sync = new object();
        private System.Net.Http.HttpClient _client;
        private CancellationTokenSource _abort = new CancellationTokenSource();
        private bool _disposed;

        internal bool Start(string url, string method, bool keepAlive, string body, HttpHeaders headers,
            int timeoutSeconds, bool allowRedirect, RemoteCertificateValidationCallback validate,
            Action<int, string, Failure> done)
        {
            System.Net.Http.HttpClient client;
            CancellationToken abort;
            lock (_sync)
            {
                if (_disposed)
                {
                    return false;
                }
                if (_client == null)
                {
                    SocketsHttpHandler handler = new SocketsHttpHandler { AllowAutoRedirect = allowRedirect };
                    if (validate != null)
                    {
                        handler.SslOptions.RemoteCertificateValidationCallback = validate;
                    }
                    _client = new System.Net.Http.HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
                }
                client = _client;
                abort = _abort.Token;
            }
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), url);
            message.Headers.ConnectionClose = !keepAlive;
            if (body != null)
            {
                message.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
            }
            if (!string.IsNullOrEmpty(headers.ContentType) && message.Content != null)
            {
                message.Content.Headers.TryAddWithoutValidation("Content-Type", headers.ContentType);
            }
            foreach (KeyValuePair<string, string> header in headers.Values)
            {
                message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            Task.Run(async delegate
            {
                int code = 0;
                string text = null;
                Failure failure = Failure.None;
                using (CancellationTokenSource timeout = timeoutSeconds > 0
                    ? new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)) : new CancellationTokenSource())
                using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, abort))
                {
                    try
                    {
                        using (HttpResponseMessage response = await client.SendAsync(message, linked.Token))
                        {
                            code = (int)response.StatusCode;
                            text = await response.Content.ReadAsStringAsync(linked.Token);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        failure = abort.IsCancellationRequested ? Failure.Aborted : Failure.Timeout;
                    }
                    catch (Exception)
                    {
                        failure = Failure.Connection;
                    }
                }
                done(code, text, failure);
            });
            return true;
        }

        /// <summary>Cancels the requests in flight; later requests go out as usual.</summary>
        internal void Abort()
        {
            lock (_sync)
            {
                _abort.Cancel();
                _abort = new CancellationTokenSource();
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                _abort.Cancel();
                if (_client != null)
                {
                    _client.Dispose();
                }
            }
        }
    }
}
