/*
 * Turns a device operation into an HTTP request for one of three adapter families (N50N60, N5N6,
 * U4), and later checks whether a write took effect. Supports decides which family accepts which
 * operation, and Build relies on it before picking a path, a method, a body and an auth header.
 * The write bodies merge caller arguments with sections of the cached CanonicalState read through
 * Section, so many writes need a prior refresh of that section and otherwise throw. Verify
 * rebuilds the expected values with the same body helpers, then checks them against the device
 * readback with Contains, a subset match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
namespace Torsaren.Crestron.Core
{
    public static class QsysOperations
    {
        /// <summary>
        /// Returns false for any family other than the three named ones. N5N6 gets everything in
        /// range except the listed encoder, hostname and gain operations. N50N60 gets everything
        /// except the video and audio input listings and SetVideoInput. U4 is limited to an
        /// explicit list of eight output, hostname and runtime operations.
        /// </summary>
        public static bool Supports(AdapterFamily family, DeviceOperation op)
        {
            // Only operations from GetEncodingMode to GetIdentitySerial belong to this transport;
            // anything outside is unsupported for every family.
            if (op < DeviceOperation.GetEncodingMode || op > DeviceOperation.GetIdentitySerial) return false;
            // The two identity queries are checked before the per-family rules, so they stay
            // exclusive to N50N60 whatever follows.
            if (op == DeviceOperation.GetIdentityLinks || op == DeviceOperation.GetIdentitySerial) return family == AdapterFamily.N50N60;
            if (family == AdapterFamily.U4) return op == DeviceOperation.SetHostname || op == DeviceOperation.GetOutputResolutions || op == DeviceOperation.SetOutputResolution || op == DeviceOperation.GetOutputAudio || op == DeviceOperation.SetOutputAudio || op == DeviceOperation.SetOutputGain || op == DeviceOperation.GetDeviceRuntime || op == DeviceOperation.GetOutputSummary;
            if (family == AdapterFamily.N5N6) return op != DeviceOperation.GetNdiHbEncoder && op != DeviceOperation.SetNdiHbEncoder && op != DeviceOperation.GetNdiHxEncoder && op != DeviceOperation.SetNdiHxEncoder && op != DeviceOperation.GetNetEncoder && op != DeviceOperation.SetNetEncoder && op != DeviceOperation.GetAudioEncoders && op != DeviceOperation.SetAudioEncoder && op != DeviceOperation.SetHostname && op != DeviceOperation.SetOutputGain;
            return family == AdapterFamily.N50N60 && op != DeviceOperation.SetVideoInput && op != DeviceOperation.GetVideoInputs && op != DeviceOperation.GetAudioInputs;
        }
        /// <summary>
        /// The request is a GET unless a case switches it to POST, and only POST requests carry a
        /// serialized body. If no arguments are given, an empty object stands in, so the case code
        /// can call Get on it without null checks.
        /// </summary>
        public static ApiRequest Build(AdapterFamily family, DeviceOperation op, JsonValue arguments, AuthContext auth, CanonicalState state)
        {
            if (!Supports(family, op)) throw new NotSupportedException(op.ToString());
            JsonValue a = arguments ?? JsonValue.Object();
            // body starts as the raw arguments, so any POST case that leaves body unchanged would
            // send the caller's object as is.
            string path = null, method = "GET"; JsonValue body=a; bool n60=family==AdapterFamily.N50N60,n6=family==AdapterFamily.N5N6;
            switch (op)
            {
                // N50N60 has separate endpoints for the current mode and the list of modes, while
                // the other families answer both from one endpoint.
                case DeviceOperation.GetEncodingMode: case DeviceOperation.GetEncodingModes: path=n60?(op==DeviceOperation.GetEncodingMode?"/api/codec/encoders/get_encode":"/api/codec/encoders/list"):"/api/encoder/type/get.json"; break;
                // The mode is read from "mode", then "encode_mode", then "select". For example,
                // "NDI HB + NDI HX" becomes "hb_hx" on N50N60 and "2" elsewhere, and int.Parse is
                // only reached after Mode has limited the value to "0", "1" or "2".
                case DeviceOperation.SetEncodingMode: method="POST"; string mode = Mode(n60, a.Get("mode").AsString(a.Get("encode_mode").AsString(a.Get("select").AsString("")))); path=n60?"/api/codec/encoders/choose_encode":"/api/encoder/type/set.json"; body=n60?JsonValue.Object().Set("encode_mode",JsonValue.From(mode)):JsonValue.Object().Set("select",JsonValue.From(int.Parse(mode,CultureInfo.InvariantCulture))); break;
                // If no encoder is named on N50N60, one is chosen from the cached encoding mode.
                // Any mode containing "hb" (in any case) picks main_full, exactly "net" picks
                // multi_protocol, and everything else picks main. The capture query is then a POST
                // with an empty object.
                case DeviceOperation.GetEncoderCapture: if(n60){string enc=a.Get("encoder").AsString(null); if(enc==null){string current=QsysProjection.ReadField(state,"encodingMode","encode_mode"); enc=current.IndexOf("hb",StringComparison.OrdinalIgnoreCase)>=0?"main_full":(current=="net"?"multi_protocol":"main");} OneOf(enc,"main_full","main","multi_protocol"); path="/api/codec/encoder/"+enc+"/get_capture";method="POST";body=JsonValue.Object();} else path="/api/encoder/ndi/status.json?types="+ReadN6Type(a,state); break;
                case DeviceOperation.GetNdiHbConfig: case DeviceOperation.SetNdiHbConfig: case DeviceOperation.GetNdiHxConfig: case DeviceOperation.SetNdiHxConfig:
                    // On N50N60, HB maps to the main_full/ndi-full stream and HX to main/ndi-hx.
                    // N5N6 instead uses one modify endpoint for writes and passes the type in the
                    // query string for reads.
                    bool hb=op==DeviceOperation.GetNdiHbConfig||op==DeviceOperation.SetNdiHbConfig; bool set=op==DeviceOperation.SetNdiHbConfig||op==DeviceOperation.SetNdiHxConfig; if(set){method="POST";body=NdiBody(a,hb,n60);} path=n60?"/api/codec/streams/"+(hb?"main_full/ndi-full":"main/ndi-hx")+(set?"/set":"/get"):(set?"/api/encoder/ndi/modify.json":"/api/encoder/ndi/get.json?types="+(hb?"ndifull":"ndihx")); break;
                case DeviceOperation.GetNdiHbEncoder: case DeviceOperation.SetNdiHbEncoder: case DeviceOperation.GetNdiHxEncoder: case DeviceOperation.SetNdiHxEncoder:
                    bool hbEnc=op==DeviceOperation.GetNdiHbEncoder||op==DeviceOperation.SetNdiHbEncoder; bool writeEnc=op==DeviceOperation.SetNdiHbEncoder||op==DeviceOperation.SetNdiHxEncoder;
                    // The encoder endpoints are always POST, even for reads, which send an empty
                    // object. Supports admits these operations only for N50N60.
                    path="/api/codec/encoder/"+(hbEnc?"main_full":"main")+(writeEnc?"/set":"/get");method="POST";body=writeEnc?EncoderBody(a,hbEnc):JsonValue.Object();break;
                case DeviceOperation.GetNdiHbStatus: case DeviceOperation.GetNdiHxStatus: bool full = op==DeviceOperation.GetNdiHbStatus; path=n60?"/api/codec/streams/"+(full?"main_full/ndi-full":"main/ndi-hx")+"/get_dynamic_state":"/api/encoder/ndi/status.json?types="+(full?"ndifull":"ndihx"); break;
                // Setting timecodecsei_mode is refused unless the cached capabilities include
                // NetSeiTimecodeWrite; a null state counts as lacking it. The write body starts
                // from the cached "net" section, so the device receives a full configuration with
                // only the given fields changed.
                case DeviceOperation.GetNetEncoder: case DeviceOperation.SetNetEncoder: if(op==DeviceOperation.SetNetEncoder && a.Get("timecodecsei_mode").Kind!=JsonKind.Null){if(state==null||!state.Capabilities.Supports("NetSeiTimecodeWrite")) throw new NotSupportedException("Net SEI timecode is read-only on this product.");} path="/api/codec/encoder/multi_protocol/"+(op==DeviceOperation.GetNetEncoder?"get":"set"); method="POST"; body=op==DeviceOperation.GetNetEncoder?JsonValue.Object():NetBody(a,Section(state,"net")); break;
                // The default type on N50N60 follows the cached encoding mode with a
                // case-sensitive "hb" search; for example, "hb_net" yields "ndi-full".
                case DeviceOperation.GetInputAudio: if(n60){string currentMode = QsysProjection.ReadField(state,"encodingMode","encode_mode"); string types = a.Get("types").AsString(currentMode.IndexOf("hb",StringComparison.Ordinal)>=0?"ndi-full":"ndi-hx"); OneOf(types,"ndi-full","ndi-hx","multi_protocol"); path="/api/codec/audio/get?types="+types;} else path="/api/encoder/audio/get.json?types="+ReadN6Type(a,state); break;
                // N50N60 names the field "source" and N5N6 names it "signal". Gain is sent as
                // "volume" only on N5N6. On N50N60, a request with only a gain leaves the body
                // empty and so throws.
                case DeviceOperation.SetInputAudio: method="POST"; path=n60?"/api/codec/audio/set":"/api/encoder/audio/modify.json"; body=JsonValue.Object(); string src = a.Get("source").AsString(a.Get("signal").AsString(null)); if(src!=null){src=Source(src); body.Set(n60?"source":"signal",JsonValue.From(src));} if(!n60){if(a.Get("gain").Kind!=JsonKind.Null||a.Get("volume").Kind!=JsonKind.Null)body.Set("volume",Gain(a.Get("gain").Kind==JsonKind.Null?a.Get("volume"):a.Get("gain")));} if(body.ObjectValue.Count==0)throw new ArgumentException("Audio source or supported gain is required."); break;
                case DeviceOperation.GetAudioEncoders: path = "/api/codec/audio/encode/list"; break;
                case DeviceOperation.SetAudioEncoder: path = "/api/codec/audio/encode/set"; method = "POST"; body = AudioEncoderBody(a, Section(state, "audioEncoders")); break;
                // Source lowercases the value and also accepts "line-in", but the OneOf that
                // follows narrows video input to sdi or hdmi.
                case DeviceOperation.SetVideoInput: path="/api/encoder/select_video_source.json";method="POST";string videoSource=Source(a.Get("source").AsString(a.Get("video_source").AsString("")));OneOf(videoSource,"sdi","hdmi");body=JsonValue.Object().Set("video_source",JsonValue.From(videoSource));break;
                // N50N60 only needs a non-empty name and sends it URL-escaped in the query of a
                // GET. The other family admitted here (U4) must pass ValidateHostname and sends it
                // in a POST body.
                case DeviceOperation.SetHostname: string hostname=a.Get("name").AsString(a.Get("hostname").AsString("")); if(n60){if(string.IsNullOrEmpty(hostname))throw new ArgumentException("Device name is required.");}else ValidateHostname(hostname); if(n60){path="/api/systemctrl/system/setHostname?name="+Uri.EscapeDataString(hostname);} else{path="/api/v1/system/modify-hostname";method="POST";body=JsonValue.Object().Set("hostname",JsonValue.From(hostname));} break;
                case DeviceOperation.GetOutputResolutions: path=n60?"/api/codec/decode/get":(n6?"/api/output/resolution/list":"/api/v1/output/interfaces/get"); break;
                case DeviceOperation.GetOutputSummary: path=n60?"/api/codec/decode/get":(n6?"/api/output/list":"/api/v1/output/interfaces/get"); break;
                case DeviceOperation.SetOutputResolution: method="POST"; if(n60){path="/api/codec/decode/output_set";body=N60OutputBody(a,Section(state,"outputSummary"));}else if(n6){path="/api/output/resolution/set";body=N6ResolutionBody(a,state);}else{path="/api/v1/output/interfaces/set";body=U4OutputBody(a,state,true);} break;
                // On N5N6 this read is a POST that names output 1 by default and asks for the
                // audio interface type.
                case DeviceOperation.GetOutputAudio: path=n60?"/api/codec/decode/get":(n6?"/api/output/interfaces/get":"/api/v1/output/interfaces/get"); if(n6){method="POST";body=JsonValue.Object().Set("output_id",JsonValue.From(a.Get("output_id").AsInt(1))).Set("type",JsonValue.From("audio"));} break;
                // Each family builds its body from different cached data: N50N60 from the cached
                // output audio section, N5N6 from the physical audio interface list, and U4 from
                // the reported interfaces.
                case DeviceOperation.SetOutputAudio: method="POST"; if(n60){path="/api/codec/decode/output_set";body=N60OutputBody(a,Section(state,"outputAudio"));}else if(n6){path="/api/output/interfaces/set";body=N6AudioBody(a,Section(state,"outputAudio"));}else{path="/api/v1/output/interfaces/set";body=U4OutputBody(a,state,false);} break;
                // N50N60 gain goes through Gain, which requires a whole number. U4 gain goes
                // through DockGain, which requires a JSON number but allows fractions, and U4 also
                // names output "1" as a string.
                case DeviceOperation.SetOutputGain: method="POST"; path=n60?"/api/codec/decode/set_gain":"/api/v1/output/gain/set"; body=JsonValue.Object().Set("gain",n60?Gain(a.Get("gain")):DockGain(a.Get("gain"))); if(!n60)body.Set("output_id",JsonValue.From("1")); break;
                case DeviceOperation.GetVideoInputs: path="/api/encoder/get_video_source.json"; break;
                case DeviceOperation.GetAudioInputs: path="/api/encoder/audio/list.json"; break;
                case DeviceOperation.GetDeviceRuntime: path=n60?"/api/systemctrl/system/getSystemInfo?cpu=true&memory=true&persisTime=true&temperature=true":(n6?"/api/sys/server_info.json":"/api/v1/system/get-system-info?cpu=true&memory=true&disk=true&uptime=true&temperature=true"); break;
                case DeviceOperation.GetIdentityLinks: path="/api/networkmanager/network/GetLinkinfo"; break;
                case DeviceOperation.GetIdentitySerial: path="/api/talk/queryLocalDeviceSerial"; break;
            }
            // N5N6 sends the token as a Cookie of the form token=…, while the other families put
            // the raw token in an Authorization header. No header is added when the token is null
            // or empty.
            if(path==null)throw new NotSupportedException(op.ToString()); ApiRequest r=new ApiRequest{Method=method,Path=path,Body=method=="POST"?body.ToString():null}; if(auth!=null&&!string.IsNullOrEmpty(auth.Token))r.Headers[n6?"Cookie":"Authorization"]=n6?"token="+auth.Token:auth.Token; return r;
        }

        /// <summary>
        /// Caller keys are checked against a per-family allow-list first, then snake_case values
        /// are copied and camelCase aliases overwrite them. On N5N6, "group" and "connection"
        /// become device_group and ndi_connection, and "types" is always set from hb, so a
        /// caller-supplied "types" is ignored. For quality, a later alias wins: targetBitrate over
        /// target_bitrate over quality. Because N5N6 always holds "types", it needs more than one
        /// field to be non-empty.
        /// </summary>
        static JsonValue NdiBody(JsonValue a,bool hb,bool n60){foreach(string k in a.ObjectValue.Keys)OneOf(k,n60?new[]{"channel_name","channelName","machine_name","machineName","group","connection"}:new[]{"channel_name","channelName","machine_name","machineName","group","device_group","connection","ndi_connection","quality","target_bitrate","targetBitrate","types"}); JsonValue b=Copy(a,"channel_name","machine_name",n60?"group":"device_group",n60?"connection":"ndi_connection"); Alias(b,"channel_name",a,"channelName");Alias(b,"machine_name",a,"machineName");Alias(b,n60?"group":"device_group",a,"group");Alias(b,n60?"connection":"ndi_connection",a,"connection"); if(!n60){b.Set("types",JsonValue.From(hb?"ndifull":"ndihx"));Alias(b,"quality",a,"quality");Alias(b,"quality",a,"target_bitrate");Alias(b,"quality",a,"targetBitrate");} if(b.ObjectValue.Count<=(n60?0:1))throw new ArgumentException("No NDI configuration fields supplied."); return b;}
        /// <summary>
        /// Only HX accepts mode_version and hx_version. Bitrate choices depend on the stream: HB
        /// takes 55 to 200 and HX takes 2000 to 20000, as listed. Each present field is then
        /// checked against its fixed set, and an empty result throws.
        /// </summary>
        static JsonValue EncoderBody(JsonValue a,bool hb){foreach(string k in a.ObjectValue.Keys)OneOf(k,hb?new[]{"target_bitrate","targetBitrate","color_depth","colorDepth","yuv"}:new[]{"target_bitrate","targetBitrate","color_depth","colorDepth","yuv","mode_version","hx_version"});JsonValue b=Copy(a,"target_bitrate","color_depth","yuv");if(!hb){Alias(b,"mode_version",a,"mode_version");Alias(b,"hx_version",a,"hx_version");}Alias(b,"target_bitrate",a,"targetBitrate");Alias(b,"color_depth",a,"colorDepth");if(b.Get("target_bitrate").Kind!=JsonKind.Null)OneOf(b.Get("target_bitrate").AsString(""),hb?new[]{"55","75","100","150","200"}:new[]{"2000","6000","10000","15000","20000"});if(b.Get("color_depth").Kind!=JsonKind.Null)OneOf(b.Get("color_depth").AsString(""),"0","1");if(b.Get("yuv").Kind!=JsonKind.Null)OneOf(b.Get("yuv").AsString(""),"YCbCr 4:2:0","YCbCr 4:2:2");if(b.Get("mode_version").Kind!=JsonKind.Null)OneOf(b.Get("mode_version").AsString(""),"1","2");if(b.Get("hx_version").Kind!=JsonKind.Null)OneOf(b.Get("hx_version").AsString(""),"2","3");if(b.ObjectValue.Count==0)throw new ArgumentException("No supported encoder configuration supplied.");return b;}
        /// <summary>
        /// The cached Net configuration is copied first, and up to nine caller keys are laid over
        /// it; setting mode also sets mode_version. The mandatory fields and their JSON kinds are
        /// checked on the merged result, so a stale or partial cache throws before anything is
        /// sent. Only caller-supplied values are range-checked: target_bitrate may be 0, while the
        /// other numeric fields must be at least 1.
        /// </summary>
        static JsonValue NetBody(JsonValue a,JsonValue current){string[] keys={"mode","yuv","profile","control_rate","target_bitrate","target_bitrate_custom","max_bitrate","gop_length","min_qp","max_qp","enable_interlaced","framerate_mode","framerate_custom","timecodecsei_mode","gdr_mode","b_frames","cpb_size","initial_delay","periodicity_idr","prefetch_buffer","low_bandwidth","filler_data","hx_version","alignment","yuv_mode","pic_height","pic_width","fps","enable","mode_version"};JsonValue b=Copy(current,keys);foreach(KeyValuePair<string,JsonValue> kv in a.ObjectValue){OneOf(kv.Key,"mode","control_rate","target_bitrate","target_bitrate_custom","max_bitrate","gop_length","framerate_mode","framerate_custom","timecodecsei_mode");b.Set(kv.Key,kv.Value);} if(a.Get("mode").Kind!=JsonKind.Null)b.Set("mode_version",a.Get("mode"));Require(b,"mode","yuv","profile","control_rate","target_bitrate","gop_length","enable_interlaced","framerate_mode","yuv_mode","enable");if(b.Get("yuv").Kind!=JsonKind.String||b.Get("profile").Kind!=JsonKind.String||b.Get("enable").Kind!=JsonKind.Boolean||b.Get("yuv_mode").Kind!=JsonKind.Number)throw new ArgumentException("Net readback has invalid mandatory field types.");if(a.Get("mode").Kind!=JsonKind.Null)OneOf(a.Get("mode").AsString(""),"1","2");if(a.Get("control_rate").Kind!=JsonKind.Null)OneOf(a.Get("control_rate").AsString(""),"cbr","vbr","low-latency");if(a.Get("framerate_mode").Kind!=JsonKind.Null)OneOf(a.Get("framerate_mode").AsString(""),"0","1","2");foreach(string k in new[]{"target_bitrate","target_bitrate_custom","max_bitrate","gop_length","framerate_custom"})if(a.Get(k).Kind!=JsonKind.Null&&Number(Integer(a.Get(k)))<(k=="target_bitrate"?0:1))throw new ArgumentException("Invalid positive Net integer: "+k);return b;}
        /// <summary>
        /// The target encoder must match a cached entry by id, with an empty id never matching and
        /// the last match winning. Settings may come nested under "cfg" or flat beside the id, and
        /// the allow-list differs between the two forms. A PCM encoder, judged by codec or else
        /// name, keeps only four fields and refuses a bitrate. The result wraps the merged fields
        /// as {audio_id, cfg}.
        /// </summary>
        static JsonValue AudioEncoderBody(JsonValue a, JsonValue current){string id=a.Get("audio_id").AsString(a.Get("id").AsString("")); JsonValue selected=JsonValue.Null(); foreach(JsonValue item in current.ArrayValue)if(item.Get("id").AsString("")==id&&id.Length>0)selected=item; if(selected.Kind!=JsonKind.Object)throw new ArgumentException("Refresh audio encoders and select an existing audio_id."); JsonValue cfg=a.Get("cfg").Kind==JsonKind.Object?a.Get("cfg"):a; foreach(string k in cfg.ObjectValue.Keys)OneOf(k,a.Get("cfg").Kind==JsonKind.Object?new[]{"gain","bitrate"}:new[]{"audio_id","id","gain","bitrate"}); bool pcm=string.Equals(selected.Get("codec").AsString(selected.Get("name").AsString("")),"PCM",StringComparison.OrdinalIgnoreCase); JsonValue merged=Copy(selected,pcm?new[]{"channels","channels_mapping","mute","gain"}:new[]{"name","codec","bitrate","channels","track_num","mute","gain","channels_mapping"}); Require(merged,"channels","channels_mapping","mute","gain"); if(cfg.Get("gain").Kind!=JsonKind.Null)merged.Set("gain",Integer(cfg.Get("gain"))); if(cfg.Get("bitrate").Kind!=JsonKind.Null){if(pcm)throw new ArgumentException("PCM bitrate is not configurable.");JsonValue v=Integer(cfg.Get("bitrate"));if(Number(v)<=0)throw new ArgumentException("Audio bitrate must be positive.");merged.Set("bitrate",v);} return JsonValue.Object().Set("audio_id",JsonValue.From(id)).Set("cfg",merged);}
        /// <summary>
        /// A cached output_resolution_choose overrides output_resolution, and caller keys other
        /// than id and output_id overlay the result, with "resolution" renamed to
        /// output_resolution. Each mapping needs eight records in order: record i has
        /// output_channel i+1 and a source_channel from 1 to 8, and missing values fail through the
        /// AsInt defaults. When the cache holds eight line-out records, records 2 to 7 are restored
        /// from it, so only the first two line-out channels can change, matching line_out_channels
        /// "2".
        /// </summary>
        static JsonValue N60OutputBody(JsonValue a,JsonValue current){JsonValue b=Copy(current,"output_resolution","output_framerate","hdmi_channels","hdmi_channels_mapping","line_out_channels","line_out_channels_mapping","hdcp","out_colorspace","output_bitdepth_mode");if(current.Get("output_resolution_choose").Kind!=JsonKind.Null)b.Set("output_resolution",current.Get("output_resolution_choose"));foreach(KeyValuePair<string,JsonValue> kv in a.ObjectValue)if(kv.Key!="id"&&kv.Key!="output_id"){string key=kv.Key=="resolution"?"output_resolution":kv.Key;OneOf(key,"output_resolution","output_framerate","hdmi_channels","hdmi_channels_mapping","line_out_channels","line_out_channels_mapping","hdcp","out_colorspace","output_bitdepth_mode");b.Set(key,JsonValue.Parse(kv.Value.ToString()));}Require(b,"output_resolution","output_framerate","hdmi_channels","hdmi_channels_mapping","line_out_channels","line_out_channels_mapping","hdcp","out_colorspace","output_bitdepth_mode");string res=b.Get("output_resolution").AsString("");if(string.Equals(res,"auto",StringComparison.OrdinalIgnoreCase)){res="auto";b.Set("output_resolution",JsonValue.From(res));}OneOf(res,"auto","1280x720","1920x1080","3840x2160","4096x2160");OneOf(b.Get("hdmi_channels").AsString(""),"2","4","6","8");OneOf(b.Get("line_out_channels").AsString(""),"2");foreach(string key in new[]{"hdmi_channels_mapping","line_out_channels_mapping"}){if(b.Get(key).ArrayValue.Count!=8)throw new ArgumentException("Output mapping requires eight transport records.");for(int i=0;i<8;i++){JsonValue v=b.Get(key).ArrayValue[i];if(v.Get("output_channel").AsInt(-1)!=i+1||v.Get("source_channel").AsInt(0)<1||v.Get("source_channel").AsInt(9)>8)throw new ArgumentException("Invalid output channel mapping.");}}if(current.Get("line_out_channels_mapping").ArrayValue.Count==8)for(int i=2;i<8;i++)b.Get("line_out_channels_mapping").ArrayValue[i]=current.Get("line_out_channels_mapping").ArrayValue[i];OneOf(b.Get("hdcp").AsString(""),"0","1");OneOf(b.Get("out_colorspace").AsString(""),"0","1","2");OneOf(b.Get("output_bitdepth_mode").AsString(""),"0","1","2");return b;}
        /// <summary>
        /// The choice may match a cached resolution by id, or by name (falling back to value). The
        /// last matching entry supplies the id that is sent, and output_id defaults to 1.
        /// </summary>
        static JsonValue N6ResolutionBody(JsonValue a,CanonicalState state){string choice=a.Get("resolution").AsString(a.Get("res_id").AsString(""));string id=null;foreach(JsonValue item in Section(state,"outputResolutions").ArrayValue)if(item.Get("id").AsString("")==choice||item.Get("name").AsString(item.Get("value").AsString(""))==choice)id=item.Get("id").AsString(null);if(string.IsNullOrEmpty(id))throw new ArgumentException("Refresh resolutions and select a device-reported resolution.");int output=a.Get("output_id").AsInt(1);return JsonValue.Object().Set("output_id",JsonValue.From(output)).Set("res_id",JsonValue.From(id));}
        /// <summary>
        /// Picks the first cached interface whose label (else mode, else type) is HDMI or SDI and
        /// whose support and visible flags are not false. The cached samplerate is multiplied by
        /// 1000, for example 48 becomes 48000, before caller fields override it. "gain" overrides
        /// "volume", the volume must pass Gain, and the interface id is sent as intf_id.
        /// </summary>
        static JsonValue N6AudioBody(JsonValue a,JsonValue current){JsonValue selected=JsonValue.Null();foreach(JsonValue item in current.ArrayValue){string label=item.Get("label").AsString(item.Get("mode").AsString(item.Get("type").AsString("")));if((label=="HDMI"||label=="SDI")&&item.Get("support").AsBoolean(true)&&item.Get("visible").AsBoolean(true)){selected=item;break;}}if(selected.Kind!=JsonKind.Object)throw new ArgumentException("Refresh physical audio output first.");JsonValue merged=Copy(selected,"enable","channels","volume","mute");if(selected.Get("samplerate").Kind!=JsonKind.Null)merged.Set("samplerate",JsonValue.From(Number(selected.Get("samplerate"))*1000));foreach(string k in new[]{"enable","channels","samplerate","volume","mute"})if(a.Get(k).Kind!=JsonKind.Null)merged.Set(k,a.Get(k));if(a.Get("gain").Kind!=JsonKind.Null)merged.Set("volume",a.Get("gain"));Require(merged,"enable","channels","samplerate","volume","mute");Gain(merged.Get("volume"));OneOf(merged.Get("channels").AsString(""),"2","4","6","8");if(merged.Get("enable").Kind!=JsonKind.Boolean||merged.Get("mute").Kind!=JsonKind.Boolean||Number(merged.Get("samplerate"))<1||Number(merged.Get("samplerate"))>384000)throw new ArgumentException("Invalid audio enable/mute/rate.");return merged.Set("output_id",JsonValue.From(a.Get("output_id").AsInt(1))).Set("type",JsonValue.From("audio")).Set("intf_id",selected.Get("id"));}
        /// <summary>
        /// Needs a boolean enable. The SDIOutput capability selects an SDI interface and its
        /// absence selects HDMI; the first cached output with that label and without a false
        /// support or visible flag is used. An interface with a missing or negative id is treated
        /// as not reported.
        /// </summary>
        public static JsonValue BuildN6VideoBody(JsonValue arguments, CanonicalState state)
        {
            JsonValue a = arguments ?? JsonValue.Object();
            if (a.Get("enable").Kind != JsonKind.Boolean) throw new ArgumentException("Video enable must be boolean.");
            JsonValue selected = JsonValue.Null();
            string label = state != null && state.Capabilities.Supports("SDIOutput") ? "SDI" : "HDMI";
            foreach (JsonValue item in Section(state, "outputs").ArrayValue)
                if (item.Get("label").AsString(item.Get("mode").AsString(item.Get("type").AsString(""))) == label && item.Get("support").AsBoolean(true) && item.Get("visible").AsBoolean(true)) { selected = item; break; }
            if (selected.Get("id").AsInt(-1) < 0) throw new ArgumentException("Refresh physical video outputs first; supported interface was not reported.");
            return JsonValue.Object().Set("output_id", JsonValue.From(a.Get("output_id").AsInt(1))).Set("type", JsonValue.From("video")).Set("intf_id", selected.Get("id")).Set("enable", a.Get("enable"));
        }
        /// <summary>
        /// The interface comes from "id", else "interface", and must appear in at least one of
        /// three cached output sections. With resolution set, a resolution is required and 3840 or
        /// 2560 modes need FourKOutputId to equal this interface. Without it, audio_enable or
        /// color_sampling must be given. USB refuses both resolution and color sampling.
        /// </summary>
        static JsonValue U4OutputBody(JsonValue a,CanonicalState state,bool resolution){string iface=a.Get("id").AsString(a.Get("interface").AsString(""));OneOf(iface,"USB","HDMI","DP");if(resolution&&iface=="USB")throw new NotSupportedException("USB resolution is negotiated by the host.");bool known=false;foreach(string key in new[]{"outputSummary","outputs","outputAudio"})foreach(JsonValue item in Section(state,key).ArrayValue)if(item.Get("id").AsString("")==iface)known=true;if(!known)throw new ArgumentException("Refresh physical outputs first; interface was not reported: "+iface);JsonValue outBody=JsonValue.Object().Set("id",JsonValue.From(iface)).Set("output_id",JsonValue.From("1"));if(resolution){string res=a.Get("resolution").AsString("");if(string.Equals(res,"auto",StringComparison.OrdinalIgnoreCase))res="auto";OneOf(res,"auto","3840x2160p60","3840x2160p50","2560x1440p60","1920x1080p60","1920x1080p50","1280x720p60","1280x720p50");if(res.StartsWith("3840",StringComparison.Ordinal)||res.StartsWith("2560",StringComparison.Ordinal))if(state==null||state.FourKOutputId!=iface)throw new ArgumentException("Selected interface does not own 4K output.");outBody.Set("resolution",JsonValue.From(res));}if(a.Get("audio_enable").Kind!=JsonKind.Null){if(a.Get("audio_enable").Kind!=JsonKind.Boolean)throw new ArgumentException("audio_enable must be boolean.");outBody.Set("audio_enable",a.Get("audio_enable"));}else if(!resolution&&a.Get("color_sampling").Kind==JsonKind.Null)throw new ArgumentException("audio_enable or color_sampling is required.");if(a.Get("color_sampling").Kind!=JsonKind.Null){if(iface=="USB")throw new NotSupportedException("USB color format is negotiated by the host.");string csc=a.Get("color_sampling").AsString("");OneOf(csc,"YCbCr 4:2:0","YCbCr 4:2:2","YCbCr 4:4:4","RGB");outBody.Set("color_sampling",JsonValue.From(csc));}return outBody;}
        /// <summary>
        /// Returns false when there is nothing to compare. Each write is checked against its
        /// readback by rebuilding the expected values the same way Build did. Because of that,
        /// invalid requested values can throw here just as they would in Build. Writes without a
        /// dedicated branch compare the raw request against the readback with Contains.
        /// </summary>
        public static bool Verify(DeviceOperation write,JsonValue requested,JsonValue readback,CanonicalState state)
        {
            if(requested==null||readback==null||state==null)return false;
            bool n60=state.Adapter==AdapterFamily.N50N60,n6=state.Adapter==AdapterFamily.N5N6;
            // The readback may be an object or a bare scalar; in the scalar case, AsString on the
            // readback itself supplies the value. Both sides go through Mode, so "NDI HX"
            // requested matches "1" read back on N5N6.
            if(write==DeviceOperation.SetEncodingMode){string mode=Mode(n60,requested.Get("mode").AsString(requested.Get("encode_mode").AsString(requested.Get("select").AsString(""))));return readback.Get(n60?"encode_mode":"select").AsString(readback.AsString(""))==mode;}
            if(write==DeviceOperation.SetHostname){return readback.Get("hostname").AsString(readback.Get("name").AsString(readback.AsString("")))==requested.Get("name").AsString(requested.Get("hostname").AsString(""));}
            if(write==DeviceOperation.SetVideoInput){return readback.Get("video_source").AsString(readback.Get("source").AsString(""))==Source(requested.Get("source").AsString(requested.Get("video_source").AsString("")));}
            // Returns true only if at least one of source or gain was requested and checked, and
            // every checked field matched. Gain is only compared outside N50N60, as a string
            // against "volume".
            if(write==DeviceOperation.SetInputAudio){bool checkedOne=false;string src=requested.Get("source").AsString(requested.Get("signal").AsString(null));if(src!=null){checkedOne=true;if(readback.Get(n60?"source":"signal").AsString("")!=Source(src))return false;}JsonValue gain=requested.Get("gain").Kind==JsonKind.Null?requested.Get("volume"):requested.Get("gain");if(gain.Kind!=JsonKind.Null&&!n60){checkedOne=true;if(readback.Get("volume").AsString(null)!=gain.AsString(null))return false;}return checkedOne;}
            // The values are compared numerically, so "-6" requested matches -6 read back. A
            // readback without the gain field counts as a failure.
            if(write==DeviceOperation.SetOutputGain){JsonValue read=QsysProjection.Window(readback);if(read.Get(n60?"output_audio_gain":"gain").Kind!=JsonKind.Null)return Number(read.Get(n60?"output_audio_gain":"gain"))==Number(requested.Get("gain"));return false;}
            // N50N60 compares output_resolution_choose case-insensitively. N5N6 resolves the
            // request to a res_id again, which throws if the cache no longer lists it, and looks
            // for a readback entry with that output id and res_id. U4 builds an expected subset
            // from the interface, the resolution, and any audio_enable or color_sampling that was
            // requested.
            if(write==DeviceOperation.SetOutputResolution){string choice=requested.Get("resolution").AsString(requested.Get("output_resolution").AsString(requested.Get("res_id").AsString("")));if(n60){return readback.Get("output_resolution_choose").AsString("").Equals(choice,StringComparison.OrdinalIgnoreCase);}if(n6){JsonValue wanted=N6ResolutionBody(requested,state);foreach(JsonValue item in readback.ArrayValue)if(item.Get("id").AsInt(1)==wanted.Get("output_id").AsInt(1)&&item.Get("res_id").AsString("")==wanted.Get("res_id").AsString("!"))return true;return false;}JsonValue expected=JsonValue.Object().Set("id",JsonValue.From(requested.Get("id").AsString(requested.Get("interface").AsString(null)))).Set("resolution",JsonValue.From(choice.ToLowerInvariant()=="auto"?"auto":choice));foreach(string k in new[]{"audio_enable","color_sampling"})if(requested.Get(k).Kind!=JsonKind.Null)expected.Set(k,requested.Get(k));return Contains(readback,expected);}
            // Only gain and bitrate are compared, along with the id. If neither was requested, the
            // result is false rather than a trivial match.
            if(write==DeviceOperation.SetAudioEncoder){string id=requested.Get("audio_id").AsString(requested.Get("id").AsString(""));JsonValue expected=Copy(requested.Get("cfg").Kind==JsonKind.Object?requested.Get("cfg"):requested,"gain","bitrate");if(expected.ObjectValue.Count==0)return false;expected.Set("id",JsonValue.From(id));return Contains(readback,expected);}
            // The request carries samplerate in the units sent to the device, while the readback
            // uses the cached units. The value is therefore divided by 1000, for example 48000
            // becomes 48, and intf_id is compared as the readback id.
            if(write==DeviceOperation.SetOutputAudio&&n6){JsonValue expected=Copy(requested,"enable","channels","volume","mute","samplerate");Alias(expected,"volume",requested,"gain");if(expected.Get("samplerate").Kind!=JsonKind.Null)expected.Set("samplerate",JsonValue.From(Number(expected.Get("samplerate"))/1000));if(requested.Get("intf_id").Kind!=JsonKind.Null)expected.Set("id",requested.Get("intf_id"));return Contains(readback,expected);}
            // U4 compares the body it sent, which names the interface by id even when the caller gave "interface".
            if(write==DeviceOperation.SetOutputAudio&&state.Adapter==AdapterFamily.U4)return Contains(readback,U4OutputBody(requested,state,false));
            // "types" is removed because only N5N6 adds it to the request, and Contains would fail
            // on it if the readback lacks that field.
            if(write==DeviceOperation.SetNdiHbConfig||write==DeviceOperation.SetNdiHxConfig){JsonValue expected=NdiBody(requested,write==DeviceOperation.SetNdiHbConfig,n60);if(expected.Kind==JsonKind.Object)expected.ObjectValue.Remove("types");return Contains(readback,expected);}
            if(write==DeviceOperation.SetNdiHbEncoder||write==DeviceOperation.SetNdiHxEncoder)return Contains(readback,EncoderBody(requested,write==DeviceOperation.SetNdiHbEncoder));
            return Contains(readback,requested);
        }
        /// <summary>
        /// Checks whether expected is a subset of actual. An array actual with a non-array expected
        /// matches if any element matches. Array to array needs equal length and element-wise
        /// matches. Scalars match by their AsString form when actual is not null. For objects,
        /// every expected key except output_id and pos_id must match, and an object with no other
        /// keys yields false.
        /// </summary>
        public static bool Contains(JsonValue actual,JsonValue expected)
        {
            if(actual.Kind==JsonKind.Array&&expected.Kind!=JsonKind.Array){foreach(JsonValue item in actual.ArrayValue)if(Contains(item,expected))return true;return false;}
            if(expected.Kind==JsonKind.Array){if(actual.Kind!=JsonKind.Array||actual.ArrayValue.Count!=expected.ArrayValue.Count)return false;for(int i=0;i<expected.ArrayValue.Count;i++)if(!Contains(actual.ArrayValue[i],expected.ArrayValue[i]))return false;return true;}
            if(expected.Kind!=JsonKind.Object)return actual.Kind!=JsonKind.Null&&actual.AsString(null)==expected.AsString(null);
            if(actual.Kind!=JsonKind.Object||expected.ObjectValue.Count==0)return false;bool compared=false;
            foreach(KeyValuePair<string,JsonValue> kv in expected.ObjectValue)if(kv.Key!="output_id"&&kv.Key!="pos_id"){compared=true;if(!Contains(actual.Get(kv.Key),kv.Value))return false;}return compared;
        }
        /// <summary>
        /// A null state or a null Qsys cache yields a Null value, so callers iterating ArrayValue
        /// or reading fields fall through to their own "refresh first" errors.
        /// </summary>
        public static JsonValue Section(CanonicalState state,string key){return state!=null&&state.Qsys!=null?state.Qsys.Get(key):JsonValue.Null();}
        /// <summary>
        /// Absent and null keys are skipped. Each kept value is copied by a serialize-and-parse
        /// round trip, so the result does not share nodes with the source.
        /// </summary>
        static JsonValue Copy(JsonValue source,params string[] keys){JsonValue b=JsonValue.Object();foreach(string k in keys)if(source.Get(k).Kind!=JsonKind.Null)b.Set(k,JsonValue.Parse(source.Get(k).ToString()));return b;}
        /// <summary>
        /// Overwrites key only when the source field is present and not null, so an earlier value
        /// survives a missing alias.
        /// </summary>
        static void Alias(JsonValue b,string key,JsonValue a,string from){if(a.Get(from).Kind!=JsonKind.Null)b.Set(key,a.Get(from));}
        /// <summary>
        /// Throws on the first missing key in list order, naming it, so the message points to the
        /// first field to refresh.
        /// </summary>
        static void Require(JsonValue b,params string[] keys){foreach(string k in keys)if(b.Get(k).Kind==JsonKind.Null)throw new ArgumentException("Refresh device settings first; missing "+k);}
        /// <summary>
        /// Matching is exact and case-sensitive, which is why callers lowercase values such as
        /// "auto" before calling.
        /// </summary>
        static void OneOf(string value,params string[] choices){foreach(string choice in choices)if(value==choice)return;throw new ArgumentException("Unsupported value: "+value);}
        /// <summary>
        /// Accepts whole numbers from -40 to 20 inclusive: "-40" passes, while "3.5" and
        /// unparseable text (NaN) throw. The value is returned as a JSON number even when a string
        /// was given.
        /// </summary>
        static JsonValue Gain(JsonValue value){double g=Number(value);if(double.IsNaN(g)||double.IsInfinity(g)||g!=Math.Floor(g)||g<-40||g>20)throw new ArgumentException("Gain must be an integer from -40 to +20 dB.");return JsonValue.From(g);}
        /// <summary>
        /// Unlike Gain, this requires a JSON number kind and allows fractions, so 2.5 passes but
        /// the string "2" fails.
        /// </summary>
        static JsonValue DockGain(JsonValue value){double g=Number(value);if(value.Kind!=JsonKind.Number||double.IsNaN(g)||double.IsInfinity(g)||g<-40||g>20)throw new ArgumentException("Gain must be a number from -40 to +20 dB.");return JsonValue.From(g);} 
        /// <summary>
        /// Rejects NaN, infinities and fractions, so "12" passes while "12.5" or "abc" throws. The
        /// value is returned as a JSON number.
        /// </summary>
        static JsonValue Integer(JsonValue value)
        {
            double n = Number(value);
            if (double.IsNaN(n) || double.IsInfinity(n) || n != Math.Floor(n)) throw new ArgumentException("Value must be a finite integer.");
            return JsonValue.From(n);
        }
        /// <summary>
        /// Parses the AsString form with invariant culture, so "1.5" works regardless of locale.
        /// Failures return NaN rather than throwing, leaving rejection to the callers' checks.
        /// </summary>
        static double Number(JsonValue value){double n;if(!double.TryParse(value.AsString(""),NumberStyles.Float,CultureInfo.InvariantCulture,out n))return double.NaN;return n;}
        /// <summary>
        /// Lowercases and rewrites "line in" to "line-in", so "Line In" becomes "line-in" and
        /// "HDMI" becomes "hdmi". Anything other than the three sources throws.
        /// </summary>
        static string Source(string source){if(source==null)throw new ArgumentException("Source is required.");source=source.ToLowerInvariant().Replace("line in","line-in");OneOf(source,"sdi","hdmi","line-in");return source;}
        /// <summary>
        /// Without an explicit type, a cached select of "1" chooses ndihx and any other value
        /// chooses ndifull.
        /// </summary>
        static string ReadN6Type(JsonValue a,CanonicalState state){string type=a.Get("types").AsString(null);if(type==null)type=QsysProjection.ReadField(state,"encodingMode","select")=="1"?"ndihx":"ndifull";OneOf(type,"ndifull","ndihx");return type;} 
        /// <summary>
        /// Display names are first reduced to short tokens, for example "net stream" becomes "net".
        /// N50N60 keeps the six tokens. Other families accept only hb, hx and hb_hx, mapped to "0",
        /// "1" and "2", or those digits directly, so "net" throws there.
        /// </summary>
        static string Mode(bool n60,string mode){mode=mode.ToLowerInvariant();if(mode=="ndi hb")mode="hb";else if(mode=="ndi hx")mode="hx";else if(mode=="ndi hb + ndi hx")mode="hb_hx";else if(mode=="ndi hb + net stream")mode="hb_net";else if(mode=="ndi hb + recording")mode="hb_rec";else if(mode=="net stream")mode="net";if(n60){OneOf(mode,"hb","hx","hb_hx","hb_net","hb_rec","net");return mode;}if(mode=="hb")mode="0";else if(mode=="hx")mode="1";else if(mode=="hb_hx")mode="2";OneOf(mode,"0","1","2");return mode;}
        /// <summary>
        /// Checks total length and then each dot-separated label: 1 to 63 letters, digits or
        /// hyphens, with no hyphen at either end. For example, "cam-01.studio" passes, while "-cam"
        /// fails and a trailing dot fails because it creates an empty label.
        /// </summary>
        static void ValidateHostname(string name){if(name.Length<1||name.Length>253)throw new ArgumentException("Hostname must contain 1-253 characters.");foreach(string label in name.Split('.'))if(label.Length<1||label.Length>63||!Regex.IsMatch(label,"^[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?$"))throw new ArgumentException("Invalid hostname label.");}
    }
}
