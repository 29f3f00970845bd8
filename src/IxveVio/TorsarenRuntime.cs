/*
 * Hands SessionRegistry.Initialize a factory building a new CrestronHttpTransport per call, plus a
 * SystemClock, on the first call only; later calls return under the lock.
 */
using Torsaren.Crestron.Core;

namespace IxveVio
{
    public static class TorsarenRuntime
    {
        private static readonly object Sync = new object();
        private static bool _initialized;

        public static void Initialize()
        {
            lock (Sync)
            {
                if (_initialized)
                {
                    return;
                }
                SessionRegistry.Initialize(delegate { return new CrestronHttpTransport(); },
                    new SystemClock());
                _initialized = true;
            }
        }
    }
}
