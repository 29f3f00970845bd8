// Stand-in for the D350 device family: its HTTP/JSON API over the state document. It is not a device.
using System.Text.Json.Nodes;

namespace DeviceStandIn
{
    public sealed class D350Device : Family
    {
        public D350Device(JsonObject state) : base(state)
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
