// Stand-in for the N50N60 device family: its HTTP/JSON API over the state document. It is not a device.
using System.Text.Json.Nodes;

namespace DeviceStandIn
{
    public sealed class N50N60Device : Family
    {
        public N50N60Device(JsonObject state) : base(state)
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
