// Stand-in for the Crestron SIMPL# SDK's HTTPS client (Crestron.SimplSharp.Net.Https), which no
// registry serves. It holds only the members that CrestronHttpTransport calls and sends the
// requests for real through System.Net.Http, with certificate checks off when asked.
using System;
using System.Net.Security;
using Crestron.SimplSharp.Net.Http;

namespace Crestron.SimplSharp.Net.Https
{
    /// <summary>
    /// This client wraps the same Dispatcher as the HTTP client and adds a certificate callback
    /// that captures PeerVerification and HostVerification as they stand at dispatch. With peer
    /// verification off, any certificate passes. With host verification off, a name mismatch is the
    /// only error it forgives.
    /// </summary>
    public enum RequestType { Get, Post, Put, Delete, Patch }

    public enum HTTPS_CALLBACK_ERROR { COMPLETED_OK, REQUEST_TIMEOUT, CONNECTION_FAILED, ABORTED }

    public delegate void HttpsClientResponseCallback(HttpsClientResponse response, HTTPS_CALLBACK_ERROR error);

    public sealed class UrlParser
    {
        public UrlParser(string url) { Url = url; }
        public string Url { get; private set; }
    }

    public sealed class HttpsClientRequest
    {
        public HttpsClientRequest() { Header = new HttpHeaders(); }
        public UrlParser Url { get; set; }
        public RequestType RequestType { get; set; }
        public bool KeepAlive { get; set; }
        public string ContentString { get; set; }
        public HttpHeaders Header { get; private set; }
    }

    public sealed class HttpsClientResponse : IDisposable
    {
        public int Code { get; internal set; }
        public string ContentString { get; internal set; }
        public void Dispose() { }
    }

    public sealed class HttpsClient : IDisposable
    {
        public enum DISPATCHASYNC_ERROR { PENDING, INVALID_REQUEST, CLIENT_DISPOSED }

        private readonly Dispatcher _dispatcher = new Dispatcher();
        public bool TimeoutEnabled { get; set; }
        /// <summary>Seconds.</summary>
        public int Timeout { get; set; }
        public bool KeepAlive { get; set; }
        public bool AllowAutoRedirect { get; set; }
        public bool PeerVerification { get; set; }
        public bool HostVerification { get; set; }

        public DISPATCHASYNC_ERROR DispatchAsync(HttpsClientRequest request, HttpsClientResponseCallback callback)
        {
            if (request == null || request.Url == null || callback == null)
            {
                return DISPATCHASYNC_ERROR.INVALID_REQUEST;
            }
            bool peer = PeerVerification, host = HostVerification;
            RemoteCertificateValidationCallback validate = delegate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
            {
                if (!peer)
                {
                    return true;
                }
                return (host ? errors : errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None;
            };
            bool started = _dispatcher.Start(request.Url.Url, request.RequestType.ToString(), request.KeepAlive,
                request.ContentString, request.Header, TimeoutEnabled ? Timeout : 0, AllowAutoRedirect, validate,
                delegate(int code, string body, Dispatcher.Failure failure)
                {
                    HTTPS_CALLBACK_ERROR error = failure == Dispatcher.Failure.None ? HTTPS_CALLBACK_ERROR.COMPLETED_OK
                        : failure == Dispatcher.Failure.Timeout ? HTTPS_CALLBACK_ERROR.REQUEST_TIMEOUT
                        : failure == Dispatcher.Failure.Aborted ? HTTPS_CALLBACK_ERROR.ABORTED
                        : HTTPS_CALLBACK_ERROR.CONNECTION_FAILED;
                    callback(failure == Dispatcher.Failure.None ? new HttpsClientResponse { Code = code, ContentString = body } : null, error);
                });
            return started ? DISPATCHASYNC_ERROR.PENDING : DISPATCHASYNC_ERROR.CLIENT_DISPOSED;
        }

        public void Abort() { _dispatcher.Abort(); }
        public void Dispose() { _dispatcher.Dispose(); }
    }
}
