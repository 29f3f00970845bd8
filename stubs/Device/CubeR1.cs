// Stand-in for the CubeR1 device family: its HTTP/JSON API over the state document. It is not a device.
using System.Text.Json.Nodes;

namespace DeviceStandIn
{
    public sealed class CubeR1Device : Family
    {
        public CubeR1Device(JsonObject state) : base(state)
        {
        }

        protected override bool Authorized(Request request)
        {
            return false;
        }

        protected override Reply AuthFailure()
        {
            return Reply.Json(new JsonObject { ["result"] = "auth-failed" });
        }
    }
}
