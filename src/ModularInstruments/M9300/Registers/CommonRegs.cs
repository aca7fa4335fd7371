namespace Agilent.ModularInstruments.M9300.Registers
{
    using Keysight.ModularInstruments.Core.Register;
    using Keysight.ModularInstruments.Utility;
    using System.Reflection;

	    /// <summary>
	    /// Unlike the masks in CommonBF, each enum below gives bit indexes within a register or
	    /// indexes into a register array, in value order.
	    /// </summary>
	    [Obfuscation(Exclude=true)]
    public enum All64BF
    {
        All64 = 0
    }

	    [Obfuscation(Exclude=true)]
    public enum PluginCarrierEventBF
    {
        /// <summary>
        /// Event bit index within a 32-bit register; 0x11 (17) is the highest defined bit.
        /// </summary>
        SlugError = 0,
        Error = 1,
        SlugFlashComplete = 2,
        ABusComplete = 3,
        FlashComplete = 4,
        UserEvent = 5,
        Timer = 6,
        Timer2 = 7,
        Timer3 = 8,
        Timer4 = 9,
        Trig4 = 10,
        Trig3 = 11,
        Trig2 = 12,
        Trig1 = 13,
        CascadeEvent = 14,
        RefCntComplete = 15,
        ExtRefDrop = 0x10,
        VcxoUnlocked = 0x11,
        Arm = 0x12
    }

	    [Obfuscation(Exclude=true)]
    internal enum PluginCarrierReg
    {
        /// <summary>
        /// Index into RegArrayCarrier. ApplyCarrierRegs relies on RefAdj through TankTrim (10 to
        /// 13) being contiguous.
        /// </summary>
        Control = 0,
        Hardwires = 1,
        Error = 2,
        ErrorMask = 3,
        SlugFlashLock = 4,
        SlugFlashCmd = 5,
        ResourceLock = 6,
        IsInitialized = 7,
        SwReserve2 = 8,
        SwReserve3 = 9,
        RefAdj = 10,
        ManualTune = 11,
        PllGain = 12,
        TankTrim = 13,
        ModuleLock = 14,
        TransactionID = 15,
        Heartbeat = 0x10,
        PllStatus = 0x11,
        RfFlashCon = 0x12,
        RfFlashData = 0x13,
        RfFlashErase = 0x14
    }

	    [Obfuscation(Exclude=true)]
    internal enum PluginCarrierStatusBF
    {
        /// <summary>
        /// Bit indexes within the carrier status register.
        /// </summary>
        SlugPresent = 0,
        SlugShadowBusy = 1,
        SlugFlashBusy = 2,
        FlashBusy = 3,
        ABusBusy = 4,
        ThermalShutdown = 5,
        VcxoUnlocked = 6,
        ExtRefPresent = 7,
        RefCntBusy = 8,
        Up5vAFault = 9,
        Down6vBFault = 10,
        Up6vCFault = 11,
        Down6V01Fault = 12,
        Down6v02Fault = 13,
        Up93_9VFault = 14,
        Down5vAFault = 15,
        Int8V4Fault = 16,
        Int8V6Fault = 17
    }

	    [Obfuscation(Exclude=true)]
    public enum PluginCmdBF
    {
        ResetFpga = 0
    }

    /// <summary>
    /// Control register bit field definitions. Only bits 3 to 17 are cleared on reset, all other bits are unaffected.
    /// </summary>
	    [Obfuscation(Exclude=true)]
    public enum PluginCntrlBF
    {
        /// <summary>
        /// When set to disable the frequency counters, both ref counter and pll phase detector. When the bit is cleared the above mentioned blocks are enabled.
        /// </summary>
        FreqDetOff = 0,
        /// <summary>
        /// When set a 10 MHz signal is generated from on board sources and is routed to the back panel outputs.
        /// </summary>
        En10MhzToBP = 1,
        /// <summary>
        /// When set a 10 MHz signal is generated from on board sources and is routed to the front panel outputs.
        /// </summary>
        En10MhzToFP = 2,
        /// <summary>
        /// Bits without a summary carry no description here.
        /// </summary>
        ABusSel = 3,
        En100MhzOut5 = 4,
        En100MhzOut4 = 5,
        En100MhzOut3 = 6,
        En100MhzOut2 = 7,
        En100MhzOut1 = 8,
        En100MhzOutAll = 9,
        /// <summary>
        /// Set to turn ON the status led red.
        /// </summary>
        LedRed = 10,
        /// <summary>
        /// Set to turn ON the status led green.
        /// </summary>
        LedGreen = 11,
        /// <summary>
        /// Set to turn ON the status LED.
        /// </summary>
        LedStatus = 12,
        /// <summary>
        /// These bits set the reference divider to apply to the on board PLL frequency reference. A 5 MHz signal will be applied to the PLL Phase Detector when division is enabled.
        /// </summary>
        RefDiv = 13,
        PllMode = 14,
        RefSelect = 15,
        PllEnable = 0x10,
        OcxoOutOff = 0x11,
        RefTuneFilt = 0x12,
        OcxoEnable = 0x13
    }

	    [Obfuscation(Exclude=true)]
    public enum PluginReg
    {
        /// <summary>
        /// Index into RegArrayPlugIn. GetRegForPlugIn casts the entry at this index to Reg32.
        /// </summary>
        ABUS_Scaling0 = 0,
        ABUS_Scaling1 = 1,
        ABUS_Scaling2 = 2,
        ABUS_Scaling3 = 3,
        DebugControl = 4,
        DebugControl2 = 5,
        Diagnostics = 6,
        MainControl = 7,
        /// <summary>
        /// Bit 2 specifies the PLL output buffer power state
        /// </summary>
        MainControl2 = 8,
        SlugEventMask = 9,
        SlugEventMaskSet = 10,
        SlugEventMaskClr = 11,
        SlugStatus = 12,
        SlugEvent = 0x0d,
        SlugCntrl = 14,
        SlugFpgaVersion = 15,
        SlugCmd = 0x10,
        SlugTimeBump = 0x11,
        SlugExtRefCount = 0x12,
        SlugCountInterval = 0x13,
        SlugError = 20
    }

	    [Obfuscation(Exclude=true)]
    internal enum PluginReg64
    {
        /// <summary>
        /// Index into RegArrayPlugIn64, which holds the only 64-bit plug-in register.
        /// </summary>
        SlugPllRefPeriod = 0
    }

	    [Obfuscation(Exclude=true)]
    public enum PluginStatusBF
    {
        VcxoError = 0,
        IntTbError = 1,
        RefAmpFault = 2,
        VcxoUnlocked = 3
    }

	    [Obfuscation(Exclude=true)]
    internal enum SlugCarrierControlBF
    {
        /// <summary>
        /// This is the carrier-side control layout, and its LED bit positions differ from
        /// PluginCntrlBF: LedGreen is 0 here and 11 there.
        /// </summary>
        LedGreen = 0,
        LedRed = 1,
        LedStatus = 2,
        JtagEnable = 3,
        /// <summary>
        /// Set to output a 100 MHz backplane trigger on the carrier backplane
        /// </summary>
        En100MhzBPOut = 4,
        /// <summary>
        /// Set to assert the SYNC output
        /// </summary>
        SyncOutAssert = 5,
        En10MhzBpDrive = 6,
        ABusCaptureMid = 7,
        ABusCaptureArm = 8,
        FlashPage = 9
    }

	    [Obfuscation(Exclude=true)]
    public enum PluginAbusControlBF
    {
        NA = 0
    }

	    [Obfuscation(Exclude=true)]
    public enum DAC16BF
    {
        Dac = 0
    }

	    [Obfuscation(Exclude=true)]
    public enum DAC12BF
    {
        Dac = 0
    }

	    [Obfuscation(Exclude=true)]
    public enum DAC8BF
    {
        Dac = 0
    }
}
