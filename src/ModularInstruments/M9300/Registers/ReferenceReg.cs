/*
 * Register map for the reference module. It builds the common, JTAG, 64-bit plugin, plugin and
 * carrier register sets, keeps their arrays, and exposes typed wrappers over individual registers.
 * The accessors index the arrays by enum value, so each enum's numbering must match the array
 * order that its register set produces. The apply methods hand the cached arrays to the module's
 * RegApply. They send every plugin register, 32- and 64-bit, but only selected carrier registers.
 * The constructor assigns each array before any accessor that indexes it.
 */
namespace Agilent.ModularInstruments.M9300.Registers
{
    using Keysight.ModularInstruments.Core.Module;
    using Keysight.ModularInstruments.Core.Breckenridge.Module;
    using Keysight.ModularInstruments.Core.Register;
    using Keysight.ModularInstruments.Core.Breckenridge;
    using Keysight.ModularInstruments.Core.Breckenridge.Registers;

    internal class ReferenceReg : CommonCarrierReg
    {
        public CommonRegisterSet CommonRegisters { get; private set; }
        public CommonPluginCarrierRegisterSet PluginCarrierRegisters { get; private set; }
        public ReferencePluginRegisterSet PluginRegisters { get; private set; }

        #region static methods

        //
        // static methods
        //
        internal static int ToIntEventBF(PluginCarrierEventBF bf)
        {
            return (int)bf;
        }

        internal Reg32 GetRegForPlugIn(PluginReg reg)
        {
            // Precondition: RegArrayPlugIn has been assigned by the constructor. The enum value is
            // the index, so PluginReg.SlugCntrl (14) returns element 14.
            return (Reg32)RegArrayPlugIn[(int)reg];
        }

        internal Reg32 GetRegForCarrier(PluginCarrierReg reg)
        {
            return (Reg32)RegArrayCarrier[(int)reg];
        }

        internal Reg64 GetRegForPlugIn64(PluginReg64 reg)
        {
            return (Reg64)RegArrayPlugIn64[(int)reg];
        }

        #endregion

        #region public methods

        public override void ApplyPlugInRegs(IRegDriver driver, bool bForceApply)
        {
            // 32-bit plugin registers go first, then the 64-bit ones; both receive the same force
            // flag.
            mModule.RegApply(driver, RegArrayPlugIn, bForceApply);
            mModule.RegApply(driver, RegArrayPlugIn64, bForceApply);
        }

        public override void ApplyCarrierRegs(IRegDriver driver, bool bForceApply)
        {
            // Bounds are enum indexes. The first call covers Control (0) alone, and the second
            // covers RefAdj (10) through TankTrim (13). Carrier registers such as ModuleLock,
            // Heartbeat and the flash registers are not written here.
            mModule.RegApply(driver, RegArrayCarrier, (int)PluginCarrierReg.Control, (int)PluginCarrierReg.Control, bForceApply);
            mModule.RegApply(driver, RegArrayCarrier, (int)PluginCarrierReg.RefAdj, (int)PluginCarrierReg.TankTrim, bForceApply);
        }
        #endregion

        #region cross module registers

        internal Reg32T<CommonPluginFlashCmdBF> PluginFlashCmd { get; private set; }
        internal Reg32T<PluginCntrlBF> PluginControl { get; private set; }
        internal Reg32T<CommonErrorBF> Error { get; private set; }
        internal Reg32T<CommonErrorBF> ErrorMask { get; private set; }
        internal Reg32T<PluginCarrierEventBF> Event { get; private set; }
        internal Reg32T<PluginCarrierEventBF> InterruptMask { get; private set; }
        internal Reg32T<SlugCarrierControlBF> Control { get; private set; }
        internal Reg32T<PluginCarrierStatusBF> Status { get; private set; }
        /// <summary>
        /// Expression-bodied accessors look the register up on every read, so they always return
        /// the array's current element, unlike the auto-properties captured in the constructor.
        /// </summary>
        internal Reg32 PluginFlashLock
        {
            get { return GetRegForCarrier(PluginCarrierReg.SlugFlashLock); }
        }
        internal Reg32 RefAdj
        {
            get { return GetRegForCarrier(PluginCarrierReg.RefAdj); }
        }
        internal Reg32 ManualTune
        {
            get { return GetRegForCarrier(PluginCarrierReg.ManualTune); }
        }
        internal Reg32 PllGain
        {
            get { return GetRegForCarrier(PluginCarrierReg.PllGain); }
        }
        internal Reg32 TankTrim
        {
            get { return GetRegForCarrier(PluginCarrierReg.TankTrim); }
        }
        internal Reg32 RefExtRefCount
        {
            get { return GetRegForPlugIn(PluginReg.SlugExtRefCount); }
        }
        internal Reg32 RefCountInterval
        {
            get { return GetRegForPlugIn(PluginReg.SlugCountInterval); }
        }
        internal Reg32 RefTimeBump
        {
            get { return GetRegForPlugIn(PluginReg.SlugTimeBump); }
        }
        internal Reg32T<CommonPluginCmdBF> PluginCmd { get; private set; }
        internal Reg32T<PluginStatusBF> PluginStatus { get; private set; }
        internal Reg32T<PluginStatusBF> PluginError { get; private set; }

        /// <summary>
        /// Resolves to the same 64-bit element as PllRefPeriod, but looked up per access instead of
        /// captured once.
        /// </summary>
        internal Reg64 RefPllRefPeriod
        {
            get { return GetRegForPlugIn64(PluginReg64.SlugPllRefPeriod); }
        }

        internal Reg32 ModuleLock { get; private set; }
        internal Reg32 TransactionID { get; private set; }
        internal Reg32 Heartbeat { get; private set; }
        internal Reg32 PllStatus { get; private set; }
        internal Reg64 PllRefPeriod { get; private set; }

        #endregion

        #region ctor

        internal ReferenceReg(string moduleName, ICoreModule module)
            : base(moduleName, module)
        {
            CreateBuffers();
            // The common set and its arrays must exist before GetRegCommon is used below for the
            // event, status and trigger wrappers.
            CommonRegisters = new ReferenceCommonRegisterSet(null, module, "Common", 0);
            CommonRegisters.SetInitialValues();
            RegArrayCommon = CommonRegisters.RegArrayCommon;
            RegArrayCommonCarrier = CommonRegisters.RegArrayCommonCarrier;

            CommonJTagRegisterSet jtag = new CommonJTagRegisterSet(null, module, "JTAG", 0);
            RegArrayJtag = jtag.Registers;
            // Runs after the common and JTAG arrays are set but before the plugin and carrier
            // arrays are assigned.
            InitializeRegisterAccessors();
            InitializeCarrierRegisterAccessors();

            //
            // Cross module registers
            //
            Event = new Reg32T<PluginCarrierEventBF>(GetRegCommon(eCommonReg.EventStatusB));
            // Event and InterruptMask wrap the common event status and enable registers so their
            // bits can be addressed by PluginCarrierEventBF names.
            InterruptMask = new Reg32T<PluginCarrierEventBF>(GetRegCommon(eCommonReg.EventStatusEnableB));
            Status = new Reg32T<PluginCarrierStatusBF>(GetRegCommon(eCommonReg.CarrierStatus));
            // Trig1 to Trig4 are inherited properties, each rebound here to the matching common
            // trigger-enable register.
            Trig1 = new Reg32T<CommonTrigBF>(GetRegCommon(eCommonReg.Trig1Enable));
            Trig2 = new Reg32T<CommonTrigBF>(GetRegCommon(eCommonReg.Trig2Enable));
            Trig3 = new Reg32T<CommonTrigBF>(GetRegCommon(eCommonReg.Trig3Enable));
            Trig4 = new Reg32T<CommonTrigBF>(GetRegCommon(eCommonReg.Trig4Enable));

            // The 64-bit array is assigned before the plugin array; GetRegForPlugIn64 and
            // PllRefPeriod below depend on it.
            ReferencePlugin64RegisterSet plugin64RegSet = new ReferencePlugin64RegisterSet(this, module, "Plugin64", 0);
            plugin64RegSet.SetInitialValues();
            RegArrayPlugIn64 = plugin64RegSet.Registers;

            // The plugin wrappers are built right after RegArrayPlugIn is assigned, because
            // GetRegForPlugIn indexes that array.
            PluginRegisters = new ReferencePluginRegisterSet(this, module, "Plugin", 0);
            PluginRegisters.SetInitialValues();
            RegArrayPlugIn = PluginRegisters.Registers;
            PluginControl = new Reg32T<PluginCntrlBF>(GetRegForPlugIn(PluginReg.SlugCntrl));
            PluginCmd = new Reg32T<CommonPluginCmdBF>(GetRegForPlugIn(PluginReg.SlugCmd));
            PluginStatus = new Reg32T<PluginStatusBF>(GetRegForPlugIn(PluginReg.SlugStatus));
            PluginError = new Reg32T<PluginStatusBF>(GetRegForPlugIn(PluginReg.SlugError));


            PluginCarrierRegisters = new ReferencePluginCarrierRegisterSet(this, module, "Carrier", 0);
            PluginCarrierRegisters.SetInitialValues();
            RegArrayCarrier = PluginCarrierRegisters.Registers;
            Control = new Reg32T<SlugCarrierControlBF>(GetRegForCarrier(PluginCarrierReg.Control));
            // Error, ErrorMask and the flash command wrap properties of the carrier set directly
            // instead of indexing RegArrayCarrier.
            ErrorMask = new Reg32T<CommonErrorBF>(PluginCarrierRegisters.ErrorMask);
            Error = new Reg32T<CommonErrorBF>(PluginCarrierRegisters.Error);
            PluginFlashCmd = new Reg32T<CommonPluginFlashCmdBF>(PluginCarrierRegisters.SlugFlashCmd);

            // These hold the register objects present at construction. If an array element were
            // later replaced, they would keep the old object.
            ModuleLock = GetRegForCarrier(PluginCarrierReg.ModuleLock);
            TransactionID = GetRegForCarrier(PluginCarrierReg.TransactionID);
            Heartbeat = GetRegForCarrier(PluginCarrierReg.Heartbeat);
            PllStatus = GetRegForCarrier(PluginCarrierReg.PllStatus);
            PllRefPeriod = GetRegForPlugIn64(PluginReg64.SlugPllRefPeriod);

            // SlugFpgaVersion is inherited and is bound here to the plugin FPGA version register.
            SlugFpgaVersion = new Reg32T<CommonPluginFpgaVerBF>(GetRegForPlugIn(PluginReg.SlugFpgaVersion));
        }

        #endregion
    }
}
