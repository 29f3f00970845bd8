/*
 * Drives the CUBE R1 recorder through the bridge and checks two things: the pipe-delimited
 * callback lines the bridge emits, and the JSON device state it changed. Mark records a point in
 * the line log, so that WaitLine and Last look only at lines that arrive after it. Device.Update
 * changes the state behind the bridge, for example dropping sessions or holding the device in
 * saving, before a command is sent. In the long job test each step relies on the layout, sources
 * and recording state left by the step before it, so reordering steps changes what they see.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace IxveVio.Tests
{
    /// <summary>The CUBE R1 recorder job through the bridge, and the session rules it rests on.</summary>
    public class CubeR1Tests
    {
        /// <summary>
        /// Waits for the first source page (page 1 of 2, 12 sources at 10 rows a page) and the
        /// first record status, so the reads queued on connect are done before a test starts.
        /// </summary>
        private static Harness Online()
        {
            Harness h = new Harness("CubeR1").Connect(adapter: "CubeR1");
            h.WaitLine("CubeSourcePageCallback 1|2|12");
            h.WaitLine("CubeRecordCallback 1|0|0|1|4|");
            return h;
        }

        /// <summary>
        /// Position is the zero-based index into channels, while bridge calls take 1-based channel
        /// numbers: channel 3 is read as position 2.
        /// </summary>
        private static string Channel(Harness h, int position, string key)
        {
            return h.Device.Read(s => (string)s["channels"][position][key]);
        }

        [Fact]
        public void RecorderJobConfiguresRecordsAndReportsThroughTheCallbacks()
        {
            using (Harness h = Online())
            {
                // Layout 2 is refused before sending with 1201, the code these tests pair with
                // every check raised before a command goes out; 9, 1 and 4 below are accepted.
                Assert.StartsWith("OperationCallback 84|0|1201|", h.Operation(84, () => h.Bridge.CubeSetLayout(2)));
                int mark = h.Mark();
                Assert.Equal("OperationCallback 84|1|0|", h.Operation(84, () => h.Bridge.CubeSetLayout(9)));
                h.WaitLine("CubeRecordCallback 1|0|0|1|9|0", mark);
                h.WaitLine("CubeChannelCallback 9|1|0|Channel 9|||", mark);
                // Layout 9 rebuilds the channels array to nine entries, matching the channel
                // callback for channel 9.
                Assert.Equal(9, h.Device.Read(s => s["channels"].AsArray().Count));
                Assert.Equal("OperationCallback 84|1|0|", h.Operation(84, () => h.Bridge.CubeSetLayout(1)));
                Assert.Equal("OperationCallback 84|1|0|", h.Operation(84, () => h.Bridge.CubeSetLayout(4)));
                // Going to 1 and back to 4 rebuilds the channels, so channel 2 comes back with no
                // stream.
                Assert.Equal("", Channel(h, 1, "stream_id"));

                // Source rows 1-10 are page 1; the checked form refuses a row that no longer matches.
                mark = h.Mark();
                // Channel 3 takes row 3 of page 1; the callback then carries that source's stream
                // 103 and address.
                Assert.Equal("OperationCallback 10|1|0|", h.Operation(10, () => h.Bridge.CubeSelectSource(3, 3)));
                h.WaitLine("CubeChannelCallback 3|1|0|Channel 3|103|192.168.10.13|", mark);
                Assert.Equal("1", Channel(h, 2, "disc_id"));
                Assert.StartsWith("OperationCallback 10|0|1201|Source row changed", h.Operation(10, () => h.Bridge.CubeSelectSourceChecked(2, 7, "Stage Left", "192.168.20.99", "Hall")));
                Assert.Equal("OperationCallback 10|1|0|", h.Operation(10, () => h.Bridge.CubeSelectSourceChecked(2, 7, "Stage Left", "192.168.20.21", "Hall")));
                // Channel 2 (position 1) now holds row 7's stream 201.
                Assert.Equal("201", Channel(h, 1, "stream_id"));
                Assert.Equal("OperationCallback 93|1|0|", h.Operation(93, () => h.Bridge.CubeRenameChannel(3, "Lobby")));
                Assert.Equal("Lobby", Channel(h, 2, "name"));

                mark = h.Mark();
                // The third field of the channel callback turns to 1 once channel 3 records.
                Assert.Equal("OperationCallback 91|1|0|", h.Operation(91, () => h.Bridge.CubeRecordChannel(3, 1)));
                h.WaitLine("CubeChannelCallback 3|1|1|Lobby|103|", mark);
                // A recording channel cannot be cleared; 1501 is the code the busy refusals carry
                // in these tests.
                Assert.StartsWith("OperationCallback 89|0|1501|", h.Operation(89, () => h.Bridge.CubeClearChannel(3)));
                Assert.Equal("OperationCallback 92|1|0|", h.Operation(92, () => h.Bridge.CubeRecordChannel(3, 0)));

                mark = h.Mark();
                Assert.Equal("OperationCallback 42|1|0|", h.Operation(42, () => h.Bridge.CubeRecordAll(1)));
                h.WaitLine("CubeRecordCallback 1|1|0|1|4|", mark);
                Assert.Equal(new[] { 1, 1, 1, 0 }, h.Device.Read(s => Array.ConvertAll(s["channels"].AsArray().ToArray(), c => (int)c["isRecording"])));
                // The layout cannot change while recording, and the channel count stays at 4.
                Assert.StartsWith("OperationCallback 84|0|1501|Stop recording", h.Operation(84, () => h.Bridge.CubeSetLayout(9)));
                Assert.Equal(4, h.Device.Read(s => s["channels"].AsArray().Count));
                // Stopping reports saving for a couple of reads; the stop completes once saving ends.
                mark = h.Mark();
                Assert.Equal("OperationCallback 43|1|0|", h.Operation(43, () => h.Bridge.CubeRecordAll(0)));
                h.WaitLine("CubeRecordCallback 1|0|1|", mark);
                // Last is read right after the operation, so the stop's callback must come only
                // after saving has ended and the status is back to not saving.
                Assert.Equal("CubeRecordCallback 1|0|0|1|4|0", h.Last("CubeRecordCallback"));

                mark = h.Mark();
                // Once recording has stopped, clear is accepted; the callback keeps the name Lobby
                // and empties the stream fields.
                Assert.Equal("OperationCallback 89|1|0|", h.Operation(89, () => h.Bridge.CubeClearChannel(3)));
                h.WaitLine("CubeChannelCallback 3|1|0|Lobby|||", mark);
                mark = h.Mark();
                // CubeRefreshRecord returns nothing itself, so the test waits for both operations
                // it reports, 40 and 94.
                h.Bridge.CubeRefreshRecord();
                h.WaitLine("OperationCallback 40|1|0|", mark);
                h.WaitLine("OperationCallback 94|1|0|", mark);
                // With storage switched to nas, the next refresh reports it along with the disk
                // list as JSON.
                h.Device.Update(s => s["storage"]["choose"] = "nas");
                mark = h.Mark();
                h.Bridge.CubeRefreshRecord();
                Assert.StartsWith("CubeStorageCallback 1|1|nas|{\"disk\":[{\"id\":\"sda1\"", h.WaitLine("CubeStorageCallback 1|1|nas|", mark));

                // Page 2 holds the last two sources; stepping past the last page stays there.
                h.Bridge.CubeStepPage(1);
                // The second step would pass page 2 of 2, so the page stays at 2.
                h.Bridge.CubeStepPage(1);
                Assert.Equal("CubeSourcePageCallback 2|2|12", h.Last("CubeSourcePageCallback"));
                Assert.Equal("CubeSourceRowCallback 1|1|Projector|192.168.20.25|Hall", h.Last("CubeSourceRowCallback 1|"));
                // Page 2 holds only sources 11 and 12, so row 3 is blank.
                Assert.Equal("CubeSourceRowCallback 3|0|||", h.Last("CubeSourceRowCallback 3|"));
                h.Bridge.CubeSetPage(1);
                Assert.Equal("CubeSourceRowCallback 1|1|Camera 1|192.168.10.11|Studio", h.Last("CubeSourceRowCallback 1|"));
            }
        }

        [Fact]
        public void WrongPasswordEndsInAuthFailed()
        {
            // waitOnline is false because this session never comes online; the test waits for the
            // failure line instead.
            using (Harness h = new Harness("CubeR1").Connect(adapter: "CubeR1", password: "wrong", waitOnline: false))
            {
                h.WaitLine("ConnectionCallback 5|0|CubeR1|1101|");
                // A refused login leaves no session on the device.
                Assert.Equal(0, h.Device.Read(s => s["sessions"].AsArray().Count));
            }
        }

        [Fact]
        public void TokenErrorSignsInAgainAndTheCommandStillCompletes()
        {
            using (Harness h = Online())
            {
                // Emptying sessions makes the device forget the bridge's token, so the next
                // command meets a token error.
                h.Device.Update(s => s["sessions"] = new JsonArray());
                Assert.Equal("OperationCallback 93|1|0|", h.Operation(93, () => h.Bridge.CubeRenameChannel(1, "Stage")));
                Assert.Equal("Stage", Channel(h, 0, "name"));
                // Exactly one new session exists after the single sign-in, and the connection is
                // back online with code 0.
                Assert.Equal(1, h.Device.Read(s => s["sessions"].AsArray().Count));
                Assert.Equal("ConnectionCallback 3|1|CubeR1|0|", h.Last("ConnectionCallback"));
            }
        }

        /// <summary>The checks the session reads before a recorder command is sent.</summary>
        [Theory]
        [InlineData("saving", "OperationCallback 42|0|1501|Device is saving")]
        [InlineData("outside", "OperationCallback 91|0|1201|Channel does not exist")]
        [InlineData("nosource", "OperationCallback 91|0|1201|Assign a source")]
        [InlineData("nosources", "OperationCallback 42|0|1201|Assign at least one source")]
        public void RecorderCommandsAreRefusedBeforeSending(string refusal, string expected)
        {
            using (Harness h = Online())
            {
                int mark = h.Mark();
                switch (refusal)
                {
                    case "saving":
                        // A large savingReads count keeps the device saving for the whole test.
                        h.Device.Update(s => s["record"]["savingReads"] = 1000);
                        h.Bridge.CubeRecordAll(1);
                        break;
                    case "outside":
                        // The layout after connect has four channels, so channel 5 does not exist.
                        h.Bridge.CubeRecordChannel(5, 1);
                        break;
                    case "nosource":
                        // Channel 3 has no source after connect.
                        h.Bridge.CubeRecordChannel(3, 1);
                        break;
                    default:
                        // With every stream_id cleared, no channel has a source, so record-all has
                        // nothing to start.
                        h.Device.Update(s => { foreach (JsonNode c in s["channels"].AsArray()) c["stream_id"] = ""; });
                        h.Bridge.CubeRecordAll(1);
                        break;
                }
                // The first 23 characters, "OperationCallback 42|0|" for example, match the
                // operation and the failure flag; StartsWith then checks the code and message.
                Assert.StartsWith(expected, h.WaitLine(expected.Substring(0, 23), mark));
                // Every refusal leaves all channels not recording.
                Assert.All(h.Device.Read(s => s["channels"].AsArray().ToArray()), c => Assert.Equal(0, (int)c["isRecording"]));
            }
        }
    }
}
