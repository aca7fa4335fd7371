/*
 * Calibration identifiers for the reference module, plus a serializable pair of PLL gain values:
 * one for narrow-band and one for wide-band operation.
 */
#region using
using System;
using System.Reflection;
using Agilent.PXIeRf.Common.CalFileSystem;
using Keysight.ModularInstruments.Core.Utility;
#endregion

namespace Agilent.PXIeRf.Source
{
    #region CalIDs
    [Obfuscation(Exclude = true)]
    internal enum CalIDs_Reference
    {
        OcxoCal,
        TankTrimCal,
        PllGainCal
    }
    #endregion

    #region PllGain
    [Serializable]
    internal struct PllGain
    {
        internal int narrowBandPllGain;
        internal int wideBandPllGain;
    }
    #endregion
}
