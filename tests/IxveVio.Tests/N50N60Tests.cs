/*
 * Runs the bridge end to end against the device state held by Harness.Device and checks both
 * sides. Each test starts a Harness through Start, connects, and waits until the bridge has loaded
 * the sections it needs. It then drives bridge methods, either directly or by name through Call.
 * Results are checked in three places: the callback lines the bridge writes (Succeeds, WaitLine,
 * Last), the bridge's own feedback getters, and the device state read back through At. Operation
 * results come back as "OperationCallback op|success|code|…", so a check on that prefix is enough
 * to tell success from a refusal.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Torsaren.Crestron.Core;
using Xunit;

namespace IxveVio.Tests
{
    /// <summary>The bridge's jobs against the N50N60 stand-in, and the rules they rest on.</summary>
    public class N50N60Tests
    {
        /// <summary>
        /// Writes the requested mode into the seed state before any caller seed runs, so a caller
        /// seed can still change the mode or anything else the device starts with.
        /// </summary>
        private static Harness Start(string mode, Action<JsonObject> seed = null)
        {
            return new Harness("N50N60", seed: delegate(JsonObject s)
            {
                s["mode"] = mode;
                if (seed != null)
                {
                    seed(s);
                }
            });
        }

        /// <summary>The stand-in's state at a dotted path ("decode.hdmi_channels_mapping.0.source_channel"), as text.</summary>
        private static string At(Harness h, string path)
        {
            // Walks the path one segment at a time. Segments under an array are parsed as
            // invariant integers and used as zero-based indexes; all others are used as object
            // keys. A string value comes back unquoted, and any other value comes back as its JSON
            // text, so a boolean reads as "true" and a number as "90". A missing final key gives
            // null.
            return h.Device.Read(delegate(JsonObject s)
            {
                JsonNode node = s;
                foreach (string part in path.Split('.'))
                {
                    node = node is JsonArray ? node[int.Parse(part, CultureInfo.InvariantCulture)] : node[part];
                }
                return node == null ? null : node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();
            });
        }

        /// <summary>
        /// Runs the action as operation op and requires the reported line to start with the success
        /// flag 1 and code 0. The whole line is returned for any further checks.
        /// </summary>
        private static string Succeeds(Harness h, DeviceOperation op, Action action)
        {
            string line = h.Operation((ushort)op, action);
            Assert.StartsWith("OperationCallback " + (ushort)op + "|1|0|", line);
            return line;
        }

        private static void WaitFor(Func<string> read, string expected, string what)
        {
            // The failure message is built once, before waiting, so the "is" value it shows is the
            // reading taken when the wait began.
            Harness.WaitUntil(delegate { return read() == expected; }, what + " = " + expected + " (is " + read() + ")");
        }

        /// <summary>Calls a bridge method from words as the example host does: "SetNetField gop_length 0".</summary>
        private static void Call(TorsarenRuntimeBridge bridge, string line)
        {
            // Words are split on single spaces, so no argument may contain a space. The method is
            // the first public overload whose name and parameter count match. Parameters typed
            // ushort are parsed as invariant numbers, and every other parameter gets its word as
            // text.
            string[] words = line.Split(' ');
            MethodInfo method = typeof(TorsarenRuntimeBridge).GetMethods().First(m => m.Name == words[0] && m.GetParameters().Length == words.Length - 1);
            object[] values = method.GetParameters().Select((p, i) => p.ParameterType == typeof(ushort)
                ? (object)ushort.Parse(words[i + 1], CultureInfo.InvariantCulture) : words[i + 1]).ToArray();
            method.Invoke(bridge, values);
        }

        [Fact]
        public void Job1_ConnectFindsN50N60ByProbingLogsInAndPublishesTheDevice_WrongPasswordAndEmptyEndpointFail()
        {
            using (Harness h = Start("decoder"))
            {
                // Sets the polling interval before connecting, so the first session already uses
                // it.
                h.Bridge.SetPollingInterval(2);
                h.Connect();
                // The first online session must report the N50N60 model, found by probing, with
                // code 0.
                Assert.StartsWith("ConnectionCallback 3|1|N50N60|0|", h.Last("ConnectionCallback 3|"));
                h.WaitLine("DeviceCallback N60|N60-Studio|2.3.1|1.2|N60A2024001|2|");
                h.WaitLine("DecoderCallback ndi-cam1|CAM 1|ndi://STUDIO (CAM 1)|1|");
                h.WaitLine("SystemCallback 23|41|");
                h.WaitLine("RecordCallback 0|1|51200|stopped");

                h.Bridge.Disconnect();
                // The mark limits the following WaitLine to output written after this point, so
                // callbacks from the first session can't satisfy it.
                int mark = h.Mark();
                h.Connect(password: "wrong", waitOnline: false);
                // A wrong password must end in connection state 5 with code 1101. The same code
                // comes back in the rejected-token test below.
                Assert.StartsWith("ConnectionCallback 5|0|N50N60|1101|", h.WaitLine("ConnectionCallback 5|", mark));

                mark = h.Mark();
                h.Bridge.Configure("", "admin", "admin", "en", 0, 1, "Auto");
                // An empty endpoint is refused with 1201 before any probing happens, so the model
                // is still reported as "Auto".
                Assert.StartsWith("ConnectionCallback 0|0|Auto|1201|", h.WaitLine("ConnectionCallback ", mark));
            }
        }

        [Fact]
        public void Job3_PresetsOnADecoderRecallStepPageAndReportSlots()
        {
            using (Harness h = Start("decoder"))
            {
                h.Connect();
                // The decoder starts with four presets; later checks rely on that count.
                Harness.WaitUntil(delegate { return h.Bridge.PresetCount() == 4; }, "presets");
                int mark = h.Mark();
                Succeeds(h, DeviceOperation.RecallPreset, delegate { h.Bridge.RecallPreset(2); });
                // A recall first marks preset 2 as pending, then clears the pending state to 0
                // once the recall has finished.
                h.WaitLine("PresetPendingCallback 2|1", mark);
                h.WaitLine("PresetPendingCallback 0|0", mark);
                Assert.Equal("2", At(h, "decode.preset_id"));
                Assert.Equal("ndi-cam2", At(h, "decode.stream_id"));
                Assert.Equal("PresetCallback 2|2|Camera 2|1", h.Last("PresetCallback 2|"));
                Assert.Equal("PresetPageCallback 1|10|4|2|1|Camera 2", h.Last("PresetPageCallback"));

                // Stepping moves through the preset list in order: from 2 it goes to 3, and
                // stepping back returns to 2.
                Succeeds(h, DeviceOperation.RecallPreset, h.Bridge.NextPreset);
                Assert.Equal("3", At(h, "decode.preset_id"));
                Succeeds(h, DeviceOperation.RecallPreset, h.Bridge.PreviousPreset);
                Assert.Equal("2", At(h, "decode.preset_id"));

                // Page 3, then next, then back twice, ends on page 2. On that page quick slot 1 is
                // empty, while slot 8 on page 1 holds preset 7.
                h.Bridge.SetPresetPage(3);
                h.Bridge.NextPresetPage();
                h.Bridge.PreviousPresetPage();
                h.Bridge.PreviousPresetPage();
                Assert.Equal("PresetPageCallback 2|10|4|2|1|Camera 2", h.Last("PresetPageCallback"));
                Assert.Equal("QuickPresetCallback 1|10||0|0", h.Last("QuickPresetCallback 1|"));
                h.Bridge.SetPresetPage(1);
                Assert.Equal("QuickPresetCallback 8|7|Remote guest|1|0", h.Last("QuickPresetCallback 8|"));
                Succeeds(h, DeviceOperation.RecallPreset, delegate { h.Bridge.RecallQuickPreset(8); });
                Assert.Equal("7", At(h, "decode.preset_id"));
                Assert.Equal("PresetPinCallback 8|7|Remote guest|1|1", h.Last("PresetPinCallback 8|"));
                Succeeds(h, DeviceOperation.RecallPreset, delegate { h.Bridge.RecallPresetPin(2); });
                Assert.Equal("1", At(h, "decode.preset_id"));

                // Pin 1 and quick slot 5 hold no preset, so recalling them is refused with 1201.
                Assert.StartsWith("OperationCallback 19|0|1201|", h.Operation(19, delegate { h.Bridge.RecallPresetPin(1); }));
                Assert.StartsWith("OperationCallback 19|0|1201|", h.Operation(19, delegate { h.Bridge.RecallQuickPreset(5); }));
                // PresetIdAt and PresetNameAt count from 1 over the four presets. Position 4 is
                // preset 7, and position 5 is past the end, so it gives an empty string.
                Assert.Equal("7", h.Bridge.PresetIdAt(4));
                Assert.Equal("Remote guest", h.Bridge.PresetNameAt(4));
                Assert.Equal("", h.Bridge.PresetIdAt(5));
            }
        }

        [Fact]
        public void Job4_SetModeSwitchesReconnectsAndReportsAfterTheReadback()
        {
            using (Harness h = Start("decoder"))
            {
                h.Connect();
                int mark = h.Mark();
                // Success is only reported after the reconnect has finished. That is why the
                // DeviceCallback and the online ConnectionCallback can be read with Last right
                // after Succeeds returns, without waiting.
                Succeeds(h, DeviceOperation.SetWorkMode, delegate { h.Bridge.SetMode("encoder"); });
                Assert.Equal("encoder", At(h, "mode"));
                h.WaitLine("ConnectionCallback 4|0|N50N60|", mark);
                // The last DeviceCallback field reads 1 in encoder mode and 2 in decoder mode, as
                // seen in the connect test.
                Assert.StartsWith("DeviceCallback N60|N60-Studio|2.3.1|1.2|N60A2024001|1|", h.Last("DeviceCallback"));
                Assert.StartsWith("ConnectionCallback 3|1|", h.Last("ConnectionCallback"));

                Succeeds(h, DeviceOperation.SetWorkMode, delegate { h.Bridge.SetMode("decoder"); });
                Assert.Equal("decoder", At(h, "mode"));
                Assert.StartsWith("DeviceCallback N60|N60-Studio|2.3.1|1.2|N60A2024001|2|", h.Last("DeviceCallback"));
            }
        }

        /// <summary>Every setting goes through operations 50..80, so this fails without their routing to QsysOperations.</summary>
        [Fact]
        public void Job6_EncoderSettingsChangeTheDeviceAndSucceedAfterTheReadback()
        {
            using (Harness h = Start("encoder"))
            {
                h.Connect();
                // The settings below depend on the two streams and two audio encoders having been
                // loaded.
                Harness.WaitUntil(delegate { return h.Bridge.GetListCount("streams") == 2 && h.Bridge.GetListCount("audioEncoders") == 2; }, "encoder sections");

                // The bridge accepts the display label and writes the device value "hb_net".
                Succeeds(h, DeviceOperation.SetEncodingMode, delegate { h.Bridge.SetEncodingMode("NDI HB + Net Stream"); });
                Assert.Equal("hb_net", At(h, "encode_mode"));
                Succeeds(h, DeviceOperation.SetHostname, delegate { h.Bridge.SetDeviceName("Stage Left"); });
                Assert.Equal("Stage Left", At(h, "hostname"));
                Succeeds(h, DeviceOperation.SetInputAudio, delegate { h.Bridge.SetAudioInput("Line In", 40); });
                Assert.Equal("line-in", At(h, "audio.source"));
                Succeeds(h, DeviceOperation.SetNdiHbConfig, delegate { h.Bridge.SetNdiIdentity(0, "Stage Cam", "studio", "udp"); });
                Assert.Equal("Stage Cam|studio|udp", At(h, "ndi_hb.channel_name") + "|" + At(h, "ndi_hb.group") + "|" + At(h, "ndi_hb.connection"));
                Succeeds(h, DeviceOperation.SetNdiHxEncoder, delegate { h.Bridge.SetNdiQuality(1, "15000"); });
                Assert.Equal("15000", At(h, "video_hx.target_bitrate"));
                Succeeds(h, DeviceOperation.SetNdiHxEncoder, delegate { h.Bridge.SetN60VideoField(1, "mode_version", "2"); });
                Assert.Equal("2", At(h, "video_hx.mode_version"));
                // Setting one net field leaves the others as they were: the profile stays "high".
                Succeeds(h, DeviceOperation.SetNetEncoder, delegate { h.Bridge.SetNetField("gop_length", "90"); });
                Assert.Equal("90", At(h, "net.gop_length"));
                Assert.Equal("high", At(h, "net.profile"));
                // Selection 2 lands on audio_encoders index 1, so the selected-item setters count
                // from 1.
                Succeeds(h, DeviceOperation.SetAudioEncoder, delegate { h.Bridge.SetSelectedAudioEncoder(2, 43, "192"); });
                Assert.Equal("3|192", At(h, "audio_encoders.1.gain") + "|" + At(h, "audio_encoders.1.bitrate"));
                Succeeds(h, DeviceOperation.EnableStream, delegate { h.Bridge.SetSelectedStream(2, 1); });
                Assert.Equal("true|running", At(h, "streams.1.enable") + "|" + At(h, "streams.1.status"));

                // Operation 58 refuses this quality with 1201, and the HB target bitrate stays at
                // 150.
                Assert.StartsWith("OperationCallback 58|0|1201|", h.Operation(58, delegate { h.Bridge.SetNdiQuality(0, "60"); }));
                Assert.Equal("150", At(h, "video_hb.target_bitrate"));
            }
        }

        /// <summary>Includes SetOutputGain and SetExactOutputGain on N60: set_gain, verified by output_audio_gain.</summary>
        [Fact]
        public void Job7_OutputSettingsIncludingSetOutputGainAndSetExactOutputGainSucceedOnN60()
        {
            using (Harness h = Start("decoder"))
            {
                h.Connect();
                // The choice list must hold five resolutions and the output audio section must
                // include the line-out mapping before any output setting is tried.
                Harness.WaitUntil(delegate { return h.Bridge.GetListCount("resolutionChoices") == 5 && h.Bridge.GetSection("outputAudio").Contains("line_out_channels_mapping"); }, "output sections");

                Succeeds(h, DeviceOperation.SetOutputResolution, delegate { h.Bridge.SetResolution("primary", "3840x2160"); });
                // An explicit resolution sets both the chosen value and the active output
                // resolution.
                Assert.Equal("3840x2160|3840x2160", At(h, "decode.output_resolution_choose") + "|" + At(h, "decode.output_resolution"));
                // Choice 1 is the first entry of the resolution list, which is "auto".
                Succeeds(h, DeviceOperation.SetOutputResolution, delegate { h.Bridge.SetSelectedResolution("primary", 1); });
                Assert.Equal("auto", At(h, "decode.output_resolution_choose"));

                // The device ends up at "-3" after SetOutputGain(37). The exact setter then stores
                // "-12" as given, and the OutputGain feedback reads it back.
                Succeeds(h, DeviceOperation.SetOutputGain, delegate { h.Bridge.SetOutputGain(37); });
                Assert.Equal("-3", At(h, "decode.output_audio_gain"));
                Succeeds(h, DeviceOperation.SetOutputGain, delegate { h.Bridge.SetExactOutputGain("-12"); });
                Assert.Equal("-12", At(h, "decode.output_audio_gain"));
                Assert.Equal("-12", h.Bridge.GetFeedback("OutputGain"));

                Succeeds(h, DeviceOperation.SetOutputAudio, delegate { h.Bridge.SetN60OutputField("hdmi_channels", "8"); });
                Assert.Equal("8", At(h, "decode.hdmi_channels"));
                // Each argument is the source for one output channel in order: output 1 takes
                // source 2, output 2 takes source 1, and output 8 takes source 7.
                Succeeds(h, DeviceOperation.SetOutputAudio, delegate { h.Bridge.SetHdmiMapping(2, 1, 3, 4, 5, 6, 8, 7); });
                Assert.Equal("2|1|7", At(h, "decode.hdmi_channels_mapping.0.source_channel") + "|" + At(h, "decode.hdmi_channels_mapping.1.source_channel") + "|" + At(h, "decode.hdmi_channels_mapping.7.source_channel"));
                // Only the first two line-out entries are written; the third keeps its source 3.
                Succeeds(h, DeviceOperation.SetOutputAudio, delegate { h.Bridge.SetLineMapping(2, 1); });
                Assert.Equal("2|1|3", At(h, "decode.line_out_channels_mapping.0.source_channel") + "|" + At(h, "decode.line_out_channels_mapping.1.source_channel") + "|" + At(h, "decode.line_out_channels_mapping.2.source_channel"));
            }
        }

        [Fact]
        public void Job8_TelemetryReadsComeFromThePolledDevice()
        {
            using (Harness h = Start("encoder"))
            {
                // With realtime turned off, every value in this test comes from HTTP polling.
                h.Bridge.SetRealtimeEnabled(0);
                h.Connect();
                Harness.WaitUntil(delegate { return h.Bridge.GetListCount("streams") == 2 && h.Bridge.GetFeedback("CpuPercent").Length > 0; }, "encoder sections");
                // The read operations go through the generic Execute path with an empty JSON body,
                // and each must succeed.
                Succeeds(h, DeviceOperation.GetDecoderStatus, delegate { h.Bridge.Execute((ushort)DeviceOperation.GetDecoderStatus, "{}"); });
                Succeeds(h, DeviceOperation.GetPresets, delegate { h.Bridge.Execute((ushort)DeviceOperation.GetPresets, "{}"); });
                Succeeds(h, DeviceOperation.GetOutputs, delegate { h.Bridge.Execute((ushort)DeviceOperation.GetOutputs, "{}"); });

                Assert.Equal("N60", h.Bridge.GetMetric("deviceInfo", "version.product"));
                Assert.Equal("hb_hx", h.Bridge.GetMetric("encodingMode", "encode_mode"));
                Assert.Contains("\"src_resolution\":\"1920x1080\"", h.Bridge.GetSection("capture"));
                string[] keys = { "InputSignal", "InputResolution", "InputFrameRate", "InputScan", "InputAudioSource", "HbChannel", "HbTargetBitrate",
                    "HbBitrateBps", "HbConnections", "HbAudioCodec", "HxCodec", "HxBitrateBps", "NetCodec", "NetConnections", "DecodeName",
                    "DecodeOnline", "CpuPercent", "MemoryPercent", "Temperature", "UptimeSeconds", "OutputGain" };
                // Bitrate feedback is the device's figure times 1000: the HB status bitrate of
                // 148000 reads as 148000000. NetConnections has no value here, so its field is
                // empty.
                Assert.Equal("1|1920x1080|59.94|Progressive|hdmi|N60-CAM|150|148000000|2|PCM|H.264|9800000|H.264||CAM 1|1|23|41|52|86400|0",
                    string.Join("|", keys.Select(h.Bridge.GetFeedback)));
                Assert.Equal("AAC", h.Bridge.GetListField("audioEncoders", 2, "codec"));
                Assert.Equal("SRT listener", h.Bridge.GetListField("streams", 1, "name"));
                Assert.Equal("1|0|1|4|1", h.Bridge.Supports("HDMIInput") + "|" + h.Bridge.Supports("SDIInput") + "|" + h.Bridge.Supports("Encode") + "|" + h.Bridge.PresetCount() + "|" + h.Bridge.OutputCount());

                h.Device.Update(delegate(JsonObject s) { s["ndi_hb"]["channel_name"] = "Renamed"; s["status_hx"]["bitrate"] = 6100; });
                // RefreshQsys asks for a poll; the waits below cover the time the new values take
                // to arrive.
                h.Bridge.RefreshQsys();
                WaitFor(delegate { return h.Bridge.GetFeedback("HbChannel"); }, "Renamed", "HbChannel");
                WaitFor(delegate { return h.Bridge.GetFeedback("HxBitrateBps"); }, "6100000", "HxBitrateBps");

                // A device that reports no encoding mode blanks nothing.
                h.Device.Update(delegate(JsonObject s) { s["encode_mode"] = null; });
                h.Bridge.RefreshQsys();
                // A null encode_mode is kept as JSON null in its section, and the bitrate and
                // connection feedback keep their earlier values.
                WaitFor(delegate { return h.Bridge.GetSection("encodingMode"); }, "{\"encode_mode\":null}", "encodingMode");
                Assert.Equal("148000000|2|6100000", h.Bridge.GetFeedback("HbBitrateBps") + "|" + h.Bridge.GetFeedback("HbConnections") + "|" + h.Bridge.GetFeedback("HxBitrateBps"));
            }
        }

        [Fact]
        public void Job9_RealtimeCodecTelemetryComesLiveFromTheSocketAndPollingResumesWhenDisabled()
        {
            using (Harness h = Start("encoder"))
            {
                h.Bridge.SetRealtimeEnabled(0);
                // A 60-second interval keeps polling from changing values while the test runs, so
                // any later change must come from the live socket.
                h.Bridge.SetPollingInterval(60);
                h.Connect();
                Harness.WaitUntil(delegate { return h.Bridge.GetFeedback("HbBitrateBps") == "148000000"; }, "polled HB bitrate");
                Assert.Equal("HTTP polling (codec WebSocket disabled)", h.Bridge.GetFeedback("RealtimeStatus"));

                h.Bridge.SetRealtimeEnabled(1);
                WaitFor(delegate { return h.Bridge.GetFeedback("RealtimeStatus"); }, "Live codec WebSocket", "RealtimeStatus");
                Assert.Equal("1", h.Bridge.GetFeedback("RealtimeFresh"));
                // The live value 150500 becomes 150500000 bits per second. The hbStatus section
                // still shows the polled 148000, so live updates change the feedback only.
                h.Device.Update(delegate(JsonObject s) { s["status_hb"]["bitrate"] = 150500; s["audio_encoders"][0]["samplerate"] = 44100; });
                WaitFor(delegate { return h.Bridge.GetFeedback("HbBitrateBps"); }, "150500000", "live HbBitrateBps");
                Assert.Equal("44100", h.Bridge.GetFeedback("HbAudioSampleRate"));
                Assert.Contains("\"bitrate\":148000,", h.Bridge.GetSection("hbStatus"));

                // Turning realtime off takes effect at once: freshness drops to 0, and the HB
                // bitrate goes straight back to the polled 148000000 with no wait.
                h.Bridge.SetRealtimeEnabled(0);
                Assert.Equal("HTTP polling (codec WebSocket disabled)", h.Bridge.GetFeedback("RealtimeStatus"));
                Assert.Equal("0", h.Bridge.GetFeedback("RealtimeFresh"));
                Assert.Equal("148000000", h.Bridge.GetFeedback("HbBitrateBps"));
            }
        }

        [Theory]
        [InlineData(1, "ConnectionCallback 3|1|N50N60|0|")]
        [InlineData(0, "|1001|CONNECTION_FAILED")]
        public void Job10_HttpsConnectsOnlyWhenSelfSignedCertificatesAreAllowed(ushort allowSelfSigned, string expected)
        {
            using (Harness h = new Harness("N50N60", https: true))
            {
                // With self-signed certificates allowed the session comes online. Without them it
                // fails with 1001 CONNECTION_FAILED and never reaches state 3, which the second
                // assertion checks in both cases.
                h.Connect(useHttps: 1, allowSelfSigned: allowSelfSigned, waitOnline: false);
                Harness.WaitUntil(delegate { return h.Lines().Any(l => l.StartsWith("ConnectionCallback ", StringComparison.Ordinal) && l.Contains(expected)); }, expected);
                Assert.Equal(allowSelfSigned == 1, h.Lines().Any(l => l.StartsWith("ConnectionCallback 3|", StringComparison.Ordinal)));
            }
        }

        /// <summary>A refused value fails with 1201 and nothing is written on the device, whether the bridge or QsysOperations refuses it.</summary>
        [Theory]
        [InlineData("decoder", 75, "SetExactOutputGain 21")]
        [InlineData("decoder", 74, "SetN60OutputField hdmi_channels 3")]
        [InlineData("decoder", 72, "SetResolution primary 2560x1440")]
        [InlineData("encoder", 64, "SetNetField control_rate abr")]
        [InlineData("encoder", 64, "SetNetField gop_length 0")]
        [InlineData("encoder", 51, "SetEncodingMode hd")]
        [InlineData("encoder", 68, "SetSelectedAudioEncoder 1 40 256")]
        [InlineData("encoder", 58, "SetN60VideoField 0 mode_version 2")]
        [InlineData("encoder", 74, "SetLineMapping 2 1")]
        [InlineData("encoder", 29, "SetSelectedStream 3 1")]
        public void RefusedValuesFailWith1201BeforeAnythingIsWritten(string mode, ushort op, string call)
        {
            using (Harness h = Start(mode))
            {
                h.Connect();
                // Waits for the section each call needs to be loaded, so a refusal can't come from
                // data that is still missing.
                Harness.WaitUntil(delegate { return mode == "encoder" ? h.Bridge.GetListCount("streams") == 2 : h.Bridge.GetSection("outputAudio").Contains("line_out_channels_mapping"); }, "sections");
                // A snapshot of the whole device state, compared as JSON text after the call,
                // shows that nothing was written anywhere.
                string before = h.Device.Read(delegate(JsonObject s) { return s.ToJsonString(); });
                // The call must be answered under its operation number with failure and code 1201.
                Assert.StartsWith("OperationCallback " + op + "|0|1201|", h.Operation(op, delegate { Call(h.Bridge, call); }));
                Assert.Equal(before, h.Device.Read(delegate(JsonObject s) { return s.ToJsonString(); }));
            }
        }

        /// <summary>
        /// A rejected token is retried once after signing in again: the command then succeeds, or,
        /// when the sign-in fails too, the session ends in AuthFailed, fails the command and stays down.
        /// </summary>
        [Theory]
        [InlineData("admin", "OperationCallback 70|1|0|")]
        [InlineData("changed", "OperationCallback 70|0|1101|")]
        public void ARejectedTokenSignsInAgainOnceAndAFailedSignInEndsTheSession(string password, string expected)
        {
            using (Harness h = Start("decoder"))
            {
                // A 60-second interval keeps any poll from signing in again during the test.
                h.Bridge.SetPollingInterval(60);
                h.Connect();
                // Emptying the sessions makes the bridge's token stale. The stored password then
                // decides whether the single sign-in retry can succeed.
                h.Device.Update(delegate(JsonObject s) { s["sessions"] = new JsonArray(); s["users"][0]["password"] = password; });
                int mark = h.Mark();
                Assert.StartsWith(expected, h.Operation(70, delegate { h.Bridge.SetDeviceName("Renamed"); }));
                // The hostname changes only when the retry signed in.
                Assert.Equal(password == "admin" ? "Renamed" : "N60-Studio", At(h, "hostname"));
                if (password != "admin")
                {
                    Assert.StartsWith("ConnectionCallback 5|0|N50N60|1101|", h.WaitLine("ConnectionCallback 5|", mark));
                    h.Device.Update(delegate(JsonObject s) { s["users"][0]["password"] = "admin"; });
                    // Even after the password is put back, the session is still in state 5 some
                    // 2.5 seconds later. This shows it is not restarted on its own.
                    Thread.Sleep(2500);
                    Assert.StartsWith("ConnectionCallback 5|", h.Last("ConnectionCallback"));
                }
                else
                {
                    Assert.StartsWith("ConnectionCallback 3|1|", h.Last("ConnectionCallback"));
                }
            }
        }

        [Fact]
        public void ADeviceRefusalIsReportedAsApiErrorAndClearsThePendingPreset()
        {
            // Disabling the fourth preset, which holds id 7 as seen in the preset test, hides it
            // from the count, leaving three.
            using (Harness h = Start("decoder", s => s["presets"][3]["enable"] = false))
            {
                h.Connect();
                Harness.WaitUntil(delegate { return h.Bridge.PresetCount() == 3; }, "presets");
                int mark = h.Mark();
                // The recall is still sent for id 7. The refusal comes back as 1701, the pending
                // state goes from 7 back to 0, and the device stays on preset 1.
                Assert.StartsWith("OperationCallback 19|0|1701|", h.Operation(19, delegate { h.Bridge.RecallPreset(7); }));
                h.WaitLine("PresetPendingCallback 7|1", mark);
                Assert.Equal("PresetPendingCallback 0|0", h.Last("PresetPendingCallback"));
                Assert.Equal("1", At(h, "decode.preset_id"));
            }
        }
    }
}
