// Stand-in for the networked video devices: the web host shared by every family. It serves one
// family on 127.0.0.1, checks the family's token on every request but the open ones, answers 404
// for unknown paths and prints one line per request. It is not a device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DeviceStandIn
{
    /// <summary>One running stand-in. Tests start it on port 0 (a free port) and read Url.</summary>
    public sealed class DeviceHost : IDisposable
    {
        private readonly WebApplication _app;
        private readonly Family _family;

        private DeviceHost(WebApplication app, Family family, string url)
        {
            _app = app;
            _family = family;
            Url = url;
        }

        /// <summary>http(s)://127.0.0.1:port</summary>
        public string Url { get; private set; }

        /// <summary>host:port, as the bridge's Configure takes it.</summary>
        public string Endpoint { get { return new Uri(Url).Authority; } }

        /// <summary>Changes the device state as the device itself would, between requests.</summary>
        public void Update(Action<JsonObject> change)
        {
            lock (_family.Sync)
            {
                change(_family.State);
            }
        }

        public T Read<T>(Func<JsonObject, T> read)
        {
            lock (_family.Sync)
            {
                return read(_family.State);
            }
        }

        /// <summary>Starts the family on 127.0.0.1; without a state file the family's default one is used.</summary>
        public static DeviceHost Start(string familyName, int port, bool https, string stateFile)
        {
            string path = stateFile ?? Path.Combine(AppContext.BaseDirectory, "state", familyName + ".json");
            JsonObject state = JsonNode.Parse(File.ReadAllText(path)).AsObject();
            Family family = Family.Create(familyName, state);

            WebApplicationBuilder builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
            builder.Services.AddLogging();
            builder.Services.AddOptions();
            builder.WebHost.UseKestrelCore();
            X509Certificate2 certificate = https ? SelfSignedCertificate() : null;
            builder.WebHost.ConfigureKestrel(delegate(Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions options)
            {
                options.Listen(IPAddress.Loopback, port, delegate(Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions listen)
                {
                    if (certificate != null)
                    {
                        listen.UseHttps(certificate);
                    }
                });
            });
            WebApplication app = builder.Build();
            app.UseWebSockets();
            app.Run(delegate(HttpContext context) { return Handle(family, context); });
            app.StartAsync().GetAwaiter().GetResult();
            string address = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                .Features.Get<IServerAddressesFeature>().Addresses.First();
            int bound = new Uri(address.Replace("[::]", "127.0.0.1")).Port;
            return new DeviceHost(app, family, (https ? "https" : "http") + "://127.0.0.1:" + bound);
        }

        private static async Task Handle(Family family, HttpContext context)
        {
            string method = context.Request.Method;
            string path = context.Request.Path.Value ?? "/";
            Func<WebSocket, CancellationToken, Task> socket;
            if (context.WebSockets.IsWebSocketRequest && family.TryGetSocket(path, out socket))
            {
                Console.WriteLine(method + " " + path + " -> 101");
                using (WebSocket webSocket = await context.WebSockets.AcceptWebSocketAsync())
                {
                    try
                    {
                        await socket(webSocket, context.RequestAborted);
                    }
                    catch (Exception) when (context.RequestAborted.IsCancellationRequested || webSocket.State != WebSocketState.Open)
                    {
                    }
                }
                return;
            }
            string body;
            using (StreamReader reader = new StreamReader(context.Request.Body, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync();
            }
            Request request = new Request(method, path, context.Request.Query, context.Request.Headers, body);
            Reply reply;
            lock (family.Sync)
            {
                reply = family.Dispatch(request);
            }
            Console.WriteLine(method + " " + path + " -> " + reply.Status);
            context.Response.StatusCode = reply.Status;
            if (reply.Body != null)
            {
                context.Response.ContentType = reply.ContentType;
                await context.Response.WriteAsync(reply.Body);
            }
        }

        private static X509Certificate2 SelfSignedCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
                }
            }
        }

        /// <summary>Blocks until Ctrl+C or SIGTERM stops the host.</summary>
        public void WaitForShutdown()
        {
            _app.WaitForShutdownAsync().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)_app).Dispose();
        }
    }
}
