/*
 * Maps each of the six listed AdapterFamily values to a newly constructed adapter, one fresh
 * instance per call. Any other value falls through to an ArgumentException, so the caller must
 * settle on a concrete family first.
 */
using System;

namespace Torsaren.Crestron.Core
{
    /// <summary>Creates concrete canonical adapters. AUTO is resolved by the probe/service.</summary>
    public static class AdapterFactory
    {
        public static IDeviceAdapter Create(AdapterFamily family)
        {
            if (family == AdapterFamily.N50N60) return new N50N60Adapter();
            if (family == AdapterFamily.N5N6) return new N5N6Adapter();
            if (family == AdapterFamily.U4) return new U4Adapter();
            if (family == AdapterFamily.D350) return new D350Adapter();
            if (family == AdapterFamily.CubeX1) return new CubeX1Adapter();
            if (family == AdapterFamily.CubeR1) return new CubeR1Adapter();
            throw new ArgumentException("AUTO requires device probing.");
        }
    }
}
