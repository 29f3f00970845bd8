// Stand-in for the networked video devices that the library drives: one process serves one
// device family over HTTP/JSON (or HTTPS with a self-signed certificate), keeps the device state
// in memory, seeded from a JSON state file, and prints one line per request. It is not a device.
using System;

namespace DeviceStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string family = null, stateFile = null;
            int port = 8080;
            bool https = false;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--family": family = value; i++; break;
                    case "--port": port = int.Parse(value); i++; break;
                    case "--state": stateFile = value; i++; break;
                    case "--https": https = true; break;
                    default:
                        Console.Error.WriteLine("Unknown argument: " + args[i]);
                        return 2;
                }
            }
            if (string.IsNullOrEmpty(family))
            {
                Console.Error.WriteLine("Usage: --family N50N60|N5N6|U4|D350|CubeX1|CubeR1 [--port 8080] [--https] [--state FILE]");
                return 2;
            }
            using (DeviceHost host = DeviceHost.Start(family, port, https, stateFile))
            {
                Console.WriteLine(family + " stand-in listening on " + host.Url);
                host.WaitForShutdown();
            }
            return 0;
        }
    }
}
