using System;
using System.Threading;
using DeviceStandIn;
using IxveVio;
using Torsaren.Crestron.Core;
using Xunit;

namespace IxveVio.Tests
{
    /// <summary>The rules of CrestronHttpTransport that every job rests on.</summary>
    public class TransportTests
    {
        /// <summary>
        /// Blocks until the transport's callback sets the event, up to 15 seconds. The response is
        /// captured inside the callback and read only after the wait succeeds.
        /// </summary>
        private static TransportResponse Send(CrestronHttpTransport transport, string path)
        {
            TransportResponse received = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                transport.Send(new ApiRequest { Path = path }, delegate(TransportResponse response) { received = response; done.Set(); });
                Assert.True(done.Wait(TimeSpan.FromSeconds(15)), "no callback");
            }
            return received;
        }

        [Fact]
        public void SendBeforeConfigureReportsNotConfiguredThroughTheCallback()
        {
            using (CrestronHttpTransport transport = new CrestronHttpTransport())
            {
                TransportResponse response = Send(transport, "/x");
                Assert.False(response.Success);
                // The failure arrives as a response carrying the exception type name, not as a
                // thrown exception.
                Assert.Equal("Crestron transport failed: InvalidOperationException", response.ErrorMessage);
            }
        }

        [Theory]
        [InlineData(false, "{0}")]
        [InlineData(true, "http://{0}")]
        public void ConfigureAddsTheSchemeAndSwitchesToHttps(bool https, string endpoint)
        {
            using (DeviceHost device = DeviceHost.Start("N50N60", 0, https, null))
            using (CrestronHttpTransport transport = new CrestronHttpTransport())
            {
                transport.Configure(string.Format(endpoint, device.Endpoint), https, true);
                TransportResponse response = Send(transport, "no/such/path");
                Assert.Null(response.ErrorMessage);
                // A 404 comes back as a status code with no error message, so HTTP errors are kept
                // apart from transport failures.
                Assert.Equal(404, response.StatusCode);
            }
        }
    }
}
