/*
 * Runs CUBE X1 matrix commands through the bridge and checks both the callback lines and the panel
 * state stored in the device JSON: panel selection, routing, locking, presets and prepare-pull.
 * The bridge numbers panels from 1; the helpers read panel 1 as index 0 of panels. A seed passed
 * to the Harness changes the state before connect; TwelveOutputs uses this to give panel 1 twelve
 * outputs, so its output list pages. Settle waits for the connect reads to go quiet before a test
 * changes state behind the bridge. Refused commands must leave the panels JSON unchanged.
 */
using System;
using System.Text.Json.Nodes;
using Xunit;

namespace IxveVio.Tests
{
    /// <summary>The CUBE X1 matrix jobs through the bridge against the CubeX1 stand-in.</summary>
    public class CubeX1Tests
    {
        private static JsonNode Panel(JsonObject state, int index)
        {
            return state["panels"][index];
        }

        /// <summary>
        /// Linear search by id that returns null when no output has it; callers cast the result
        /// directly, so a missing id throws in the test.
        /// </summary>
        private static JsonNode Output(JsonObject state, int id)
        {
            foreach (JsonNode output in Panel(state, 0)["outputs"].AsArray())
            {
                if ((int)output["id"] == id)
                {
                    return output;
                }
            }
            return null;
        }

        private static string Templates(JsonObject state)
        {
            // Serialised, so a test compares template order, ids and start flags in one string.
            return Panel(state, 0)["templates"].ToJsonString();
        }

        /// <summary>Panel 1 gets outputs 4..12, so its outputs fill two pages.</summary>
        private static void TwelveOutputs(JsonObject state)
        {
            JsonArray outputs = Panel(state, 0)["outputs"].AsArray();
            for (int id = 4; id <= 12; id++)
            {
                // Each added output starts unrouted (input_id null), unlocked and online.
                outputs.Add(new JsonObject { ["id"] = id, ["name"] = "Out " + id, ["input_id"] = null, ["lock"] = false, ["online"] = true, ["r_id"] = null });
            }
        }

        /// <summary>Waits until the reads queued on connect have run (no callback for a while).</summary>
        private static void Settle(Harness h)
        {
            // The device identity line comes first, so the quiet period is only measured once
            // connect has started reporting.
            h.WaitLine("DeviceCallback CUBE X1|CUBE-X1-Hall|");
            int count = h.Mark();
            DateTime quietSince = DateTime.UtcNow;
            // Any new line resets quietSince. Lines at 0 ms and 300 ms end the wait just after 800
            // ms.
            Harness.WaitUntil(delegate
            {
                int now = h.Mark();
                if (now != count)
                {
                    count = now;
                    quietSince = DateTime.UtcNow;
                }
                return DateTime.UtcNow - quietSince > TimeSpan.FromMilliseconds(500);
            }, "the connect reads to finish");
        }

        [Fact]
        public void MatrixJobRoutesLocksRunsPresetsAndSetsPreparePull()
        {
            using (Harness h = new Harness("CubeX1", seed: TwelveOutputs))
            {
                h.Connect(adapter: "CubeX1");
                Assert.Equal("OperationCallback 101|1|0|", h.Operation(101, () => h.Bridge.CubeX1SetPanel(1)));
                Assert.Equal("CubeX1PanelCallback 1|1|3|12|2|Main Hall", h.Last("CubeX1PanelCallback "));
                // With 10 rows a page, page 2 of 2 holds outputs 11 and 12, so output 11 is row 1.
                h.Bridge.CubeX1SetPage(2, 2);
                Assert.Equal("CubeX1PageCallback 2|2|2|12", h.Last("CubeX1PageCallback 2|"));

                Assert.Equal("OperationCallback 102|1|0|", h.Operation(102, () => h.Bridge.CubeX1Route(1, 11, 3)));
                Assert.StartsWith("CubeX1RowCallback 2|1|1|11|Out 11|3|0|", h.Last("CubeX1RowCallback 2|1|"));
                Assert.Equal(3, h.Device.Read(s => (int)Output(s, 11)["input_id"]));
                // Routing to input 0 unroutes: the row shows 0 and input_id becomes null.
                Assert.Equal("OperationCallback 102|1|0|", h.Operation(102, () => h.Bridge.CubeX1Route(1, 11, 0)));
                Assert.StartsWith("CubeX1RowCallback 2|1|1|11|Out 11|0|0|", h.Last("CubeX1RowCallback 2|1|"));
                Assert.True(h.Device.Read(s => Output(s, 11)["input_id"] == null));

                // Unlike Route, SelectSource refuses input 0 before sending.
                Assert.StartsWith("OperationCallback 102|0|1201|", h.Operation(102, () => h.Bridge.CubeX1SelectSource(1, 11, 0)));
                Assert.Equal("OperationCallback 102|1|0|", h.Operation(102, () => h.Bridge.CubeX1SelectSource(1, 11, 2)));
                Assert.Equal("OperationCallback 103|1|0|", h.Operation(103, () => h.Bridge.CubeX1Lock(1, 11, 1)));
                Assert.StartsWith("CubeX1RowCallback 2|1|1|11|Out 11|2|1|", h.Last("CubeX1RowCallback 2|1|"));
                // A locked output refuses a new source, and the state keeps input 2 and the lock.
                Assert.Equal("OperationCallback 102|0|1201|Output is locked.", h.Operation(102, () => h.Bridge.CubeX1SelectSource(1, 11, 1)));
                Assert.Equal(2, h.Device.Read(s => (int)Output(s, 11)["input_id"]));
                Assert.True(h.Device.Read(s => (bool)Output(s, 11)["lock"]));

                // The last argument is the preset action and each action reports under 104 plus
                // it; action 0 creates "Evening" with id 4, shown as row 3 of three.
                Assert.Equal("OperationCallback 104|1|0|", h.Operation(104, () => h.Bridge.CubeX1Preset(1, 0, "Evening", 0)));
                Assert.Equal("CubeX1PageCallback 3|1|1|3", h.Last("CubeX1PageCallback 3|"));
                Assert.Equal("CubeX1RowCallback 3|3|1|4|Evening|0|0|", h.Last("CubeX1RowCallback 3|3|"));
                // Action 2 starts preset 4: its row's last flag turns to 1, and the template
                // stores start true.
                Assert.Equal("OperationCallback 106|1|0|", h.Operation(106, () => h.Bridge.CubeX1Preset(1, 4, "", 2)));
                Assert.Equal("CubeX1RowCallback 3|1|1|1|Lecture|0|0|", h.Last("CubeX1RowCallback 3|1|"));
                Assert.Equal("CubeX1RowCallback 3|3|1|4|Evening|0|1|", h.Last("CubeX1RowCallback 3|3|"));
                // Action 1 saves and is acknowledged with ACK_ONLY rather than a plain success.
                Assert.StartsWith("OperationCallback 105|1|0|ACK_ONLY:", h.Operation(105, () => h.Bridge.CubeX1Preset(1, 4, "", 1)));
                // Action 3 saves as a new preset, id 5.
                Assert.Equal("OperationCallback 107|1|0|", h.Operation(107, () => h.Bridge.CubeX1Preset(1, 4, "Evening 2", 3)));
                Assert.Equal("CubeX1RowCallback 3|4|1|5|Evening 2|0|0|", h.Last("CubeX1RowCallback 3|4|"));
                Assert.Equal("OperationCallback 108|1|0|", h.Operation(108, () => h.Bridge.CubeX1Preset(1, 1, "", 4)));
                Assert.Equal("CubeX1PanelCallback 1|1|3|12|3|Main Hall", h.Last("CubeX1PanelCallback "));
                Assert.Equal("[{\"id\":2,\"name\":\"Panel Talk\",\"start\":false},{\"id\":4,\"name\":\"Evening\",\"start\":true},{\"id\":5,\"name\":\"Evening 2\",\"start\":false}]", h.Device.Read(Templates));
                // Action 0 needs a name, so an empty one is refused before sending.
                Assert.StartsWith("OperationCallback 104|0|1201|", h.Operation(104, () => h.Bridge.CubeX1Preset(1, 2, "", 5)));

                Assert.Equal("OperationCallback 110|1|0|", h.Operation(110, () => h.Bridge.CubeX1PreparePull(1)));
                Assert.Equal("CubeX1StatusCallback 1|1|1|4|14|1|1", h.Last("CubeX1StatusCallback "));
                // Prepare-pull sets the stored prepare_pull flag.
                Assert.True(h.Device.Read(s => (bool)s["prepare_pull"]));
            }
        }

        [Theory]
        [InlineData("p&ss w=rd+%", "p&ss w=rd+%", "ConnectionCallback 3|1|CubeX1|0|", 1)]
        [InlineData("admin", "wrong", "ConnectionCallback 5|0|CubeX1|1101|", 0)]
        public void LoginSendsFormFieldsAndAWrongPairEndsInAuthFailed(string stored, string given, string expected, int sessions)
        {
            // The first case's password has &, space, = , + and %; the login succeeds only if they
            // reach the device unchanged in the form fields.
            using (Harness h = new Harness("CubeX1", seed: s => s["users"][0]["password"] = stored))
            {
                h.Connect(adapter: "CubeX1", password: given, waitOnline: false);
                // The first 21 characters, "ConnectionCallback 3|", pick the connection status;
                // StartsWith then checks the code.
                Assert.StartsWith(expected, h.WaitLine(expected.Substring(0, 21)));
                Assert.Equal(sessions, h.Device.Read(s => s["sessions"].AsArray().Count));
            }
        }

        /// <summary>
        /// The device drops every open session: the next request gets code 10005, which reads as
        /// TokenExpired, so the session signs in again and sends the command once more. If that
        /// sign-in is refused, the session ends in AuthFailed and the command fails with it.
        /// </summary>
        [Theory]
        [InlineData("admin", "OperationCallback 102|1|0|", "ConnectionCallback 3|1|CubeX1|0|", 3, 1)]
        [InlineData("changed", "OperationCallback 102|0|1101|", "ConnectionCallback 5|0|CubeX1|1101|", 1, 0)]
        public void ADroppedTokenSignsInAgainOnce(string password, string operation, string connection, int routed, int sessions)
        {
            using (Harness h = new Harness("CubeX1"))
            {
                // Polling is slowed so that no poll read meets the dropped sessions before the
                // command does.
                h.Bridge.SetPollingInterval(60);
                h.Connect(adapter: "CubeX1");
                Settle(h);
                h.Device.Update(delegate(JsonObject s)
                {
                    s["sessions"] = new JsonArray();
                    // Both cases drop every session; "changed" also makes the re-sign-in fail,
                    // because the bridge still sends the old password.
                    s["users"][0]["password"] = password;
                });
                int mark = h.Mark();
                Assert.StartsWith(operation, h.Operation(102, () => h.Bridge.CubeX1Route(1, 1, 3)));
                // The connection line checked is the last one after the mark, so it reflects the
                // outcome of the re-sign-in.
                Assert.StartsWith(connection, h.Lines(mark).FindLast(l => l.StartsWith("ConnectionCallback ", StringComparison.Ordinal)));
                // Output 1 keeps input 1 when the command fails, and has input 3 when it was
                // resent.
                Assert.Equal(routed, h.Device.Read(s => (int)Output(s, 1)["input_id"]));
                Assert.Equal(sessions, h.Device.Read(s => s["sessions"].AsArray().Count));
            }
        }

        /// <summary>
        /// An unknown panel is refused by the device; the checks before a matrix command stop it
        /// before it is sent. Either way the device is left as it was.
        /// </summary>
        [Theory]
        [InlineData("panel", 7, 0, 0, "", "OperationCallback 101|0|1301|Cube X1 rejected request (code 30001).")]
        [InlineData("route", 9, 1, 1, "", "OperationCallback 102|0|1301|Cube X1 rejected request (code 30001).")]
        [InlineData("route", 1, 9, 1, "", "OperationCallback 102|0|1201|Output ID is not in this panel.")]
        [InlineData("route", 1, 1, 4, "", "OperationCallback 102|0|1201|Input ID is not in this panel.")]
        [InlineData("preset", 1, 3, 2, "", "OperationCallback 106|0|1201|Preset ID is not in this panel.")]
        [InlineData("preset", 1, 2, 1, "", "OperationCallback 105|0|1201|Save and Save As require the active preset ID.")]
        [InlineData("preset", 1, 0, 0, "Lecture", "OperationCallback 104|0|1201|Preset name already exists.")]
        [InlineData("preset", 1, 0, 0, " ", "OperationCallback 104|0|1201|Use a preset name of 1-64 characters.")]
        public void AMatrixCommandFailingItsChecksIsNotSent(string call, int panel, int item, int value, string name, string expected)
        {
            using (Harness h = new Harness("CubeX1"))
            {
                h.Connect(adapter: "CubeX1");
                string before = h.Device.Read(s => s["panels"].ToJsonString());
                // The preset operation is 104 plus the action: value 2 gives 106 and value 1 gives
                // 105, matching the expected lines.
                ushort op = (ushort)(call == "panel" ? 101 : call == "route" ? 102 : 104 + value);
                Assert.Equal(expected, h.Operation(op, delegate
                {
                    if (call == "panel") h.Bridge.CubeX1SetPanel((ushort)panel);
                    else if (call == "route") h.Bridge.CubeX1Route((ushort)panel, (ushort)item, (ushort)value);
                    else h.Bridge.CubeX1Preset((ushort)panel, (ushort)item, name, (ushort)value);
                }));
                // A refusal from either the device or the checks must leave the panels JSON
                // exactly as it was before.
                Assert.Equal(before, h.Device.Read(s => s["panels"].ToJsonString()));
            }
        }
    }
}
