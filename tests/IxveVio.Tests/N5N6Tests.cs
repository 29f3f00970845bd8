/*
 * Drives the bridge against the N5N6 device that Harness serves, checking both the callback lines
 * the bridge emits and the device's JSON state. Each test builds a Harness (optionally with a seed
 * that reshapes the device state before connecting), calls Connect, then issues bridge calls or
 * numbered Execute requests. Harness.Mark records the current position in the captured line log,
 * so later WaitLine and Lines calls see only newer lines. Operation runs one call and returns its
 * OperationCallback line. Device.Update changes the device afterwards to provoke fresh polls,
 * session renewals and refusals.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Xunit;

namespace IxveVio.Tests
{
    /// <summary>The bridge jobs against the N5N6 stand-in (default state: an N6 encoder), and the rules they rest on.</summary>
    public class N5N6Tests
    {
        /// <summary>
        /// Seed that puts the device into decoder mode before the bridge connects. Tests of
        /// presets, the decoder source and output_list use it, because those parts answer only in
        /// that mode.
        /// </summary>
        private static void Decoder(JsonObject state)
        {
            state["mode"] = "decoder";
        }

        /// <summary>The stand-in's state at a path, as JSON text ("\"sdi\"", "5", "true").</summary>
        private static string At(Harness h, Func<JsonObject, JsonNode> pick)
        {
            // The node is serialised inside the Read callback, so assertions compare plain text.
            // JSON strings keep their quotes, which is why expected values such as "\"decoder\""
            // carry escaped quotes while numbers and booleans do not.
            return h.Device.Read(s => pick(s).ToJsonString());
        }

        [Fact]
        public void ConnectProbesForN5N6SignsInAndPublishesTheDevice()
        {
            using (Harness h = new Harness("N5N6"))
            {
                // A short polling interval makes the poll-driven callbacks below arrive within
                // WaitLine's wait.
                h.Bridge.SetPollingInterval(2);
                h.Connect();
                // Connect has already waited for the bridge to go online. N5N6 in the line shows
                // the probe picked this family without being told.
                Assert.Equal("ConnectionCallback 3|1|N5N6|0|", h.Last("ConnectionCallback 3|"));
                h.WaitLine("DeviceCallback N6|n6-studio|2.4.1|1.2|N6A1002345|1|");
                h.WaitLine("EncoderCallback 1|hdmi|1920x1080|59.94|H.264|11800|1|1|2|running");
                h.WaitLine("SystemCallback 18|42|0|51|0");
                // Tally is read on every third poll.
                h.WaitLine("TallyCallback 1|0");
                // Exactly one session on the device shows the connect signed in once and the
                // following polls reused that session.
                Assert.Equal(1, h.Device.Read(s => s["sessions"].AsArray().Count));
            }
        }

        [Fact]
        public void PollingRefreshAndDisconnectReachTheCallbacks()
        {
            using (Harness h = new Harness("N5N6"))
            {
                h.Bridge.SetPollingInterval(2);
                h.Connect();
                h.WaitLine("EncoderCallback 1|hdmi|1920x1080|59.94|H.264|11800|1|1|2|running");

                // The mark is taken before the change, so the wait below cannot match the earlier
                // EncoderCallback line that still shows 2 connections.
                int mark = h.Mark();
                // Raising connections from 2 to 5 changes only the ninth field of EncoderCallback,
                // and only a new poll can report it.
                h.Device.Update(s => s["ndi"]["ndihx"]["connections"] = 5);
                h.WaitLine("EncoderCallback 1|hdmi|1920x1080|59.94|H.264|11800|1|1|5|running", mark, 10);

                // The hostname is polled only every twelfth tick; Refresh reads it now.
                h.Device.Update(s => s["hostname"] = "n6-hall");
                mark = h.Mark();
                // Without Refresh the new hostname would appear only on a later twelfth tick,
                // beyond this wait.
                h.Bridge.Refresh();
                h.WaitLine("DeviceCallback N6|n6-hall|", mark, 5);

                mark = h.Mark();
                h.Bridge.Disconnect();
                // After Disconnect the connection line falls back to state 0 and still names the
                // family.
                Assert.Equal("ConnectionCallback 0|0|N5N6|0|", h.WaitLine("ConnectionCallback ", mark));
            }
        }

        [Fact]
        public void RecallPresetOnAnN6DecoderSwitchesTheSourceAndMarksThePresetCurrent()
        {
            using (Harness h = new Harness("N5N6", seed: Decoder))
            {
                h.Connect();
                // This line is the last preset read at connect, so the recall below starts from a
                // list the bridge already knows.
                h.WaitLine("PresetCallback 4|4|Stage wide|0");
                int mark = h.Mark();
                // RecallPreset reports under operation 19. Operation returns only after that
                // result line has arrived.
                Assert.Equal("OperationCallback 19|1|0|", h.Operation(19, () => h.Bridge.RecallPreset(2)));
                Assert.Equal("PresetCallback 2|2|Hall|1", h.Last("PresetCallback 2|"));
                Assert.StartsWith("DecoderCallback ndi-cam2|CAM2 (Hall)|ndi://cam2|1|", h.Last("DecoderCallback "));
                Assert.Contains("PresetPendingCallback 2|1", h.Lines(mark));
                Assert.Equal("PresetPendingCallback 0|0", h.Last("PresetPendingCallback "));
                // The device state confirms the recall reached it: preset_id becomes 2 and
                // stream_id ndi-cam2, matching the DecoderCallback above.
                Assert.Equal("2", At(h, s => s["decoder"]["preset_id"]));
                Assert.Equal("\"ndi-cam2\"", At(h, s => s["decoder"]["stream_id"]));
            }
        }

        [Fact]
        public void SetModeSwitchesReconnectsWaitsForModeReadyAndReportsAfterTheReadback()
        {
            using (Harness h = new Harness("N5N6"))
            {
                h.Connect();
                int mark = h.Mark();
                // The mode switch involves signing out and reconnecting, so this operation is
                // given a longer wait than the default.
                Assert.Equal("OperationCallback 5|1|0|", h.Operation(5, () => h.Bridge.SetMode("decoder"), 30));
                List<string> lines = h.Lines(mark);
                // Signed in again but held in Reconnecting while the mode service is not ready.
                int waiting = lines.IndexOf("ConnectionCallback 4|1|N5N6|0|");
                // The online line is searched for only after the Reconnecting line, so a hit
                // proves the order. When waiting is -1, online is also -1 and the assertion below
                // fails on waiting.
                int online = waiting < 0 ? -1 : lines.IndexOf("ConnectionCallback 3|1|N5N6|0|", waiting);
                int reported = lines.IndexOf("OperationCallback 5|1|0|");
                // The joined lines are the failure message, so a broken order shows the whole
                // sequence.
                Assert.True(waiting >= 0 && waiting < online && online < reported, string.Join("\n", lines));
                // The mode_switch_left counter has run down to 0, so the result was reported only
                // after the device finished switching.
                Assert.Equal("0", At(h, s => s["mode_switch_left"]));
                Assert.Equal("\"decoder\"", At(h, s => s["mode"]));
                Assert.StartsWith("DeviceCallback N6|n6-studio|2.4.1|1.2|N6A1002345|2|", h.Last("DeviceCallback "));
            }
        }

        [Fact]
        public void ExecuteReportsReadsAndWritesAndRefusesBadRequests()
        {
            using (Harness h = new Harness("N5N6"))
            {
                h.Connect();
                int mark = h.Mark();
                // Execute 38 with an empty object is a read. It reports success, and the value
                // comes separately as a DataCallback with the tally as JSON.
                Assert.Equal("OperationCallback 38|1|0|", h.Operation(38, () => h.Bridge.Execute(38, "{}")));
                Assert.Equal("DataCallback 38|{\"program\":true,\"preview\":false}", h.WaitLine("DataCallback 38|", mark));

                mark = h.Mark();
                // Execute 39 accepts 0 and 1 as booleans, writes program false and preview true,
                // and echoes the readback. TallyCallback then flips from 1|0 to 0|1.
                Assert.Equal("OperationCallback 39|1|0|", h.Operation(39, () => h.Bridge.Execute(39, "{\"program\":0,\"preview\":1}")));
                Assert.Equal("DataCallback 39|{\"program\":false,\"preview\":true}", h.WaitLine("DataCallback 39|", mark));
                Assert.Equal("TallyCallback 0|1", h.Last("TallyCallback "));
                Assert.Equal("false", At(h, s => s["tally"]["program"]));

                // Execute 18 saves a preset. The entry with id 6 is found at index 4 of the
                // device's presets array, renamed Podium.
                Assert.Equal("OperationCallback 18|1|0|", h.Operation(18, () => h.Bridge.Execute(18, "{\"id\":6,\"name\":\"Podium\",\"stream_id\":\"ndi-cam2\"}")));
                Assert.Equal("\"Podium\"", At(h, s => s["presets"][4]["name"]));

                // Operation number 99 is refused with 1401.
                Assert.StartsWith("OperationCallback 99|0|1401|", h.Operation(99, () => h.Bridge.Execute(99, "{}")));
                // An array instead of an object and a truncated JSON text both give 1201, so a
                // wrong shape and a parse error are reported alike.
                Assert.StartsWith("OperationCallback 39|0|1201|", h.Operation(39, () => h.Bridge.Execute(39, "[1]")));
                Assert.StartsWith("OperationCallback 39|0|1201|", h.Operation(39, () => h.Bridge.Execute(39, "{\"program\":")));
                Assert.Equal("true", At(h, s => s["tally"]["preview"]));
            }
        }

        [Fact]
        public void EncoderSettingsChangeTheDeviceAndRefusedValuesGive1201()
        {
            using (Harness h = new Harness("N5N6"))
            {
                h.Connect();
                // "SDI" given in upper case is stored as "sdi", and the EncoderCallback line now
                // starts 0|sdi.
                Assert.Equal("OperationCallback 69|1|0|", h.Operation(69, () => h.Bridge.SelectVideoInput("SDI")));
                Assert.Equal("\"sdi\"", At(h, s => s["encoder"]["video_source"]));
                Assert.StartsWith("EncoderCallback 0|sdi|", h.Last("EncoderCallback "));

                // The label "NDI HX" is stored as encoder select 1.
                Assert.Equal("OperationCallback 51|1|0|", h.Operation(51, () => h.Bridge.SetEncodingMode("NDI HX")));
                Assert.Equal("1", At(h, s => s["encoder"]["select"]));

                // The 34 passed in is stored as volume -6. The signal becomes line-in, while
                // samplerate and channels stay at 48000 and 2.
                Assert.Equal("OperationCallback 66|1|0|", h.Operation(66, () => h.Bridge.SetAudioInput("Line In", 34)));
                Assert.Equal("{\"signal\":\"line-in\",\"volume\":-6,\"samplerate\":48000,\"channels\":2}", At(h, s => s["audio"]));

                Assert.Equal("OperationCallback 56|1|0|", h.Operation(56, () => h.Bridge.SetNdiIdentity(1, "Hall HX", "studio", "multicast")));
                Assert.Equal("\"Hall HX\"|\"studio\"|\"multicast\"",
                    At(h, s => s["ndi"]["ndihx"]["channel_name"]) + "|" + At(h, s => s["ndi"]["ndihx"]["device_group"]) + "|" + At(h, s => s["ndi"]["ndihx"]["ndi_connection"]));

                Assert.Equal("OperationCallback 54|1|0|", h.Operation(54, () => h.Bridge.SetNdiQuality(0, "150")));
                Assert.Equal("150", At(h, s => s["ndi"]["ndifull"]["quality"]));

                // Snapshot of the whole device state, compared after the refused calls to prove
                // they changed nothing.
                string before = At(h, s => s);
                Assert.StartsWith("OperationCallback 69|0|1201|", h.Operation(69, () => h.Bridge.SelectVideoInput("vga")));
                Assert.StartsWith("OperationCallback 51|0|1201|", h.Operation(51, () => h.Bridge.SetEncodingMode("net")));
                Assert.StartsWith("OperationCallback 66|0|1201|", h.Operation(66, () => h.Bridge.SetAudioInput("hdmi", 61)));
                Assert.StartsWith("OperationCallback 56|0|1201|", h.Operation(56, () => h.Bridge.SetNdiQuality(1, "fast")));
                Assert.Equal(before, At(h, s => s));
            }
        }

        [Fact]
        public void OutputSettingsChangeTheN6DecoderOutput()
        {
            using (Harness h = new Harness("N5N6", seed: Decoder))
            {
                h.Connect();
                // SetSelectedResolution picks by position in resolutionChoices, so the test waits
                // until all 5 entries have been read.
                Harness.WaitUntil(() => h.Bridge.GetListCount("resolutionChoices") == 5, "the resolution list");
                // The name 1280x720p60 is written as res_id 5 on the first output.
                Assert.Equal("OperationCallback 72|1|0|", h.Operation(72, () => h.Bridge.SetResolution("HDMI", "1280x720p60")));
                Assert.Equal("5", At(h, s => s["output_list"][0]["res_id"]));
                // Position 3 in the list is 1920x1080p60, and selecting position 3 below writes
                // res_id 3.
                Assert.Equal("1920x1080p60", h.Bridge.GetListField("resolutionChoices", 3, "name"));
                Assert.Equal("OperationCallback 72|1|0|", h.Operation(72, () => h.Bridge.SetSelectedResolution("HDMI", 3)));
                Assert.Equal("3", At(h, s => s["output_list"][0]["res_id"]));

                // Index 0 is the HDMI output on this N6; its enable flag becomes false.
                Assert.Equal("OperationCallback 22|1|0|", h.Operation(22, () => h.Bridge.SetN6VideoEnabled(0)));
                Assert.Equal("false", At(h, s => s["outputs"]["video"][0]["enable"]));
                Assert.Equal("OutputCallback 1|1|HDMI|1|1920x1080p60|", h.Last("OutputCallback 1|"));

                Assert.Equal("OperationCallback 74|1|0|", h.Operation(74, () => h.Bridge.SetN6AudioField("samplerate", "44100")));
                Assert.Equal("OperationCallback 74|1|0|", h.Operation(74, () => h.Bridge.SetN6AudioField("gain", "-6")));
                Assert.Equal("OperationCallback 74|1|0|", h.Operation(74, () => h.Bridge.SetN6AudioField("mute", "1")));
                Assert.Equal("44.1|-6|true", At(h, s => s["outputs"]["audio"][0]["samplerate"]) + "|" + At(h, s => s["outputs"]["audio"][0]["volume"]) + "|" + At(h, s => s["outputs"]["audio"][0]["mute"]));

                string before = At(h, s => s);
                // Three channels and a resolution outside the list are both refused with 1201, and
                // the snapshot check shows neither was written.
                Assert.StartsWith("OperationCallback 74|0|1201|", h.Operation(74, () => h.Bridge.SetN6AudioField("channels", "3")));
                Assert.StartsWith("OperationCallback 72|0|1201|", h.Operation(72, () => h.Bridge.SetResolution("HDMI", "800x600")));
                Assert.Equal(before, At(h, s => s));
            }
        }

        [Fact]
        public void TelemetryReadsTheN6EncoderFields()
        {
            using (Harness h = new Harness("N5N6"))
            {
                h.Connect();
                // Uptime 86400 marks that the runtime read has landed, so the feedback keys below
                // are read after it.
                Harness.WaitUntil(() => h.Bridge.GetFeedback("uptimeseconds") == "86400", "the runtime read");
                string[] keys = { "encodingmode", "inputsignal", "inputsource", "inputresolution", "inputframerate", "inputcolorspace",
                    "inputaudiosource", "inputaudiogain", "inputaudiosamplerate", "hbchannel", "hxgroup", "hxconnection",
                    "hxtargetbitrate", "hxbitratebps", "hxconnections", "hbconnections", "cpupercent", "memorypercent", "temperature" };
                List<string> values = new List<string>();
                // Each value is paired with its key, so a failing assertion shows which key
                // differs.
                foreach (string key in keys)
                {
                    values.Add(key + "=" + h.Bridge.GetFeedback(key));
                }
                // hxbitratebps 11800000 is the 11800 of EncoderCallback times 1000.
                Assert.Equal("encodingmode=2 inputsignal=1 inputsource=hdmi inputresolution=1920x1080 inputframerate=59.94 inputcolorspace=BT.709 " +
                    "inputaudiosource=hdmi inputaudiogain=0 inputaudiosamplerate=48000 hbchannel=N6 HB hxgroup=public hxconnection=udp " +
                    "hxtargetbitrate=12000 hxbitratebps=11800000 hxconnections=2 hbconnections=1 cpupercent=18 memorypercent=42 temperature=51",
                    string.Join(" ", values));
                Assert.Equal(2, h.Bridge.GetListCount("audioInputs"));
                // List positions count from 1: position 2 in a two-entry list is the last one.
                Assert.Equal("line-in", h.Bridge.GetListField("audioInputs", 2, "id"));
                Assert.Equal(2, h.Bridge.GetListCount("videoInputs"));
                Assert.Equal("SDI", h.Bridge.GetListField("videoInputs", 2, "name"));
            }
        }

        /// <summary>
        /// When the preview list is missing (404) or holds a slot that is not an object (a 2xx
        /// parse error), the preset read is retried once on the older preset list.
        /// </summary>
        [Theory]
        [InlineData("missing")]
        [InlineData("bad-entry")]
        public void PresetReadFallsBackToTheOlderListWhenThePreviewFails(string fault)
        {
            // The seed first applies Decoder, then adds one fault chosen by the theory data.
            using (Harness h = new Harness("N5N6", seed: s =>
            {
                Decoder(s);
                if (fault == "missing")
                {
                    s["preview_api"] = false;
                }
                else
                {
                    // Appending null puts a non-object slot into the list that the preview read
                    // returns.
                    s["presets"].AsArray().Add(null);
                }
            }))
            {
                h.Connect();
                h.WaitLine("PresetCallback 4|4|Stage wide|0");
                // Four presets, not five, shows the list came from the older read and the null
                // slot was not counted.
                Assert.Equal(4, h.Bridge.PresetCount());
                // Recall still works on the fallback list, reporting preset 3 as current.
                Assert.Equal("OperationCallback 19|1|0|", h.Operation(19, () => h.Bridge.RecallPreset(3)));
                Assert.Equal("PresetCallback 3|3|Graphics|1", h.Last("PresetCallback 3|"));
            }
        }

        /// <summary>
        /// A request refused for its session is retried once after signing in again; when that
        /// sign-in fails too, the session ends in AuthFailed and the command fails with 1101.
        /// </summary>
        [Theory]
        [InlineData(true, "OperationCallback 38|1|0|", "ConnectionCallback 3|1|N5N6|0|")]
        [InlineData(false, "OperationCallback 38|0|1101|", "ConnectionCallback 5|0|N5N6|1101|")]
        public void AnEndedSessionIsRenewedOnce(bool passwordStillValid, string operation, string connection)
        {
            using (Harness h = new Harness("N5N6"))
            {
                h.Connect();
                h.Device.Update(s =>
                {
                    // Emptying the sessions invalidates the bridge's token without the bridge
                    // being told, so its next request is refused.
                    s["sessions"] = new JsonArray();
                    if (!passwordStillValid)
                    {
                        s["user"]["password"] = "changed";
                    }
                });
                // Execute 38 is the request that meets the dropped session.
                Assert.StartsWith(operation, h.Operation(38, () => h.Bridge.Execute(38, "{}")));
                Assert.StartsWith(connection, h.Last("ConnectionCallback "));
                // One new session after a successful renewal; none when the sign-in was refused.
                Assert.Equal(passwordStillValid ? 1 : 0, h.Device.Read(s => s["sessions"].AsArray().Count));
            }
        }

        [Fact]
        public void AWrongPasswordAtConnectEndsInAuthFailed()
        {
            using (Harness h = new Harness("N5N6"))
            {
                // waitOnline is false because this connect never reaches the online state.
                h.Connect(password: "wrong", waitOnline: false);
                Assert.StartsWith("ConnectionCallback 5|0|N5N6|1101|", h.WaitLine("ConnectionCallback 5|"));
                // The refused login left no session on the device.
                Assert.Equal(0, h.Device.Read(s => s["sessions"].AsArray().Count));
                // A command after AuthFailed fails with 1001 rather than repeating the 1101 of the
                // sign-in.
                Assert.StartsWith("OperationCallback 38|0|1001|", h.Operation(38, () => h.Bridge.Execute(38, "{}")));
            }
        }

        /// <summary>
        /// On an N5 the video output switch writes the SDI tab even when an HDMI tab is offered
        /// too (the N6 case, HDMI, is the output job's).
        /// </summary>
        [Fact]
        public void VideoEnableOnAnN5WritesTheSdiTab()
        {
            using (Harness h = new Harness("N5N6", seed: s =>
            {
                Decoder(s);
                // The model becomes N5 and every video tab is supported, visible and enabled, so
                // only the N5 rule decides which tab gets written.
                s["model"] = "N5";
                foreach (JsonNode video in s["outputs"]["video"].AsArray())
                {
                    video["support"] = true;
                    video["visible"] = true;
                    video["enable"] = true;
                }
            }))
            {
                h.Connect();
                Assert.Equal("OperationCallback 22|1|0|", h.Operation(22, () => h.Bridge.SetN6VideoEnabled(0)));
                // The tab at index 1, labelled SDI, is the one disabled, while index 0 is left
                // enabled.
                Assert.Equal("\"SDI\"|false", At(h, s => s["outputs"]["video"][1]["label"]) + "|" + At(h, s => s["outputs"]["video"][1]["enable"]));
                Assert.Equal("true", At(h, s => s["outputs"]["video"][0]["enable"]));
            }
        }

        /// <summary>Operations this family lacks give 1401 without a request; a value the device refuses gives its error.</summary>
        [Theory]
        [InlineData(70, "{\"name\":\"n6-b\"}", "OperationCallback 70|0|1401|")]
        [InlineData(25, "{}", "OperationCallback 25|0|1401|")]
        [InlineData(19, "{\"id\":9}", "OperationCallback 19|0|1701|Preset 9 is empty.")]
        public void RefusedCommandsReportWhy(ushort operation, string arguments, string expected)
        {
            // Decoder mode makes the preset lookup for id 9 reach the device's preset list, where
            // it is found empty.
            using (Harness h = new Harness("N5N6", seed: Decoder))
            {
                h.Connect();
                Assert.StartsWith(expected, h.Operation(operation, () => h.Bridge.Execute(operation, arguments)));
                // The hostname is unchanged, so operation 70 with a new name never reached the
                // device.
                Assert.Equal("\"n6-studio\"", At(h, s => s["hostname"]));
            }
        }
    }
}
