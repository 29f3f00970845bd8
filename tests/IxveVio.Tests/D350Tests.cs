/*
 * Drives the D350 multiview decoder through the bridge. It checks the callback lines a job emits
 * and the outputs, canvas and preview state stored on the device. The bridge pages three lists:
 * kind 1 is sources, kind 2 is preview entries and kind 3 is layouts, with rows 1-based within a
 * page. Takes and clears act on a canvas target, an output and a window, that SetCanvasTarget sets
 * and reads afresh. Ready leaves each test with an idle queue aimed at output 1, window 1, and Run
 * keeps only the lines that came before a job's OperationCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace IxveVio.Tests
{
    /// <summary>
    /// The D350 multiview decoder through the bridge (adapter override "D350") against the stand-in.
    /// Default state: sources 101-105 (Cameras), 201-204 (Laptops), 301-303 (Signage); preview
    /// entries 1-3 (101, 201, 301); layouts 1 (1 window), 2 (2), 3 (4), 4 (9); output 1 shows
    /// layout 3 with 101 and 201 in windows 1-2, output 2 shows layout 2 with 301 in window 1.
    /// </summary>
    public class D350Tests
    {
        /// <summary>
        /// The operation numbers each job reports under in its OperationCallback.
        /// </summary>
        private const ushort SelectSource = 10, SelectLayout = 84, GetCanvas = 85, SelectPreview = 86,
            AddPreview = 87, RemovePreview = 88, ClearWindow = 89;

        /// <summary>
        /// Connects with polling slowed down, waits until the last canvas of the first refresh
        /// (output 2) is in, then points the canvas target at output 1, window 1, so the queue is
        /// idle when a test starts.
        /// </summary>
        private static Harness Ready(Action<JsonObject> seed = null)
        {
            // The seed changes the device state before connect.
            Harness h = new Harness("D350", seed: seed);
            // Slowed polling keeps routine reads from adding lines between a job and its callback.
            h.Bridge.SetPollingInterval(60);
            h.Bridge.SetCanvasTarget("2", 1);
            h.Connect(adapter: "D350");
            h.WaitLine("CanvasCallback 2|2|1|301|Agenda|1920x1080|1|1");
            // Retargeting reads output 1's canvas under GetCanvas, so waiting for this callback
            // also means the queue has drained.
            Assert.StartsWith("OperationCallback 85|1|0|", h.Operation(GetCanvas, () => h.Bridge.SetCanvasTarget("1", 1)));
            return h;
        }

        /// <summary>Runs a job, checks its OperationCallback and returns the lines recorded before it.</summary>
        private static List<string> Run(Harness h, ushort operation, Action action, string expected)
        {
            int mark = h.Mark();
            action();
            string line = h.WaitLine("OperationCallback " + operation + "|", mark);
            Assert.StartsWith(expected, line);
            List<string> lines = h.Lines(mark);
            // Lines(mark) includes the operation line; taking up to its index keeps only what the
            // job emitted before completing, not later poll output.
            return lines.Take(lines.IndexOf(line)).ToList();
        }

        private static string LastOf(List<string> lines, string prefix)
        {
            // Returns null when no line has the prefix, so Assert.Equal fails and shows null.
            return lines.LastOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal));
        }

        private static string Window(Harness h, int output, int window)
        {
            // Output and window are 1-based and converted to zero-based array indexes.
            return h.Device.Read(s => (string)s["outputs"][output - 1]["canvas"]["position"][window - 1]["stream_id"]);
        }

        private static int[] PreviewIds(Harness h)
        {
            // Ids in stored order, so renumbering or reordering would show.
            return h.Device.Read(s => s["preview"].AsArray().Select(p => (int)p["id"]).ToArray());
        }

        [Fact]
        public void Connect_ReportsTheDecoderItsOutputsAndLists()
        {
            using (Harness h = Ready())
            {
                Assert.StartsWith("ConnectionCallback 3|1|D350|0|", h.Last("ConnectionCallback "));
                Assert.StartsWith("DeviceCallback D350|D350-Hall|1.4.2|B1|D350-000417|3|", h.Last("DeviceCallback "));
                Assert.Equal("SystemCallback 18|36|22|47|0", h.Last("SystemCallback "));
                Assert.Contains("OutputCallback 2|2|CANVAS|0|3840x2160p30|", h.Lines());
                // Sources are listed 101-105, 201-204, then 301-303, so 301 is the 10th row of
                // page 1.
                Assert.Equal("ListRowCallback 1|10|301|Agenda|Signage / RTMP|1|2", h.Last("ListRowCallback 1|10|"));
                Assert.Equal("ListRowCallback 2|3|3|Agenda|1920x1080|1|2", h.Last("ListRowCallback 2|3|"));
                Assert.Equal("ListRowCallback 3|4|4|Nine|9|1|0", h.Last("ListRowCallback 3|4|"));
                // Ready's target is output 1, window 1, which holds 101.
                Assert.Equal("CanvasCallback 1|3|1|101|Stage Left|1920x1080|1|1", h.Last("CanvasCallback "));
            }
        }

        [Fact]
        public void MultiviewPages_StepThroughTheListsAndStayWithinThem()
        {
            using (Harness h = Ready())
            {
                int mark = h.Mark();
                // Twelve sources at 10 a page: page 2 holds 302 and 303, and row 3 is blank but
                // keeps its " / " separator.
                h.Bridge.SetMultiviewPage(1, 2);
                List<string> lines = h.Lines(mark);
                Assert.Contains("ListPageCallback 1|2|2|12", lines);
                Assert.Contains("ListRowCallback 1|1|302|Clock|Signage / RTMP|1|2", lines);
                Assert.Contains("ListRowCallback 1|3||| / |0|0", lines);

                mark = h.Mark();
                // Stepping past the last page still reports page 2.
                h.Bridge.NextMultiviewPage(1);
                Assert.Contains("ListPageCallback 1|2|2|12", h.Lines(mark));

                mark = h.Mark();
                h.Bridge.PreviousMultiviewPage(1);
                // Two steps back from page 2 land on page 1 and stay there.
                h.Bridge.PreviousMultiviewPage(1);
                Assert.Equal("ListPageCallback 1|1|2|12", LastOf(h.Lines(mark), "ListPageCallback 1|"));
                Assert.Equal("ListRowCallback 1|1|101|Stage Left|Cameras / NDI|1|2", h.Last("ListRowCallback 1|1|"));

                mark = h.Mark();
                // Layouts fit on one page, so asking for page 5 reports page 1 of 1.
                h.Bridge.SetMultiviewPage(3, 5);
                lines = h.Lines(mark);
                Assert.Contains("ListPageCallback 3|1|1|4", lines);
                Assert.Contains("ListRowCallback 3|2|2|Side by side|2|1|0", lines);
            }
        }

        [Fact]
        public void SetCanvasTarget_ReadsThatOutputsCanvasAfresh()
        {
            using (Harness h = Ready())
            {
                // Fills window 2 of output 2 behind the bridge; only a fresh canvas read can show
                // it.
                h.Device.Update(s =>
                {
                    JsonNode window = s["outputs"][1]["canvas"]["position"][1];
                    window["enable"] = true;
                    window["stream_id"] = "302";
                    window["stream_name"] = "Clock";
                    window["resolution"] = "1280x720";
                    window["status"] = 2;
                });
                List<string> before = Run(h, GetCanvas, () => h.Bridge.SetCanvasTarget("2", 2), "OperationCallback 85|1|0|");
                Assert.Equal("CanvasCallback 2|2|2|302|Clock|1280x720|1|1", LastOf(before, "CanvasCallback "));
                Assert.Equal("WindowCallback 1|1|301|Agenda|1920x1080|2", LastOf(before, "WindowCallback 1|"));
                Assert.Equal("WindowCallback 2|2|302|Clock|1280x720|2", LastOf(before, "WindowCallback 2|"));
                // Output 2's layout has two windows, so row 3 is blank.
                Assert.Equal("WindowCallback 3|0||||0", LastOf(before, "WindowCallback 3|"));
            }
        }

        [Fact]
        public void TakeSource_PutsTheStreamIntoTheTargetWindow()
        {
            using (Harness h = Ready())
            {
                h.Operation(GetCanvas, () => h.Bridge.SetCanvasTarget("2", 2));
                List<string> before = Run(h, SelectSource, () => h.Bridge.TakeSource("103"), "OperationCallback 10|1|0|");
                Assert.Equal("CanvasCallback 2|2|2|103|Wide|3840x2160|1|1", LastOf(before, "CanvasCallback "));
                Assert.Equal("WindowCallback 2|2|103|Wide|3840x2160|2", LastOf(before, "WindowCallback 2|"));
                Assert.Equal("103", Window(h, 2, 2));
                // Only the target window changes; output 1, window 2 keeps 201.
                Assert.Equal("201", Window(h, 1, 2));
            }
        }

        [Fact]
        public void TakePreview_PutsThePreviewEntrysStreamIntoTheTargetWindow()
        {
            using (Harness h = Ready())
            {
                h.Operation(GetCanvas, () => h.Bridge.SetCanvasTarget("1", 3));
                List<string> before = Run(h, SelectPreview, () => h.Bridge.TakePreview(3), "OperationCallback 86|1|0|");
                Assert.Equal("CanvasCallback 1|3|3|301|Agenda|1920x1080|1|1", LastOf(before, "CanvasCallback "));
                // Preview entry 3 holds 301, which lands in output 1, window 3.
                Assert.Equal("301", Window(h, 1, 3));
            }
        }

        [Fact]
        public void ApplyLayout_RebuildsTheCanvasWithEmptyWindows()
        {
            using (Harness h = Ready())
            {
                List<string> before = Run(h, SelectLayout, () => h.Bridge.ApplyLayout(4), "OperationCallback 84|1|0|");
                // Layout 4 has nine windows, all empty; the canvas line shows window 1 blank.
                Assert.Equal("CanvasCallback 1|4|1||||0|0", LastOf(before, "CanvasCallback "));
                Assert.Equal("WindowCallback 9|9||||0", LastOf(before, "WindowCallback 9|"));
                // Rows past the layout's nine windows report blank.
                Assert.Equal("WindowCallback 10|0||||0", LastOf(before, "WindowCallback 10|"));
                Assert.Equal(4, h.Device.Read(s => (int)s["outputs"][0]["canvas"]["layout_id"]));
                Assert.Equal(9, h.Device.Read(s => s["outputs"][0]["canvas"]["position"].AsArray().Count));
            }
        }

        [Fact]
        public void ClearCanvasWindow_EmptiesTheTargetWindow()
        {
            using (Harness h = Ready())
            {
                h.Operation(GetCanvas, () => h.Bridge.SetCanvasTarget("1", 2));
                List<string> before = Run(h, ClearWindow, () => h.Bridge.ClearCanvasWindow(), "OperationCallback 89|1|0|");
                Assert.Equal("CanvasCallback 1|3|2||||0|0", LastOf(before, "CanvasCallback "));
                Assert.Equal("WindowCallback 2|2||||0", LastOf(before, "WindowCallback 2|"));
                Assert.Equal("", Window(h, 1, 2));
                // Only window 2 is cleared; window 1 keeps 101.
                Assert.Equal("101", Window(h, 1, 1));
            }
        }

        [Fact]
        public void AddSourceToPreview_AppendsAnEntry()
        {
            using (Harness h = Ready())
            {
                List<string> before = Run(h, AddPreview, () => h.Bridge.AddSourceToPreview("203"), "OperationCallback 87|1|0|");
                // The new entry takes id 4 and the preview list grows to 4.
                Assert.Equal("ListPageCallback 2|1|1|4", LastOf(before, "ListPageCallback 2|"));
                Assert.Equal("ListRowCallback 2|4|4|Control PC|2560x1440|1|2", LastOf(before, "ListRowCallback 2|4|"));
                Assert.Equal(new[] { 1, 2, 3, 4 }, PreviewIds(h));
            }
        }

        [Fact]
        public void RemovePreviewEntry_DropsThatEntryAndKeepsTheOtherIds()
        {
            using (Harness h = Ready())
            {
                List<string> before = Run(h, RemovePreview, () => h.Bridge.RemovePreviewEntry(2), "OperationCallback 88|1|0|");
                Assert.Equal("ListPageCallback 2|1|1|2", LastOf(before, "ListPageCallback 2|"));
                // Ids are not renumbered: after removing 2, row 2 shows entry 3.
                Assert.Equal("ListRowCallback 2|2|3|Agenda|1920x1080|1|2", LastOf(before, "ListRowCallback 2|2|"));
                Assert.Equal(new[] { 1, 3 }, PreviewIds(h));
            }
        }

        /// <summary>Each kind takes its own operation; the page counts in the row index.</summary>
        [Theory]
        [InlineData(1, 1, 3, SelectSource, "CanvasCallback 1|3|1|103|Wide|3840x2160|1|1")]
        [InlineData(1, 2, 2, SelectSource, "CanvasCallback 1|3|1|303|Weather|1920x1080|1|1")]
        [InlineData(2, 1, 2, SelectPreview, "CanvasCallback 1|3|1|201|Podium PC|1920x1080|1|1")]
        [InlineData(3, 1, 2, SelectLayout, "CanvasCallback 1|2|1||||0|0")]
        public void SelectMultiviewRow_TakesTheRowOntoTheTarget(ushort kind, ushort page, ushort slot, ushort operation, string canvas)
        {
            using (Harness h = Ready())
            {
                h.Bridge.SetMultiviewPage(kind, page);
                List<string> before = Run(h, operation, () => h.Bridge.SelectMultiviewRow(kind, slot), "OperationCallback " + operation + "|1|0|");
                Assert.Equal(canvas, LastOf(before, "CanvasCallback "));
            }
        }

        /// <summary>Refused before anything is sent, under the operation the row would have used.</summary>
        [Theory]
        [InlineData(1, 2, 3, SelectSource, "This list row is empty.")]
        [InlineData(2, 1, 4, SelectPreview, "This list row is empty.")]
        [InlineData(3, 1, 5, SelectLayout, "This list row is empty.")]
        [InlineData(1, 1, 11, SelectSource, "Choose a loaded list row.")]
        [InlineData(4, 1, 1, SelectLayout, "Choose a loaded list row.")]
        public void SelectMultiviewRow_OutsideTheListIsInvalid(ushort kind, ushort page, ushort slot, ushort operation, string message)
        {
            using (Harness h = Ready())
            {
                h.Bridge.SetMultiviewPage(kind, page);
                Assert.Equal("OperationCallback " + operation + "|0|1201|" + message, h.Operation(operation, () => h.Bridge.SelectMultiviewRow(kind, slot)));
                // A refusal leaves output 1 on layout 3 with 101 in window 1.
                Assert.Equal(3, h.Device.Read(s => (int)s["outputs"][0]["canvas"]["layout_id"]));
                Assert.Equal("101", Window(h, 1, 1));
            }
        }

        /// <summary>
        /// The window is checked against a canvas read just before the change, and the change
        /// carries that canvas's layout (the device refuses a stale one with code 4).
        /// </summary>
        [Theory]
        [InlineData(1, 1, 3, "OperationCallback 10|0|1201|Target window no longer exists; refresh the layout.", 1, "")]
        [InlineData(2, 2, 2, "OperationCallback 10|1|0|", 2, "202")]
        public void TakeSource_ChecksTheWindowAgainstAFreshCanvas(int layout, int windows, ushort position, string expected, int window, string stream)
        {
            using (Harness h = Ready())
            {
                h.Operation(GetCanvas, () => h.Bridge.SetCanvasTarget("1", position));
                h.Device.Update(s =>
                {
                    // Replaces output 1's canvas with the given layout and an empty window list.
                    // In case 1 the layout has one window, so target window 3 is gone. In case 2
                    // window 2 exists.
                    JsonArray rows = new JsonArray();
                    for (int id = 1; id <= windows; id++)
                    {
                        rows.Add(new JsonObject { ["id"] = id, ["enable"] = false, ["stream_id"] = "", ["stream_name"] = "", ["resolution"] = "", ["status"] = 0 });
                    }
                    s["outputs"][0]["canvas"] = new JsonObject { ["layout_id"] = layout, ["position"] = rows };
                });
                Run(h, SelectSource, () => h.Bridge.TakeSource("202"), expected);
                // Window 1 stays empty in the refused case; in the accepted case 202 lands in
                // window 2.
                Assert.Equal(stream, Window(h, 1, window));
            }
        }

        /// <summary>A preview take goes out only while the entry still holds the stream the panel showed.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TakePreview_ChangedOrMissingEntryIsInvalid(bool staleRow)
        {
            using (Harness h = Ready())
            {
                h.Operation(GetCanvas, () => h.Bridge.SetCanvasTarget("1", 3));
                // Entry 2 now holds 303, not the 201 the panel showed. SelectMultiviewRow(2,2) is
                // therefore stale, and TakePreview(9) names no entry.
                h.Device.Update(s => s["preview"][1]["stream_id"] = "303");
                Action take = staleRow ? () => h.Bridge.SelectMultiviewRow(2, 2) : () => h.Bridge.TakePreview(9);
                Assert.Equal("OperationCallback 86|0|1201|Preview entry changed or is empty; refresh and select again.", h.Operation(SelectPreview, take));
                // Output 1, window 3 is empty after connect and stays so.
                Assert.Equal("", Window(h, 1, 3));
            }
        }

        [Fact]
        public void DeviceRefusal_IsReportedAsRejectedAndTheSessionStaysOnline()
        {
            using (Harness h = Ready())
            {
                // The device answers code 3 and the bridge reports 1301 for it. The connection
                // stays online (status 3) but carries the refusal until the next success resets
                // the code to 0.
                Run(h, SelectLayout, () => h.Bridge.ApplyLayout(9), "OperationCallback 84|0|1301|D350 rejected request (code 3).");
                Assert.Equal("ConnectionCallback 3|1|D350|1301|D350 rejected request (code 3).", h.Last("ConnectionCallback "));
                Assert.Equal(3, h.Device.Read(s => (int)s["outputs"][0]["canvas"]["layout_id"]));
                Run(h, SelectLayout, () => h.Bridge.ApplyLayout(1), "OperationCallback 84|1|0|");
                Assert.Equal("ConnectionCallback 3|1|D350|0|", h.Last("ConnectionCallback "));
            }
        }

        [Fact]
        public void WrongLogin_EndsInAuthFailed()
        {
            using (Harness h = new Harness("D350"))
            {
                h.Connect(adapter: "D350", password: "wrong", waitOnline: false);
                // A refused login comes back as device code 2 and ends the session with 1101.
                h.WaitLine("ConnectionCallback 5|0|D350|1101|D350 rejected request (code 2).");
                Assert.Equal(0, h.Device.Read(s => s["sessions"].AsArray().Count));
            }
        }

        /// <summary>
        /// A token the device no longer holds is answered with code 2: the session signs in again
        /// once and sends the command, or, when that sign-in is refused too, ends in AuthFailed.
        /// </summary>
        [Theory]
        [InlineData(false, "OperationCallback 84|1|0|", "ConnectionCallback 3|1|D350|0|")]
        [InlineData(true, "OperationCallback 84|0|1101|Reauthentication failed; pending commands cancelled.", "ConnectionCallback 5|0|D350|1101|")]
        public void EndedSession_SignsInAgainOnce(bool passwordChanged, string expected, string connection)
        {
            using (Harness h = Ready())
            {
                h.Device.Update(s =>
                {
                    // With no sessions left, the token is unknown to the device. A changed
                    // password also makes the single re-sign-in fail.
                    s["sessions"] = new JsonArray();
                    if (passwordChanged)
                    {
                        s["user"]["password"] = "changed";
                    }
                });
                Run(h, SelectLayout, () => h.Bridge.ApplyLayout(1), expected);
                Assert.StartsWith(connection, h.Last("ConnectionCallback "));
                // On failure the layout stays 3 and no session exists; after a successful
                // re-sign-in layout 1 is applied and one session exists.
                Assert.Equal(passwordChanged ? 3 : 1, h.Device.Read(s => (int)s["outputs"][0]["canvas"]["layout_id"]));
                Assert.Equal(passwordChanged ? 0 : 1, h.Device.Read(s => s["sessions"].AsArray().Count));
            }
        }
    }
}
