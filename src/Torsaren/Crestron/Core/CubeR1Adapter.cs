/*
 * Translates canonical device operations into HTTP requests under /api/r1 and turns the R1
 * recorder's JSON replies back into canonical state. Build validates arguments and picks a path
 * and optional body. ParseEnvelope and ParseAuthentication supply the device-specific envelope and
 * login handling for base.Parse. Parse then rejects malformed recording, layout and storage
 * payloads and flattens the source list. Apply copies accepted data into the shared CanonicalState
 * and bumps its Revision. Verify separately compares a later readback with the original request to
 * decide whether a write took effect.
 */
using System;
using System.Collections.Generic;

namespace Torsaren.Crestron.Core
{
    public sealed class CubeR1Adapter:DeviceAdapterBase
    {
        public override AdapterFamily Family{get{return AdapterFamily.CubeR1;}}
        /// <summary>
        /// Returns the same four capabilities for any model, which is why Apply can call it with
        /// null on every update.
        /// </summary>
        public override CapabilitySet CreateCapabilities(string model)
        {
            CapabilitySet c=new CapabilitySet();
            // Model is intentionally not used to overstate CUBE-R1 behaviour.
            foreach(string n in new string[] {"RecorderChannels","Recording","Source","DeferredReadback"}) c.Set(n,true);
            return c;
        }
        /// <summary>
        /// A null body makes the request a GET and any body makes it a POST. Invalid arguments
        /// throw ArgumentException here, before anything is sent, and operations with no R1
        /// endpoint throw NotSupportedException.
        /// </summary>
        public override ApiRequest Build(DeviceOperation op,JsonValue a,AuthContext auth)
        {
            string p; JsonValue b=null;
            switch(op)
            {
                // Credentials are copied through as JSON values without checks, and the login
                // request never gets the app header.
                case DeviceOperation.Authenticate:p="/users/login.json";b=JsonValue.Object().Set("username",a.Get("username")).Set("password",a.Get("password"));break;
                // Device info and firmware share one endpoint, so Apply feeds both through
                // ApplyDeviceInfo.
                case DeviceOperation.GetDeviceInfo:
                case DeviceOperation.GetFirmware:p="/firmware/get.json";break;
                case DeviceOperation.GetHostname:p="/system/getHostname.json";break;
                case DeviceOperation.GetRecordState:p="/record/getRecStatus.json";break;
                case DeviceOperation.GetRecordChannels:p="/output/get.json";break;
                case DeviceOperation.GetRecordStorage:p="/storage/getStoInfo.json";break;
                case DeviceOperation.GetRecordSettings:p="/record/getinfo.json";break;
                case DeviceOperation.GetRecordMode:p="/record/getMode";break;
                case DeviceOperation.GetSources:p="/source/list.json";break;
                case DeviceOperation.GetLayouts:p="/layout/icon.json";break;
                case DeviceOperation.GetSystemState:p="/performance/getSys.json";break;
                case DeviceOperation.StartRecord:
                // One endpoint serves both directions, and isRecording is true only for
                // StartRecord.
                case DeviceOperation.StopRecord:p="/record/setRecStatus.json";b=JsonValue.Object().Set("isRecording",JsonValue.From(op==DeviceOperation.StartRecord));break;
                case DeviceOperation.StartChannelRecord:
                // Per-channel recording sends the validated 0-8 position as id and 1 or 0 as data,
                // not a boolean.
                case DeviceOperation.StopChannelRecord:p="/record/setSingleRec";b=JsonValue.Object().Set("id",JsonValue.From(Position(a))).Set("data",JsonValue.From(op==DeviceOperation.StartChannelRecord?1:0));break;
                // The layout id is derived from the count: 1 gives 1, 4 gives 2 and 9 gives 3. Any
                // other count, such as 6, leaves 0 and throws before a request is built.
                case DeviceOperation.SelectLayout:int n=Integer(a,"count");int layoutId=n==1?1:n==4?2:n==9?3:0;if(layoutId==0)throw new ArgumentException("Channel count must be 1, 4 or 9.");p="/layout/setLayout.json";b=JsonValue.Object().Set("layout_id",JsonValue.From(layoutId)).Set("layout_number",JsonValue.From(n));break;
                // Four identity fields must be non-blank strings, while server_on defaults to
                // false and server_ip to empty. Verify later compares stream_id, ip and disc_id
                // against the channel readback.
                case DeviceOperation.SelectSource:p="/output/setSource.json";b=JsonValue.Object().Set("position",JsonValue.From(Position(a))).Set("type",JsonValue.From("display")).Set("stream_id",JsonValue.From(Required(a,"stream_id"))).Set("ip",JsonValue.From(Required(a,"ip"))).Set("disc_id",JsonValue.From(Required(a,"disc_id"))).Set("disc_name",JsonValue.From(Required(a,"disc_name"))).Set("server_on",JsonValue.From(a.Get("server_on").AsBoolean(false))).Set("server_ip",JsonValue.From(a.Get("server_ip").AsString("")));break;
                case DeviceOperation.ClearWindow:p="/output/remove.json";b=JsonValue.Object().Set("position",JsonValue.From(Position(a)));break;
                // Required rejects a blank name. The further checks also refuse names over 64
                // characters, the listed separators and line breaks, and the names "." and "..".
                case DeviceOperation.RenameRecordChannel:p="/output/setName.json";string name=Required(a,"name");if(name.Length>64||name.IndexOfAny(new char[] {'/','\\',':','\r','\n'})>=0||name=="."||name=="..")throw new ArgumentException("Use a channel name of 1-64 characters without path separators.");b=JsonValue.Object().Set("position",JsonValue.From(Position(a))).Set("name",JsonValue.From(name));break;
                default:throw new NotSupportedException(op.ToString());
            }
            // For example, GetHostname becomes GET /api/r1/system/getHostname.json.
            ApiRequest r=new ApiRequest {Path="/api/r1"+p,Method=b==null?"GET":"POST",Body=b==null?null:b.ToString()};
            // The token goes out only once a session exists, and never on the login request
            // itself.
            if(op!=DeviceOperation.Authenticate&&auth!=null&&auth.IsAuthenticated)r.Headers["app"]=auth.Token;
            return r;
        }
        /// <summary>
        /// Accepts only a JSON number with no fraction: 3 passes, 3.5 fails because NumberValue
        /// differs from AsInt, and a string or missing key fails on Kind. A real -1 passes, so
        /// callers impose their own ranges.
        /// </summary>
        public static int Integer(JsonValue a,string key){JsonValue v=a.Get(key);int n=v.AsInt(-1);if(v.Kind!=JsonKind.Number||v.NumberValue!=n)throw new ArgumentException("Expected integer "+key+".");return n;}
        /// <summary>
        /// The 0-8 range matches the ids of the largest, nine-channel layout.
        /// </summary>
        private static int Position(JsonValue a){int p=Integer(a,"position");if(p<0||p>8)throw new ArgumentException("Channel position must be 0-8.");return p;}
        /// <summary>
        /// A missing key yields the empty default, which then fails the blank check.
        /// </summary>
        private static string Required(JsonValue a,string key){string value=a.Get(key).AsString("");if(String.IsNullOrWhiteSpace(value))throw new ArgumentException("Missing "+key+".");return value;}
        /// <summary>
        /// Boolean true or the number 1 reads as set, and anything else, including a missing value,
        /// reads as false. Callers that need a real value check IsBit first.
        /// </summary>
        public static bool Bit(JsonValue v){return v.AsBoolean(false)||v.AsInt(0)==1;}
        /// <summary>
        /// True only for a boolean or exactly 0 or 1, so a missing flag, a string or a 2 is
        /// rejected.
        /// </summary>
        private static bool IsBit(JsonValue v){return v.Kind==JsonKind.Boolean||(v.Kind==JsonKind.Number&&(v.NumberValue==0.0||v.NumberValue==1.0));}
        /// <summary>
        /// Token_Error is checked before the HTTP code, so an expired session wins over any status.
        /// Next, 404/405/501 mean Unsupported. Any other non-2xx, or a result other than ok, is a
        /// rejection. Otherwise the data member becomes the payload.
        /// </summary>
        protected override AdapterResult ParseEnvelope(JsonValue root,int code)
        {
            if(root.Get("msg").AsString("")=="Token_Error")return Failure(CanonicalError.TokenExpired,"Device session expired.");
            if(code==404||code==405||code==501)return Failure(CanonicalError.Unsupported,"Endpoint is unavailable on this firmware.");
            if(code<200||code>=300||root.Get("result").AsString("")!="ok")return Failure(CanonicalError.CommandRejected,"Device rejected the request; check source, storage and device state.");
            return Success(root.Get("data"));
        }
        protected override void ParseAuthentication(JsonValue data,AuthContext auth,AdapterResult r)
        {
            // A session needs a non-empty token string and a username string. The stored Token is
            // the serialized object holding both, and that text is what Build sends as the app
            // header.
            if(data.Get("token").Kind!=JsonKind.String||String.IsNullOrEmpty(data.Get("token").StringValue)||data.Get("username").Kind!=JsonKind.String){auth.Clear();r.Success=false;r.Error=CanonicalError.AuthFailed;r.Message="Login returned no valid session.";}else auth.Token=JsonValue.Object().Set("token",data.Get("token")).Set("username",data.Get("username")).ToString();
            // Login data is not passed on, so Apply sees null data for Authenticate.
            r.Data=JsonValue.Null();
        }
        public override AdapterResult Parse(DeviceOperation op,TransportResponse response,AuthContext auth)
        {
            // A failed login always clears the auth context, and a rejection or token error during
            // login is reported as AuthFailed.
            AdapterResult r=base.Parse(op,response,auth);if(!r.Success){if(op==DeviceOperation.Authenticate){auth.Clear();if(r.Error==CanonicalError.CommandRejected||r.Error==CanonicalError.TokenExpired)r.Error=CanonicalError.AuthFailed;}return r;}
            JsonValue d=r.Data;
            // Successful API code alone is not enough for safety-significant data.
            if(op==DeviceOperation.GetRecordState&&(!IsBit(d.Get("isRecording"))||!IsBit(d.Get("is_saving"))))return Failure(CanonicalError.ParseError,"Recording state fields are missing or invalid.");
            // Layout number and id must form one of the pairs Build produces, and the layout array
            // must hold exactly n rows. Each row id must lie in 0..n-1 and appear once, so for n=4
            // the ids must be 0-3 in some order, and each isRecording must be a bit.
            if(op==DeviceOperation.GetRecordChannels){int n=d.Get("layout_number").AsInt(0),id=d.Get("layout_id").AsInt(0);if(!((n==1&&id==1)||(n==4&&id==2)||(n==9&&id==3))||d.Get("layout").Kind!=JsonKind.Array||d.Get("layout").ArrayValue.Count!=n)return Failure(CanonicalError.ParseError,"Invalid recording channel layout.");HashSet<int> seen=new HashSet<int>();foreach(JsonValue c in d.Get("layout").ArrayValue){int i=c.Get("id").AsInt(-1);if(i<0||i>=n||!seen.Add(i)||!IsBit(c.Get("isRecording")))return Failure(CanonicalError.ParseError,"Invalid channel state or duplicate channel ID.");}}
            // Produces one row per source, with its disc's id, name and server fields copied on:
            // two discs with three and two sources give five rows. These names match the fields
            // SelectSource requires.
            if(op==DeviceOperation.GetSources){if(d.Kind!=JsonKind.Array)return Failure(CanonicalError.ParseError,"Invalid source list.");JsonValue flat=JsonValue.Array();foreach(JsonValue disc in d.ArrayValue)foreach(JsonValue src in disc.Get("sources").ArrayValue)flat.Add(JsonValue.Object().Set("stream_id",src.Get("id")).Set("name",src.Get("name")).Set("ip",src.Get("ip")).Set("disc_id",disc.Get("disc_id")).Set("disc_name",disc.Get("disc_name")).Set("server_on",disc.Get("server_on")).Set("server_ip",disc.Get("server_ip")));r.Data=flat;}
            // Each disk is rebuilt with only the listed keys, dropping anything else. The
            // top-level choose, nasMode and selectedNAS are kept beside the filtered list.
            if(op==DeviceOperation.GetRecordStorage){if(d.Get("disk").Kind!=JsonKind.Array)return Failure(CanonicalError.ParseError,"Invalid storage list.");JsonValue safe=JsonValue.Array();foreach(JsonValue disk in d.Get("disk").ArrayValue){JsonValue s=JsonValue.Object();foreach(string k in new string[] {"id","name","flag","state","avail","rate","total","used","mount","lock","unlock","recoding","speed"})s.Set(k,disk.Get(k));safe.Add(s);}r.Data=JsonValue.Object().Set("disk",safe).Set("choose",d.Get("choose")).Set("nasMode",d.Get("nasMode")).Set("selectedNAS",d.Get("selectedNAS"));}
            return r;
        }
        public override void Apply(DeviceOperation op,AdapterResult r,CanonicalState s)
        {
            // Every call, success or failure, records the state, refreshes adapter and
            // capabilities, and increments Revision exactly once.
            LastState=s;s.Adapter=Family;s.Capabilities=CreateCapabilities(null);
            // A failed read clears only its own section's valid flag and leaves the old values in
            // place. Any failed operation records the error.
            if(!r.Success){if(op==DeviceOperation.GetRecordState)s.Recorder.StatusValid=false;if(op==DeviceOperation.GetRecordChannels)s.Recorder.ChannelsValid=false;if(op==DeviceOperation.GetRecordStorage)s.Recorder.StorageValid=false;s.Error=r.Error;s.ErrorMessage=r.Message;s.Revision++;return;}
            s.Error=CanonicalError.None;s.ErrorMessage="";JsonValue d=r.Data;
            // A new login invalidates all three recorder sections until they are read again.
            if(op==DeviceOperation.Authenticate){s.Authenticated=true;s.Recorder.StatusValid=s.Recorder.ChannelsValid=s.Recorder.StorageValid=false;}
            if(op==DeviceOperation.GetDeviceInfo||op==DeviceOperation.GetFirmware)ApplyDeviceInfo(d,s.Device);
            if(op==DeviceOperation.GetHostname)s.Device.Hostname=d.Get("hostname").AsString("");
            // Saving outranks recording in the status text, so is_saving 1 with isRecording 1
            // gives "saving".
            if(op==DeviceOperation.GetRecordState){s.Recorder.StatusValid=true;s.Record.Recording=Bit(d.Get("isRecording"));s.Recorder.Saving=Bit(d.Get("is_saving"));s.Record.Status=s.Recorder.Saving?"saving":(s.Record.Recording?"recording":"idle");}
            if(op==DeviceOperation.GetRecordChannels){s.Recorder.ChannelsValid=true;s.Recorder.Channels=d.Get("layout");s.Recorder.LayoutId=d.Get("layout_id").AsInt(0);s.Recorder.ChannelCount=d.Get("layout_number").AsInt(0);}
            if(op==DeviceOperation.GetSources)s.Recorder.Sources=d;
            if(op==DeviceOperation.GetRecordStorage){s.Recorder.StorageValid=true;s.Recorder.Storage=d;}
            if(op==DeviceOperation.GetRecordSettings)s.Recorder.Settings=d;
            if(op==DeviceOperation.GetRecordMode)s.Recorder.Mode=d.AsInt(-1);
            // Memory percent is derived: mem_use 512 of mem_total 2048 gives 25, and a total of
            // zero or less gives 0 instead of dividing.
            if(op==DeviceOperation.GetSystemState){s.System.CpuPercent=d.Get("cpu").NumberValue;double total=d.Get("mem_total").NumberValue;s.System.MemoryPercent=total>0?d.Get("mem_use").NumberValue*100.0/total:0;s.System.TemperatureCelsius=d.Get("temp").NumberValue;}
            s.Revision++;
        }
        /// <summary>
        /// Returns the first row whose id equals position, or JSON null when none matches, which
        /// Verify treats as failure.
        /// </summary>
        public static JsonValue Channel(JsonValue rows,int position){foreach(JsonValue v in rows.ArrayValue)if(v.Get("id").AsInt(-1)==position)return v;return JsonValue.Null();}
        /// <summary>
        /// StartRecord, StopRecord and SelectLayout read record-state or layout fields directly.
        /// The remaining operations look up the channel at the requested position in the layout
        /// rows.
        /// </summary>
        public static bool Verify(DeviceOperation op,JsonValue request,JsonValue data)
        {
            // Start is confirmed only while recording is set and the recorder is not saving.
            if(op==DeviceOperation.StartRecord)return IsBit(data.Get("isRecording"))&&Bit(data.Get("isRecording"))&&!Bit(data.Get("is_saving"));
            // Stop needs both flags present as bits and both clear.
            if(op==DeviceOperation.StopRecord)return IsBit(data.Get("isRecording"))&&IsBit(data.Get("is_saving"))&&!Bit(data.Get("isRecording"))&&!Bit(data.Get("is_saving"));
            // Only the channel count is compared, not the layout id.
            if(op==DeviceOperation.SelectLayout)return data.Get("layout_number").AsInt(0)==request.Get("count").AsInt(-1);
            JsonValue r=Channel(data.Get("layout"),request.Get("position").AsInt(-1));if(r.Kind==JsonKind.Null)return false;
            if(op==DeviceOperation.StartChannelRecord||op==DeviceOperation.StopChannelRecord)return IsBit(r.Get("isRecording"))&&Bit(r.Get("isRecording"))==(op==DeviceOperation.StartChannelRecord);
            // A cleared window must read back an empty-string stream_id; a missing stream_id does
            // not count.
            if(op==DeviceOperation.ClearWindow)return r.Get("stream_id").Kind==JsonKind.String&&r.Get("stream_id").StringValue=="";
            // Request values use a null default, so a missing request field never equals the
            // readback's empty default.
            if(op==DeviceOperation.RenameRecordChannel)return r.Get("name").AsString("")==request.Get("name").AsString(null);
            return op==DeviceOperation.SelectSource&&r.Get("stream_id").AsString("")==request.Get("stream_id").AsString(null)&&r.Get("ip").AsString("")==request.Get("ip").AsString(null)&&r.Get("disc_id").AsString("")==request.Get("disc_id").AsString(null);
        }
        /// <summary>
        /// Manufacturer and model are fixed, while softwareVersion becomes Firmware and
        /// firmwareVersion becomes HardwareVersion.
        /// </summary>
        protected override void ApplyDeviceInfo(JsonValue d,DeviceInfo i){i.Manufacturer="Torsaren";i.Model="CUBE R1";i.Firmware=d.Get("softwareVersion").AsString("");i.HardwareVersion=d.Get("firmwareVersion").AsString("");}
        protected override WorkMode ReadMode(JsonValue d){return WorkMode.Unknown;}
        // CUBE-R1 never exposes encoder/preset semantics, so no invented toolbox data is written.
        protected override void ReplacePresets(JsonValue d,IList<PresetInfo> p){}
        /// <summary>
        /// Outputs are likewise left untouched.
        /// </summary>
        protected override void ReplaceOutputs(JsonValue d,IList<OutputInfo> p){}
    }
}
