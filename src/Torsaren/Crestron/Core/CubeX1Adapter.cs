/*
 * Drives the X1 matrix API under /api/cube/v2 and keeps its readbacks in a matrix section of the
 * canonical state. Build validates ids and names, then produces a form-encoded login or JSON
 * requests carrying a Bearer token. ParseEnvelope maps HTTP and device error codes to canonical
 * errors, and Parse checks panel, source, system and pre-pull payloads. Apply stores them with
 * per-section valid flags. Verify compares a panel detail or pre-pull readback with the original
 * request to confirm a mutation.
 */
using System;
using System.Collections.Generic;

namespace Torsaren.Crestron.Core
{
    /// <summary>
    /// Each valid flag tells whether its field holds a successful readback. Apply clears a flag on
    /// a failed read or a login and leaves the stale value in place.
    /// </summary>
    public sealed class MatrixState
    {
        /// <summary>
        /// Panel details keyed by panel id. The whole map is cleared when any panel read fails or a
        /// login succeeds.
        /// </summary>
        public readonly Dictionary<int,JsonValue> Panels=new Dictionary<int,JsonValue>();
        public JsonValue PanelList=JsonValue.Array();
        public JsonValue Sources=JsonValue.Array();
        public JsonValue System=JsonValue.Object();
        public bool SourcesValid,SystemValid,PreparePullValid;
        public bool PreparePull;
        public JsonValue Redundancy=JsonValue.Object();
    }
    public sealed class CubeX1Adapter:DeviceAdapterBase
    {
        public override AdapterFamily Family{get{return AdapterFamily.CubeX1;}}
        /// <summary>
        /// The same six capabilities are returned for any model, so Apply passes null.
        /// </summary>
        public override CapabilitySet CreateCapabilities(string model)
        {
            CapabilitySet c=new CapabilitySet();foreach(string n in new string[] {"Matrix","Source","MatrixPresets","DeferredReadback","PreparePull","NetworkRead"})c.Set(n,true);return c;
        }
        /// <summary>
        /// Accepts a whole JSON number from 1 to 65535: 7 and 7.0 pass, while 7.5, 0, 70000, a
        /// numeric string or a missing key all throw.
        /// </summary>
        public static int Id(JsonValue a,string key)
        {
            int id=a.Get(key).AsInt(0);
            if(a.Get(key).Kind!=JsonKind.Number||a.Get(key).NumberValue!=id||id<1||id>65535)throw new ArgumentException("Expected ID 1-65535: "+key);
            return id;
        }
        private static JsonValue Number(int id)
        {
            return JsonValue.From(id);
        }
        /// <summary>
        /// Blank names, names over 64 characters and names containing CR, LF or NUL are refused.
        /// Unlike R1 channel names, slashes and colons are allowed.
        /// </summary>
        private static string Name(JsonValue a)
        {
            string v=a.Get("name").AsString("");
            if(String.IsNullOrWhiteSpace(v)||v.Length>64||v.IndexOfAny(new char[] {'\r','\n','\0'})>=0)throw new ArgumentException("Use a preset name of 1-64 characters.");
            return v;
        }
        public override ApiRequest Build(DeviceOperation op,JsonValue a,AuthContext auth)
        {
            string p;JsonValue b=null;
            switch(op)
            {
                case DeviceOperation.Authenticate:
                    // X1 login uses form fields.
                    return new ApiRequest {Path="/api/cube/v2/user/login",Method="POST",ContentType="application/x-www-form-urlencoded",Body="username="+Uri.EscapeDataString(a.Get("username").AsString(""))+"&password="+Uri.EscapeDataString(a.Get("password").AsString("")),Headers={{"language","en"},{"screen","false"}}};
                case DeviceOperation.GetDeviceInfo:
                case DeviceOperation.GetFirmware:p="server/version";break;
                case DeviceOperation.GetHostname:p="server/device/name/query";break;
                case DeviceOperation.GetSystemState:p="system/info";break;
                case DeviceOperation.GetSources:p="resource/input/all";break;
                case DeviceOperation.GetNetwork:p="network/all";break;
                case DeviceOperation.GetMatrixPanels:p="panel/all";break;
                // The panel id is validated before it goes into the query string.
                case DeviceOperation.GetMatrixPanel:p="panel/detail?id="+Id(a,"panel_id");break;
                case DeviceOperation.GetPreparePull:p="server/stream/query";break;
                case DeviceOperation.GetRedundancy:p="server/main/query";break;
                case DeviceOperation.SetPreparePull:
                    // This writable device switch is deliberately separate from GetPreparePull;
                    // callers cannot infer success without the independent readback.
                    if(a.Get("prepare_pull").Kind!=JsonKind.Boolean)throw new ArgumentException("prepare_pull must be boolean.");
                    // Only a real JSON boolean gets this far, so 1 or "true" never reach the
                    // device.
                    p="server/stream/set";b=JsonValue.Object().Set("prepare_pull",a.Get("prepare_pull"));break;
                case DeviceOperation.MatrixRoute:
                    // The key must be present even when its value is null. A JSON null is sent as
                    // null, while any number must be a valid id.
                    if(!a.ObjectValue.ContainsKey("input_id"))throw new ArgumentException("input_id must be explicit; null disconnects the output.");
                    // For example, panel 2, output 5 and a null input give
                    // {id:2,output_id:5,input_id:null}.
                    p="panel/output/input";b=JsonValue.Object().Set("id",Number(Id(a,"panel_id"))).Set("output_id",Number(Id(a,"output_id"))).Set("input_id",a.Get("input_id").Kind==JsonKind.Null?JsonValue.Null():Number(Id(a,"input_id")));break;
                case DeviceOperation.MatrixLock:
                    if(a.Get("lock").Kind!=JsonKind.Boolean)throw new ArgumentException("lock must be boolean.");
                    p="panel/output/lock";b=JsonValue.Object().Set("id",Number(Id(a,"panel_id"))).Set("output_id",Number(Id(a,"output_id"))).Set("lock",a.Get("lock"));break;
                // No preset id is sent, so Verify finds the new preset by name.
                case DeviceOperation.MatrixPresetAdd:p="template/add";b=JsonValue.Object().Set("id",Number(Id(a,"panel_id"))).Set("name",JsonValue.From(Name(a)));break;
                case DeviceOperation.MatrixPresetSave:
                case DeviceOperation.MatrixPresetSaveAs:
                case DeviceOperation.MatrixPresetDelete:
                    // panel_id is validated for every preset mutation. Current firmware APIs
                    // identify presets globally, so panel membership is checked via readback.
                    Id(a,"panel_id");
                    // Save, save-as and delete send only the preset id, and save-as adds the new
                    // name: preset 3 named X gives template/save-as with {id:3,name:X}.
                    p=op==DeviceOperation.MatrixPresetSaveAs?"template/save-as":(op==DeviceOperation.MatrixPresetSave?"template/save":"template/del");b=JsonValue.Object().Set("id",Number(Id(a,"preset_id")));if(op==DeviceOperation.MatrixPresetSaveAs)b.Set("name",JsonValue.From(Name(a)));break;
                // Recall sends the panel as id and the preset as switch_id, with save fixed to
                // false.
                case DeviceOperation.MatrixPresetRecall:p="template/switch";b=JsonValue.Object().Set("id",Number(Id(a,"panel_id"))).Set("switch_id",Number(Id(a,"preset_id"))).Set("save",JsonValue.From(false));break;
                default:throw new NotSupportedException(op.ToString());
            }
            ApiRequest r=new ApiRequest {Path="/api/cube/v2/"+p,Method=b==null?"GET":"POST",Body=b==null?null:b.ToString()};r.Headers["language"]="en";
            // The stored access token is sent as a Bearer credential once a session exists.
            if(auth!=null&&auth.IsAuthenticated)r.Headers["Authorization"]="Bearer "+auth.Token;
            return r;
        }
        /// <summary>
        /// Order matters. Transport codes 404/405/501 come first, then device codes 10005/10009 and
        /// 10002-10004, even on non-2xx responses, then any other non-2xx. A string access_token
        /// passes the whole body through as the login payload. Otherwise result must be ok, with
        /// 20002 marked DeviceBusy, and msg becomes the payload.
        /// </summary>
        protected override AdapterResult ParseEnvelope(JsonValue root,int code)
        {
            if(code==404||code==405||code==501)return Failure(CanonicalError.Unsupported,"Endpoint unavailable on this firmware.");
            string c=root.Get("error").Get("code").AsString("");if(c=="10005"||c=="10009")return Failure(CanonicalError.TokenExpired,"Device session expired.");
            if(c=="10002"||c=="10003"||c=="10004")return Failure(CanonicalError.AuthFailed,"Login rejected.");
            if(code<200||code>=300)return Failure(CanonicalError.ApiError,"HTTP request rejected.");
            if(root.Get("access_token").Kind==JsonKind.String)return Success(root);
            if(root.Get("result").AsString("")!="ok")return Failure(c=="20002"?CanonicalError.DeviceBusy:CanonicalError.CommandRejected,"Cube X1 rejected request (code "+c+").");
            return Success(root.Get("msg"));
        }
        protected override void ParseAuthentication(JsonValue d,AuthContext auth,AdapterResult r)
        {
            // An empty or missing access_token fails the login and clears the context. Otherwise
            // the raw token is stored for the Bearer header, and the login payload is dropped.
            string token=d.Get("access_token").AsString("");if(String.IsNullOrEmpty(token)){auth.Clear();r.Success=false;r.Error=CanonicalError.AuthFailed;r.Message="Login returned no access token.";}else auth.Token=token;
            r.Data=JsonValue.Null();
        }
        public override AdapterResult Parse(DeviceOperation op,TransportResponse response,AuthContext auth)
        {
            // Failed results, including failed logins, are returned as the base produced them.
            AdapterResult r=base.Parse(op,response,auth);if(!r.Success)return r;JsonValue d=r.Data;
            if(op==DeviceOperation.GetSources&&d.Kind!=JsonKind.Array)return Failure(CanonicalError.ParseError,"Invalid source list.");
            if(op==DeviceOperation.GetMatrixPanels&&d.Get("panels").Kind!=JsonKind.Array)return Failure(CanonicalError.ParseError,"Invalid panel list.");
            // A snapshot needs a positive id and three arrays. Within each array every item id
            // must be a whole number from 1 to 65535 and unique, though one id may appear in
            // different arrays.
            if(op==DeviceOperation.GetMatrixPanel){if(d.Get("id").AsInt(0)<1||d.Get("panel_inputs").Kind!=JsonKind.Array||d.Get("panel_outputs").Kind!=JsonKind.Array||d.Get("panel_templates").Kind!=JsonKind.Array)return Failure(CanonicalError.ParseError,"Incomplete panel snapshot.");foreach(string name in new string[] {"panel_inputs","panel_outputs","panel_templates"}){HashSet<int> ids=new HashSet<int>();foreach(JsonValue x in d.Get(name).ArrayValue)if(x.Get("id").Kind!=JsonKind.Number||x.Get("id").NumberValue!=x.Get("id").AsInt(0)||x.Get("id").AsInt(0)<1||x.Get("id").AsInt(0)>65535||!ids.Add(x.Get("id").AsInt(0)))return Failure(CanonicalError.ParseError,"Invalid or duplicate panel item ID.");}}
            // Each output must carry an input_id key that is null or a valid id, plus a boolean
            // lock. Each preset needs a boolean start flag, which Verify reads after a recall.
            if(op==DeviceOperation.GetMatrixPanel){foreach(JsonValue o in d.Get("panel_outputs").ArrayValue){JsonValue input=o.Get("input_id");if(!o.ObjectValue.ContainsKey("input_id")||(input.Kind!=JsonKind.Null&&(input.Kind!=JsonKind.Number||input.NumberValue!=input.AsInt(0)||input.AsInt(0)<1||input.AsInt(0)>65535))||o.Get("lock").Kind!=JsonKind.Boolean)return Failure(CanonicalError.ParseError,"Invalid output routing or lock state.");}foreach(JsonValue t in d.Get("panel_templates").ArrayValue)if(t.Get("start").Kind!=JsonKind.Boolean)return Failure(CanonicalError.ParseError,"Invalid preset state.");}
            if(op==DeviceOperation.GetSystemState&&(d.Get("cpu").Kind!=JsonKind.Number||d.Get("mem").Kind!=JsonKind.Number))return Failure(CanonicalError.ParseError,"Invalid system metrics.");
            if(op==DeviceOperation.GetPreparePull&&d.Get("prepare_pull").Kind!=JsonKind.Boolean)return Failure(CanonicalError.ParseError,"Invalid pre-pull state.");
            // The save stays a success, but callers are told through the message that readback
            // cannot confirm it.
            if(op==DeviceOperation.MatrixPresetSave)r.Message="ACK_ONLY: device accepted preset save; stored snapshot content is not exposed for readback.";
            return r;
        }
        public override void Apply(DeviceOperation op,AdapterResult r,CanonicalState s)
        {
            LastState=s;s.Adapter=Family;s.Capabilities=CreateCapabilities(null);
            // Only the matching section is invalidated, and a failed panel read drops every cached
            // panel, not just the requested one.
            if(!r.Success){if(op==DeviceOperation.GetMatrixPanel)s.Matrix.Panels.Clear();if(op==DeviceOperation.GetSources)s.Matrix.SourcesValid=false;if(op==DeviceOperation.GetSystemState)s.Matrix.SystemValid=false;if(op==DeviceOperation.GetPreparePull)s.Matrix.PreparePullValid=false;s.Error=r.Error;s.ErrorMessage=r.Message;s.Revision++;return;}
            s.Error=CanonicalError.None;s.ErrorMessage="";JsonValue d=r.Data;
            if(op==DeviceOperation.Authenticate){s.Authenticated=true;s.Matrix.Panels.Clear();s.Matrix.SourcesValid=s.Matrix.SystemValid=s.Matrix.PreparePullValid=false;}
            if(op==DeviceOperation.GetDeviceInfo||op==DeviceOperation.GetFirmware)ApplyDeviceInfo(d,s.Device);
            // Uses the name member, with the payload itself read as a string as the default.
            if(op==DeviceOperation.GetHostname)s.Device.Hostname=d.Get("name").AsString(d.AsString(""));
            if(op==DeviceOperation.GetMatrixPanels)s.Matrix.PanelList=d.Get("panels");
            // Keyed by the returned id, which Parse has already required to be at least 1.
            if(op==DeviceOperation.GetMatrixPanel)s.Matrix.Panels[d.Get("id").AsInt(0)]=d;
            if(op==DeviceOperation.GetSources){s.Matrix.Sources=d;s.Matrix.SourcesValid=true;}
            if(op==DeviceOperation.GetPreparePull){s.Matrix.PreparePull=d.Get("prepare_pull").AsBoolean(false);s.Matrix.PreparePullValid=true;}
            if(op==DeviceOperation.GetRedundancy)s.Matrix.Redundancy=d;
            // Memory is taken as already a percentage, temperature comes from cpu_temp.c, and
            // uptime is also recorded.
            if(op==DeviceOperation.GetSystemState){s.Matrix.System=d;s.Matrix.SystemValid=true;s.System.CpuPercent=d.Get("cpu").NumberValue;s.System.MemoryPercent=d.Get("mem").NumberValue;s.System.TemperatureCelsius=d.Get("cpu_temp").Get("c").NumberValue;s.Device.UptimeSeconds=d.Get("system_running_time").NumberValue;}
            s.Revision++;
        }
        /// <summary>
        /// Returns the first row with a matching id, or JSON null when none matches.
        /// </summary>
        public static JsonValue Row(JsonValue rows,int id){foreach(JsonValue v in rows.ArrayValue)if(v.Get("id").AsInt(-1)==id)return v;return JsonValue.Null();}
        // Read-back is mandatory before reporting a mutation as completed.
        public static bool Verify(DeviceOperation op,JsonValue request,JsonValue data)
        {
            // The pre-pull readback must hold a real boolean equal to the requested one.
            if(op==DeviceOperation.SetPreparePull)return data.Get("prepare_pull").Kind==JsonKind.Boolean&&data.Get("prepare_pull").AsBoolean(false)==request.Get("prepare_pull").AsBoolean(false);
            // Every other mutation expects a panel detail for the same panel, and a different id
            // fails at once.
            if(data.Get("id").AsInt(-1)!=request.Get("panel_id").AsInt(0))return false;
            JsonValue output=Row(data.Get("panel_outputs"),request.Get("output_id").AsInt(0));
            // Serialized values are compared, so a null request matches only a null input_id.
            if(op==DeviceOperation.MatrixRoute)return output.Kind!=JsonKind.Null&&output.Get("input_id").ToString()==request.Get("input_id").ToString();
            if(op==DeviceOperation.MatrixLock)return output.Kind!=JsonKind.Null&&output.Get("lock").Kind==JsonKind.Boolean&&output.Get("lock").AsBoolean(false)==request.Get("lock").AsBoolean(false);
            JsonValue preset=Row(data.Get("panel_templates"),request.Get("preset_id").AsInt(0));
            if(op==DeviceOperation.MatrixPresetRecall)return preset.Get("start").AsBoolean(false);
            // A delete is confirmed by the preset's absence.
            if(op==DeviceOperation.MatrixPresetDelete)return preset.Kind==JsonKind.Null;
            // A match is by name anywhere in the panel's presets, since the request carries no new
            // id.
            if(op==DeviceOperation.MatrixPresetAdd||op==DeviceOperation.MatrixPresetSaveAs)foreach(JsonValue p in data.Get("panel_templates").ArrayValue)if(p.Get("name").AsString("")==request.Get("name").AsString(null))return true;
            // Any other operation, including MatrixPresetSave, cannot be confirmed and returns
            // false.
            return false;
        }
        /// <summary>
        /// Manufacturer and model are fixed, while version becomes Firmware and sn becomes
        /// SerialNumber.
        /// </summary>
        protected override void ApplyDeviceInfo(JsonValue d,DeviceInfo i){i.Manufacturer="Torsaren";i.Model="CUBE X1";i.Firmware=d.Get("version").AsString("");i.SerialNumber=d.Get("sn").AsString("");}
        protected override WorkMode ReadMode(JsonValue d){return WorkMode.Unknown;}
        /// <summary>
        /// Matrix presets and outputs live in panel details instead, so these lists are never
        /// written.
        /// </summary>
        protected override void ReplacePresets(JsonValue d,IList<PresetInfo> p){}
        protected override void ReplaceOutputs(JsonValue d,IList<OutputInfo> p){}
    }
}
