/*
 * Enumerations for the reference module: analog-bus measurement nodes, single-bit masks for error,
 * event and status registers, PLL mode values, and a 64-bit status-event mask set whose members
 * carry display descriptions.
 */
namespace Agilent.ModularInstruments.M9300
{
    using Keysight.ModularInstruments.Core.Register;
    using Keysight.ModularInstruments.Utility;
    using System.Reflection;

    [Obfuscation(Exclude = true)]
    public enum ABusNode_Reference
    {
        P13_9VReg = 0,
        P6VReg = 1,
        P5VReg = 2,
        N5VReg = 3,
        N6VReg = 4,
        N13_9VReg = 5,
        P6VRef = 6,
        N6VRef = 7,
        FPGA_to_ABus = 8,
        GND9 = 9,
        /// <summary>
        /// Node numbers jump from 9 to 16, so values 10 through 15 have no named member; casting
        /// such an int gives an unnamed enum value rather than an error.
        /// </summary>
        IntRefDet = 16,
        ExtRefDet = 17,
        _100MhzMuatTuneVoltDiv3 = 18,
        _100MhzMuatOutputLvl = 0x13,
        _10MhzOutputLvl = 20,
        GND21 = 0x15,
        _100MhzOut1Lvl = 0x16,
        _100MhzOut2Lvl = 0x17,
        _100MhzOut3Lvl = 0x18,
        _100MhzOut4Lvl = 0x19,
        _100MhzOut5Lvl = 0x1a,
        OcxoLvl = 0x1b,
        GND28 = 0x1c,
        Temp = 0x1d,
        ktmp = 0x1e
    }

    public enum ReferenceErrorBits
    {
        ExtRefPresent = 0x10,
        VcxoUnlocked = 0x20
    }

    public enum ReferenceEventBits
    {
        UserEvent = 0x1000,
        Timer = 0x2000,
        Trig4 = 0x4000000,
        Trig3 = 0x8000000,
        Trig2 = 0x10000000,
        Trig1 = 0x20000000
    }

    internal enum ReferencePllModes
    {
        ManualTuning = 11,
        NormalOperation = 8,
        WideBandwidth = 4
    }

    public enum ReferenceStatusBits
    {
        SyncIn = 0x200,
        ExtRefPresent = 0x80
    }

    public enum ReferenceStatusEventBits : long
    {
        /// <summary>
        /// -1 sets every bit of the 64-bit mask, so it selects all status events at once.
        /// </summary>
        [Description("All Bits")]
        All = -1L,
        [Description("Check Error Queue")]
        CheckErrorQueue = 0x10000L,
        [Description("Settings Changed")]
        SettingsChanged = 1L,
        [Description("VCXO Unlocked")]
        VcxoUnlocked = 2L
    }
}
