/*
 * Drives the U4 dock through the bridge against the device that Harness serves, checking callback
 * lines and the device's JSON state. Online connects and waits for the initial preset, output and
 * status reads, so later Last calls see populated state. Interface and Text pull values out of the
 * device JSON, and Now gives Unix seconds for comparing token expiries. The tests cover presets,
 * output settings, 4K ownership, a session shared by several bridges, U4 business codes and token
 * renewal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace IxveVio.Tests
{
    /// <summary>The U4 single-window dock jobs through the bridge against the U4 stand-in.</summary>
    public class U4Tests
    {
        /// <summary>
        /// Operation numbers as they appear first in OperationCallback lines, for example 19 in
        /// "OperationCallback 19|1|0|".
        /// </summary>
        private const ushort SetOutput = 22, SetFourKOwner = 24, RecallPreset = 19, SetOutputResolution = 72, SetOutputAudio = 74, SetOutputGain = 75;

        private static Harness Online(Action<JsonObject> seed = null)
        {
            // The three waits below cover the last reads after sign-in. Without them a Last call
            // could see no line, or an older one.
            Harness harness = new Harness("U4", seed: seed).Connect();
            // The dock reads that follow the sign-in: presets, decoder window, outputs, 4K owner.
            harness.WaitLine("PresetPageCallback 1|10|4|1|1|Camera 1");
            harness.WaitLine("DockOutputCallback 3|DP|1|1|");
            harness.WaitLine("DockStatusCallback HDMI|0|");
            return harness;
        }

        private static JsonNode Interface(JsonObject state, string id)
        {
            // First throws when no interface has the id, so a wrong name fails the test at the
            // read.
            return state["interfaces"].AsArray().First(row => (string)row["id"] == id);
        }

        private static string Text(JsonNode node)
        {
            // Serialises the node and strips the quotes, so a gain stored as a number or as a
            // string both read as "-6"; a null node gives null.
            return node == null ? null : node.ToJsonString().Trim('"');
        }

        private static long Now()
        {
            // Unix seconds, the same unit as the sessions' expires_at.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        [Theory]
        [InlineData(true, "ConnectionCallback 3|1|U4|0|", "0", 1)]
        [InlineData(false, "ConnectionCallback 3|0|U4|0|", "1", 0)]
        public void Connect_AutoDetectsU4_LogsInWhenThePolicyIsEnabledElseGoesOnlineAnonymous(bool enabled, string online, string anonymous, int logins)
        {
            using (Harness h = new Harness("U4", seed: s => s["auth_enabled"] = enabled).Connect())
            {
                Assert.Equal(online, h.WaitLine("ConnectionCallback 3|"));
                h.WaitLine("DeviceCallback U4|u4-dock|2.3.1|B|U4A2409001|3|");
                // The last field of the status line is 0 after a login and 1 when online without
                // one.
                Assert.EndsWith("|" + anonymous, h.WaitLine("DockStatusCallback HDMI|0|86400|45.5°C|"));
                // DeepClone copies the array out of the Read callback before it is counted and
                // inspected.
                JsonArray sessions = h.Device.Read(s => (JsonArray)s["sessions"].DeepClone());
                Assert.Equal(logins, sessions.Count);
                if (logins > 0)
                {
                    // The token the reads carried came with an absolute expiry an hour ahead.
                    Assert.InRange((long)sessions[0]["expires_at"], Now() + 3500, Now() + 3600);
                }
            }
        }

        [Fact]
        public void Presets_RecallNextPreviousQuickAndPin_ReportTheCurrentPresetAndStatuses()
        {
            using (Harness h = Online())
            {
                // The statuses read at connect, before any recall.
                Assert.Equal("DockPresetStatusCallback 1|2", h.Last("DockPresetStatusCallback 1|"));
                Assert.Equal("DockPresetStatusCallback 3|0", h.Last("DockPresetStatusCallback 3|"));
                Assert.Equal("DockPresetStatusCallback 4|", h.Last("DockPresetStatusCallback 4|"));

                Assert.Equal("OperationCallback 19|1|0|", h.Operation(RecallPreset, () => h.Bridge.RecallPreset(2)));
                Assert.EndsWith("|2|1|Camera 2", h.Last("PresetPageCallback "));
                Assert.Equal("QuickPresetCallback 2|2|Camera 2|1|1", h.Last("QuickPresetCallback 2|"));
                // The output's stream on the device follows the recalled preset.
                Assert.Equal("s2", h.Device.Read(s => (string)s["output"]["stream_id"]));

                // Next from preset 2 goes to 3, and Previous returns to 2; both report as
                // RecallPreset.
                Assert.Equal("OperationCallback 19|1|0|", h.Operation(RecallPreset, () => h.Bridge.NextPreset()));
                Assert.EndsWith("|3|1|Slides", h.Last("PresetPageCallback "));
                Assert.Equal("OperationCallback 19|1|0|", h.Operation(RecallPreset, () => h.Bridge.PreviousPreset()));
                Assert.EndsWith("|2|1|Camera 2", h.Last("PresetPageCallback "));

                Assert.Equal("OperationCallback 19|1|0|", h.Operation(RecallPreset, () => h.Bridge.RecallQuickPreset(5)));
                Assert.EndsWith("|5|1|Remote feed", h.Last("PresetPageCallback "));
                // Quick preset 5 recalls, but 4 is refused with 1201.
                Assert.StartsWith("OperationCallback 19|0|1201|", h.Operation(RecallPreset, () => h.Bridge.RecallQuickPreset(4)));
                Assert.Equal("OperationCallback 19|1|0|", h.Operation(RecallPreset, () => h.Bridge.RecallPresetPin(1)));
                Assert.Equal("PresetPinCallback 1|1|Camera 1|1|1", h.Last("PresetPinCallback 1|"));
                Assert.Equal(1, h.Device.Read(s => (int)s["output"]["preset_id"]));

                // The bridge sends the stream the panel knew as expected_stream_id, so a preset whose
                // stream changed on the device since is refused and the window stays as it was.
                h.Device.Update(s => s["presets"][3]["stream_id"] = "s1");
                Assert.Equal("OperationCallback 19|0|1201|Preset source changed; refresh and select it again.", h.Operation(RecallPreset, () => h.Bridge.RecallPreset(5)));
                // preset_id is still 1 from the pin recall, so the refused recall left the window
                // untouched.
                Assert.Equal(1, h.Device.Read(s => (int)s["output"]["preset_id"]));
            }
        }

        /// <summary>
        /// Also the test of slip 2: SetDockGain must send SetOutputGain (75). It sent
        /// SetOutputAudio, which U4 refused with "Unsupported value: ", so no 75 result came.
        /// </summary>
        [Fact]
        public void Dock_OutputsResolutionSlotGainAudioAndFourK_Slip2GainGoesToTheWindow()
        {
            using (Harness h = Online())
            {
                // Selecting output 2 is not an operation and gives no OperationCallback. It only
                // picks the target of the following Apply calls.
                h.Bridge.SelectDockOutput(2);
                Assert.Equal("DockResolutionCallback 2|3840x2160p60|1", h.Last("DockResolutionCallback 2|"));

                Assert.Equal("OperationCallback 22|1|0|", h.Operation(SetOutput, () => h.Bridge.ApplyDockOutput("1920x1080p50", 1, "RGB")));
                Assert.Equal("DockOutputCallback 2|HDMI|1|1|1|1920x1080p50|1920x1080p50|RGB||0|48000|2", h.Last("DockOutputCallback 2|"));

                // Slot 4 stands for 2560x1440p60, and the fifth field of the output line drops
                // from 1 to 0.
                Assert.Equal("OperationCallback 22|1|0|", h.Operation(SetOutput, () => h.Bridge.ApplyDockResolutionSlot(4, 0, "")));
                Assert.Equal("DockOutputCallback 2|HDMI|1|1|0|2560x1440p60|2560x1440p60|RGB||0|48000|2", h.Last("DockOutputCallback 2|"));
                Assert.Equal("2560x1440p60", h.Device.Read(s => (string)Interface(s, "HDMI")["resolution"]));

                Assert.Equal("OperationCallback 75|1|0|", h.Operation(SetOutputGain, () => h.Bridge.SetDockGain("-6")));
                Assert.StartsWith("DockStatusCallback HDMI|-6|", h.Last("DockStatusCallback "));
                Assert.Equal("-6", h.Bridge.GetFeedback("OutputGain"));
                // The gain is parsed with the invariant culture so the check does not depend on
                // the machine's decimal separator.
                Assert.Equal(-6, h.Device.Read(s => double.Parse(Text(s["output"]["gain"]), CultureInfo.InvariantCulture)));
                // A gain of 25 is refused with 1201, and the -6 set above stays.
                Assert.StartsWith("OperationCallback 75|0|1201|", h.Operation(SetOutputGain, () => h.Bridge.SetDockGain("25")));

                Assert.Equal("OperationCallback 74|1|0|", h.Operation(SetOutputAudio, () => h.Bridge.SetU4Audio("DP", 0)));
                Assert.Equal("OperationCallback 72|1|0|", h.Operation(SetOutputResolution, () => h.Bridge.SetResolution("DP", "1280x720p60")));
                Assert.Equal("DockOutputCallback 3|DP|1|1|0|1280x720p60|1280x720p60|RGB||0|48000|2", h.Last("DockOutputCallback 3|"));
                // The output may be named by "interface" instead of "id".
                Assert.Equal("OperationCallback 72|1|0|", h.Operation(SetOutputResolution, () => h.Bridge.Execute(SetOutputResolution, "{\"interface\":\"DP\",\"resolution\":\"1920x1080p60\"}")));
                Assert.Equal("OperationCallback 22|1|0|", h.Operation(SetOutput, () => h.Bridge.Execute(SetOutput, "{\"interface\":\"DP\",\"audio_enable\":true}")));
                Assert.Equal("OperationCallback 74|1|0|", h.Operation(SetOutputAudio, () => h.Bridge.Execute(SetOutputAudio, "{\"interface\":\"DP\",\"audio_enable\":false}")));
                Assert.Equal("1920x1080p60|False", h.Device.Read(s => (string)Interface(s, "DP")["resolution"] + "|" + (bool)Interface(s, "DP")["audio_enable"]));
                // USB is not a dock output, so the request is refused with 1401.
                Assert.StartsWith("OperationCallback 72|0|1401|", h.Operation(SetOutputResolution, () => h.Bridge.SetResolution("USB", "1920x1080p60")));
                h.Bridge.SelectDockOutput(1);
                // On output 1 slot 5 is refused with 1401.
                Assert.StartsWith("OperationCallback 22|0|1401|", h.Operation(SetOutput, () => h.Bridge.ApplyDockResolutionSlot(5, 1, "")));

                // HDMI is above 1080p60, so it goes to auto before DP takes 4K; the session then
                // reconnects after 10 s and reports the change once the owner reads back.
                Assert.Equal("OperationCallback 24|1|0|", h.Operation(SetFourKOwner, () => h.Bridge.SetDockFourK("dp"), 40));
                Assert.StartsWith("DockStatusCallback DP|-6|", h.Last("DockStatusCallback "));
                Assert.Equal("DP", h.Device.Read(s => (string)s["four_k"]));
                Assert.Equal("auto", h.Device.Read(s => (string)Interface(s, "HDMI")["resolution"]));
                // The configured field now reads auto, while the next field still shows
                // 1920x1080p60.
                Assert.Equal("DockOutputCallback 2|HDMI|1|1|0|auto|1920x1080p60|RGB||0|48000|2", h.Last("DockOutputCallback 2|"));
            }
        }

        /// <summary>
        /// Also the test of slip 4: a second bridge configuring the same settings while the session
        /// is online used to clear the session's adapter, so its commands answered "Session is not
        /// authenticated".
        /// </summary>
        [Fact]
        public void SharedKey_BridgesConfiguredAlikeShareOneSession_Slip4SecondConfigureKeepsItWorking()
        {
            using (Harness h = Online())
            {
                // Each extra bridge records its own lines, so results reaching one bridge and not
                // another can be told apart.
                List<string> second = new List<string>(), third = new List<string>();
                TorsarenRuntimeBridge b2 = h.NewBridge(second), b3 = h.NewBridge(third);
                try
                {
                    Harness.WaitLine(second, "ConnectionCallback 3|1|U4|0|");
                    // b2 is configured again with the same settings while the shared session is
                    // online.
                    b2.Configure(h.Device.Endpoint, "admin", "admin", "en", 0, 1, "Auto");
                    // b3 differs only in password. It does not join the session and reports 1601
                    // on its own log.
                    b3.Configure(h.Device.Endpoint, "admin", "other", "en", 0, 1, "Auto");
                    Assert.StartsWith("ConnectionCallback 0|0|Auto|1601|", Harness.WaitLine(third, "ConnectionCallback 0|"));

                    // Separate marks are needed because each bridge has its own log.
                    int mark1 = h.Mark(), mark2 = second.Count;
                    b2.RecallPreset(2);
                    Assert.Equal("OperationCallback 19|1|0|", Harness.WaitLine(second, "OperationCallback ", mark2));
                    h.WaitLine("PresetPageCallback 1|10|4|2|1|Camera 2", mark1);
                    // The first bridge sees the new preset page but no OperationCallback: results
                    // go only to the bridge that asked, while state callbacks reach every sharer.
                    Assert.DoesNotContain(h.Lines(mark1), l => l.StartsWith("OperationCallback ", StringComparison.Ordinal));
                    // The 1601 of b3 never reaches the first bridge.
                    Assert.DoesNotContain(h.Lines(), l => l.Contains("|1601|"));

                    mark2 = second.Count;
                    Assert.Equal("OperationCallback 75|1|0|", h.Operation(SetOutputGain, () => h.Bridge.SetDockGain("-3")));
                    Harness.WaitLine(second, "DockStatusCallback HDMI|-3|", mark2);
                    // The list is locked while enumerated, since callback lines may be appended to
                    // it concurrently.
                    lock (second)
                    {
                        Assert.DoesNotContain(second.Skip(mark2), l => l.StartsWith("OperationCallback ", StringComparison.Ordinal));
                    }

                    // After the first bridge is disposed, b2 still recalls through the session.
                    h.Bridge.Dispose();
                    mark2 = second.Count;
                    b2.RecallPreset(5);
                    Assert.Equal("OperationCallback 19|1|0|", Harness.WaitLine(second, "OperationCallback ", mark2));
                    Assert.Equal("s4", h.Device.Read(s => (string)s["output"]["stream_id"]));
                }
                finally
                {
                    b2.Dispose();
                    b3.Dispose();
                }
            }
        }

        /// <summary>
        /// The U4 business codes, as the adapter maps them: each refuses that one command and the
        /// session stays online for the next.
        /// </summary>
        [Theory]
        [InlineData("4K owner moved", SetOutputResolution, "{\"id\":\"HDMI\",\"resolution\":\"3840x2160p60\"}", "1301|Selected interface does not own 4K output (4011).")]
        [InlineData("", (ushort)10, "{\"stream_id\":\"gone\"}", "1201|U4 business code 400: unknown output, position or stream")]
        [InlineData("busy", SetOutputGain, "{\"gain\":3}", "1501|U4 business code 429: device busy")]
        [InlineData("", (ushort)20, "{\"id\":9}", "1701|U4 business code 404: no such entry")]
        public void BusinessCode_RefusesOneCommand_TheSessionStaysOnline(string deviceChange, ushort operation, string arguments, string error)
        {
            using (Harness h = Online())
            {
                h.Device.Update(s =>
                {
                    // Each run resets both flags, so only the case under test refuses.
                    s["busy"] = deviceChange == "busy";
                    s["four_k"] = deviceChange == "4K owner moved" ? "DP" : "HDMI";
                });
                Assert.Equal("OperationCallback " + operation + "|0|" + error, h.Operation(operation, () => h.Bridge.Execute(operation, arguments)));
                // A following operation 2 succeeds and the session stays online, so the business
                // code did not end it.
                Assert.Equal("OperationCallback 2|1|0|", h.Operation(2, () => h.Bridge.Execute(2, "{}")));
                Assert.StartsWith("ConnectionCallback 3|1|U4|", h.Last("ConnectionCallback "));
            }
        }

        /// <summary>
        /// A wrong login ends in AuthFailed at once. A token the device no longer holds is answered
        /// with HTTP 401: the session signs in again and resends the command, and when that sign-in
        /// is refused too (the password changed) it ends in AuthFailed and fails the command.
        /// </summary>
        [Theory]
        [InlineData("wrong login", null, "ConnectionCallback 5|0|U4|1101|")]
        [InlineData("sessions dropped", "OperationCallback 75|1|0|", "ConnectionCallback 3|1|U4|0|")]
        [InlineData("password changed", "OperationCallback 75|0|1101|", "ConnectionCallback 5|0|U4|1101|")]
        public void Unauthorized_SignsInAgainOnceThenEndsInAuthFailed(string deviceChange, string result, string connection)
        {
            // The wrong-login case uses a plain connect because Online would wait for an online
            // state that never comes.
            if (deviceChange == "wrong login")
            {
                using (Harness h = new Harness("U4").Connect(password: "wrong", waitOnline: false))
                {
                    h.WaitLine(connection);
                    // No online line ever appeared, so the refusal ended the connect at once.
                    Assert.DoesNotContain(h.Lines(), l => l.StartsWith("ConnectionCallback 3|", StringComparison.Ordinal));
                }
                return;
            }
            using (Harness h = Online())
            {
                h.Device.Update(s =>
                {
                    s["sessions"] = new JsonArray();
                    // Setting "admin" keeps the bridge's password valid, so only the dropped
                    // sessions differ.
                    s["user"]["password"] = deviceChange == "password changed" ? "changed" : "admin";
                });
                int mark = h.Mark();
                Assert.StartsWith(result, h.Operation(SetOutputGain, () => h.Bridge.SetDockGain("2")));
                // A ConnectionCallback with state 2 appears when the session signs in again,
                // before the final state.
                h.WaitLine("ConnectionCallback 2|", mark);
                h.WaitLine(connection, mark);
            }
        }

        /// <summary>A token within 60 s of its expires_at is renewed by signing in again before the command goes out.</summary>
        [Fact]
        public void Token_NearItsExpiry_IsRenewedBeforeTheCommand()
        {
            // With 61-second tokens the token enters the 60-second renewal window about one second
            // after login.
            using (Harness h = Online(s => s["token_seconds"] = 61))
            {
                // A long polling interval keeps polls from meeting the near-expiry token first, so
                // the command below is the one that renews it.
                h.Bridge.SetPollingInterval(60);
                // The newest session holds the bridge's current token.
                long expiresAt = h.Device.Read(s => (long)s["sessions"].AsArray().Last()["expires_at"]);
                // Waits until now plus 60 reaches expires_at: for a token issued at T with 61
                // seconds, that is T+1.
                Harness.WaitUntil(() => Now() + 60 >= expiresAt, "the renewal window");
                int logins = h.Device.Read(s => s["sessions"].AsArray().Count), mark = h.Mark();
                Assert.Equal("OperationCallback 75|1|0|", h.Operation(SetOutputGain, () => h.Bridge.SetDockGain("1")));
                // One more session on the device proves the command signed in again before being
                // sent.
                Assert.Equal(logins + 1, h.Device.Read(s => s["sessions"].AsArray().Count));
                h.WaitLine("ConnectionCallback 2|", mark);
            }
        }
    }
}
