using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using DeviceStandIn;
using IxveVio;
using SimplHost;

namespace IxveVio.Tests
{
    /// <summary>
    /// A device stand-in on a free loopback port and a bridge that records every callback as the
    /// example host prints it ("Name a|b|c"). Each harness uses its own session key.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        private readonly List<string> _lines = new List<string>();
        private static int _sessions;

        public Harness(string family, bool https = false, string stateFile = null, Action<JsonObject> seed = null)
        {
            Device = DeviceHost.Start(family, 0, https, stateFile);
            if (seed != null)
            {
                Device.Update(seed);
            }
            SessionKey = "test-" + family + "-" + Interlocked.Increment(ref _sessions);
            Bridge = NewBridge(_lines);
        }

        public DeviceHost Device { get; private set; }
        public TorsarenRuntimeBridge Bridge { get; private set; }
        public string SessionKey { get; private set; }

        /// <summary>A bridge whose callbacks are recorded into lines, attached to this harness's key.</summary>
        public TorsarenRuntimeBridge NewBridge(List<string> lines)
        {
            TorsarenRuntimeBridge bridge = new TorsarenRuntimeBridge();
            CallbackBinder.BindAll(bridge, delegate(string callback, ParameterInfo[] parameters, object[] values)
            {
                lock (lines)
                {
                    lines.Add(callback + " " + CallbackBinder.Join(values));
                }
            });
            bridge.Attach(SessionKey);
            return bridge;
        }

        /// <summary>Configures the bridge for the stand-in and connects; waits until online unless told not to.</summary>
        public Harness Connect(string adapter = "Auto", string password = "admin", ushort useHttps = 0, ushort allowSelfSigned = 1, bool waitOnline = true)
        {
            Bridge.Configure(Device.Endpoint, "admin", password, "en", useHttps, allowSelfSigned, adapter);
            Bridge.Connect();
            if (waitOnline)
            {
                WaitLine("ConnectionCallback 3|");
            }
            return this;
        }

        /// <summary>How many lines have been recorded; pass it to WaitLine to look only at later ones.</summary>
        public int Mark()
        {
            lock (_lines)
            {
                return _lines.Count;
            }
        }

        public List<string> Lines(int from = 0)
        {
            lock (_lines)
            {
                return _lines.Skip(from).ToList();
            }
        }

        /// <summary>The last recorded line that starts with prefix, or null.</summary>
        public string Last(string prefix)
        {
            return Lines().LastOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal));
        }

        /// <summary>Waits for a line (recorded after mark) that starts with prefix and returns it.</summary>
        public string WaitLine(string prefix, int mark = 0, int seconds = 15)
        {
            return WaitLine(_lines, prefix, mark, seconds);
        }

        public static string WaitLine(List<string> lines, string prefix, int mark = 0, int seconds = 15)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                lock (lines)
                {
                    string found = lines.Skip(mark).FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal));
                    if (found != null)
                    {
                        return found;
                    }
                    if (DateTime.UtcNow > until)
                    {
                        throw new TimeoutException("No line starting with '" + prefix + "' after " + seconds + " s; last lines:\n" + string.Join("\n", lines.Skip(Math.Max(mark, lines.Count - 15))));
                    }
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>Runs an action and returns the OperationCallback line it produces for operation.</summary>
        public string Operation(ushort operation, Action action, int seconds = 15)
        {
            int mark = Mark();
            action();
            return WaitLine("OperationCallback " + operation + "|", mark, seconds);
        }

        /// <summary>Waits until the condition holds.</summary>
        public static void WaitUntil(Func<bool> condition, string what, int seconds = 15)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                {
                    throw new TimeoutException("Timed out waiting for " + what);
                }
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Bridge.Dispose();
            Device.Dispose();
        }
    }
}
