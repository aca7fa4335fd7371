/*
 * Builds the register maps for the reference module's four register groups: common, 64-bit plugin,
 * plugin carrier and plugin. Three constructors copy the inherited register and bit-field
 * definitions into lists. They edit those lists with type swaps, removals and appended extra
 * definitions, then pass the finished lists to ConstructRegisters with a RegFactory at the group's
 * base address. ConstructRegisters receives the final lists, so every edit must come before that
 * call. The 64-bit set is the exception: it builds its one register from its own static arrays
 * with a Reg64 factory, while the others use Reg32.
 */
using Keysight.ModularInstruments.Core.Breckenridge.Registers;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using System.Collections.Generic;

namespace Agilent.ModularInstruments.M9300.Registers
{
    /// <summary>
    /// Common register set whose status and event bit-field types are PluginCarrierStatusBF and
    /// PluginCarrierEventBF.
    /// </summary>
    public class ReferenceCommonRegisterSet : CommonRegisterSet
    {
        /// <summary>
        /// Thirteen extra single-bit fields: four event bits (3, 4, 5 and 30) and nine status fault
        /// bits spread over bits 0 to 14.
        /// </summary>
        private readonly BitFieldDef[] mExtraBitFields = new BitFieldDef[]
        {
            new BitFieldDef(typeof(PluginCarrierEventBF), (int)PluginCarrierEventBF.ABusComplete, 3),
            new BitFieldDef(typeof(PluginCarrierEventBF), (int)PluginCarrierEventBF.SlugFlashComplete, 4),
            new BitFieldDef(typeof(PluginCarrierEventBF), (int)PluginCarrierEventBF.FlashComplete, 5),
            new BitFieldDef(typeof(PluginCarrierEventBF), (int)PluginCarrierEventBF.RefCntComplete, 30),

            new BitFieldDef(typeof(PluginCarrierStatusBF), (int)PluginCarrierStatusBF.Up5vAFault, 14),
            new BitFieldDef(typeof(PluginCarrierStatusBF), (int)PluginCarrierStatusBF.Down6vBFault, 8),
            new BitFieldDef(typeof(PluginCarrierStatusBF), (int)PluginCarrierStatusBF.Up6vCFault, 7),
            new BitFieldDef(typeof(PluginCarrierStatusBF), (int)PluginCarrierStatusBF.Down6V01Fault, 6),
            new BitFieldDef(typeof(PluginCarrierStatusBF), (int)PluginCarrierStatusBF.Down6v02Fault, 2),
            new BitFieldDef(typeof(PluginCarrierStatusBF), (int)PluginCarrierStatusBF.Up93_9VFault, 0),
            new BitFieldDef(typeof(PluginCarrierStatusBF), (int)PluginCarrierStatusBF.Down5vAFault, 5),
            new BitFieldDef(typeof(PluginCarrierStatusBF), (int)PluginCarrierStatusBF.Int8V4Fault, 4),
            new BitFieldDef(typeof(PluginCarrierStatusBF), (int)PluginCarrierStatusBF.Int8V6Fault, 3),
        };


        public ReferenceCommonRegisterSet(IRegManager manager, ICoreModule module, string groupName, int baseAddr)
            : base(typeof(PluginCarrierStatusBF), typeof(PluginCarrierEventBF))
        {
            // Factory for 32-bit registers, given the group's base address.
            RegFactory factory = new RegFactory(baseAddr, module, Reg32.ConstructReg);

            // New lists, so the removals and additions below leave the inherited
            // RegisterDefinitions and BitFieldDefinitions arrays unchanged.
            List<RegDef> modRegs = new List<RegDef>(RegisterDefinitions);
            List<BitFieldDef> modBitFields = new List<BitFieldDef>(BitFieldDefinitions);

            // Reads BAR0 at offset 1072 during construction and extracts an FPGA version from it;
            // the carrier customization depends on that value.
            CustomizeForCommonCarrier(ExtractFpgaVersion(module.ReadOffsetBAR0(1072)), modRegs, modBitFields);

            // The extra fields are appended after the version-dependent customization.
            modBitFields.AddRange(mExtraBitFields);

            // Removals
            RemoveRegister(modRegs, (int)eCommonReg.TriggerOutSelect);
            // The Arm event field and the TriggerOutSelect register are removed here, so neither
            // is in the lists passed to ConstructRegisters.
            RemoveBitField(modRegs, modBitFields, typeof(PluginCarrierEventBF), (int)PluginCarrierEventBF.Arm);

            ConstructRegisters(manager, module, groupName, factory, typeof(eCommonReg), modRegs, modBitFields);
        }
    }

    /// <summary>
    /// Register set with a single 64-bit register, SlugPllRefPeriod, exposed through the
    /// PllRefPeriod property.
    /// </summary>
    public class ReferencePlugin64RegisterSet : AbstractRegisterSet
    {
        private static readonly RegDef[] mRegisterDefinitions = new RegDef[]
        {
            //// RegIndex 0, Address 1544, "Pllrefcntr"
            new RegDef((int)PluginReg64.SlugPllRefPeriod, 1544, typeof(All64BF)),
        };

        /// <summary>
        /// One field covering all 64 bits, 0 to 63.
        /// </summary>
        private static readonly BitFieldDef[] mBitFieldDefinitions = new BitFieldDef[]
        {
            //// RegIndex 0, Address 1544, "Pllrefcntr"
            new BitFieldDef((int)PluginReg64.SlugPllRefPeriod, (int)All64BF.All64, 0, 63),
        };


        /// <summary>
        /// Null until InitializeRegisterAccessors assigns it from the constructed Registers
        /// collection.
        /// </summary>
        public IRegister PllRefPeriod
        {
            get;
            private set;
        }

        public ReferencePlugin64RegisterSet(IRegManager manager, ICoreModule module, string groupName, int baseAddr)
        {
            RegFactory factory = new RegFactory(baseAddr, module, Reg64.ConstructReg);

            ConstructRegisters(manager, module, groupName, factory, typeof(PluginReg64), mRegisterDefinitions,
                mBitFieldDefinitions);
        }

        /// <summary>
        /// Calls the base first, then looks up the 64-bit register by its PluginReg64 index.
        /// </summary>
        protected override void InitializeRegisterAccessors()
        {
            base.InitializeRegisterAccessors();

            this.PllRefPeriod = Registers[(int)PluginReg64.SlugPllRefPeriod];
        }
    }

    /// <summary>
    /// Plugin carrier set: starts from the common carrier definitions, swaps the control bit-field
    /// type, drops three flash registers and adds ten reference registers.
    /// </summary>
    public class ReferencePluginCarrierRegisterSet : CommonPluginCarrierRegisterSet
    {
        /// <summary>
        /// Four DAC registers with bit-field types, followed by six write-type registers with no
        /// bit-field type.
        /// </summary>
        private readonly RegDef[] mExtraRegisterDefinitions = new RegDef[]
        {
            //// RegIndex 10, Address 512, "Lo6v"
            new RegDef((int)PluginCarrierReg.RefAdj, 512, typeof(DAC16BF)),

            //// RegIndex 11, Address 516, "Pll10mvco"
            new RegDef((int)PluginCarrierReg.ManualTune, 516, typeof(DAC12BF)),

            //// RegIndex 12, Address 520, "Pll10mvar"
            new RegDef((int)PluginCarrierReg.PllGain, 520, typeof(DAC8BF)),

            //// RegIndex 13, Address 524, "Pllocxovar"
            new RegDef((int)PluginCarrierReg.TankTrim, 524, typeof(DAC8BF)),

            //// RegIndex 14, Address 1040, "MzoAccum"
            new RegDef((int)PluginCarrierReg.ModuleLock, 1040, null, RegType.Write),

            //// RegIndex 15, Address 768, "adyn"
            new RegDef((int)PluginCarrierReg.TransactionID, 768, null, RegType.Write),

            //// RegIndex 16, Address 772, "bdyn"
            new RegDef((int)PluginCarrierReg.Heartbeat, 772, null, RegType.Write),

            //// RegIndex 17, Address 776, "cdyn"
            new RegDef((int)PluginCarrierReg.PllStatus, 776, null, RegType.Write),

            //// RegIndex 7, Address 1004, "PllCntrl"
            new RegDef((int)PluginCarrierReg.IsInitialized, 1004, null, RegType.Write),

            //// RegIndex 6, Address 1000, "LoopWrite"
            new RegDef((int)PluginCarrierReg.ResourceLock, 1000, null, RegType.Write),
        };

        /// <summary>
        /// DAC field widths match the register types: 12 bits (0–11), 16 bits (0–15), and 8 bits
        /// (0–7) for each of the two 8-bit DACs; the three Control fields are the single bits 0, 4
        /// and 10.
        /// </summary>
        private readonly BitFieldDef[] mExtraBitFieldDefinitions = new BitFieldDef[]
        {
            //// RegIndex 11, Address 516, "Pll10mvco"
            new BitFieldDef((int)PluginCarrierReg.ManualTune, (int)DAC12BF.Dac, 0, 11),

            //// RegIndex 10, Address 512, "Lo6v"
            new BitFieldDef((int)PluginCarrierReg.RefAdj, (int)DAC16BF.Dac, 0, 15),

            //// RegIndex 12, Address 520, "Pll10mvar"
            new BitFieldDef((int)PluginCarrierReg.PllGain, (int)DAC8BF.Dac, 0, 7),

            //// RegIndex 13, Address 524, "Pllocxovar"
            new BitFieldDef((int)PluginCarrierReg.TankTrim, (int)DAC8BF.Dac, 0, 7),

            //// RegIndex 0, Address 4, "SlugCarrierControl"
            new BitFieldDef((int)PluginCarrierReg.Control, (int)SlugCarrierControlBF.ABusCaptureMid, 0),
            new BitFieldDef((int)PluginCarrierReg.Control, (int)SlugCarrierControlBF.ABusCaptureArm, 4),
            new BitFieldDef((int)PluginCarrierReg.Control, (int)SlugCarrierControlBF.FlashPage, 10),
        };


        public ReferencePluginCarrierRegisterSet(IRegManager manager, ICoreModule module, string groupName,
            int baseAddr)
        {
            RegFactory factory = new RegFactory(baseAddr, module, Reg32.ConstructReg);

            List<RegDef> modRegs = new List<RegDef>(mRegisterDefinitions);
            List<BitFieldDef> modBitFields = new List<BitFieldDef>(mBitFieldDefinitions);

            // Replaces CommonPluginCarrierControlBF with SlugCarrierControlBF in the inherited
            // lists before the extras are added; the extra Control fields already use
            // SlugCarrierControlBF.
            ReplaceType(modRegs, modBitFields, typeof(CommonPluginCarrierControlBF), typeof(SlugCarrierControlBF));

            // Removals
            int[] regsToRemove =
            { 
                (int)PluginCarrierReg.RfFlashCon,
                (int)PluginCarrierReg.RfFlashData,
                (int)PluginCarrierReg.RfFlashErase,
            };

            // RfFlashCon, RfFlashData and RfFlashErase are removed before the extra registers are
            // appended.
            RemoveRegisters(modRegs, regsToRemove);

            modRegs.AddRange(mExtraRegisterDefinitions);

            modBitFields.AddRange(mExtraBitFieldDefinitions);

            // PluginCarrierReg indexes both the inherited and the added registers.
            ConstructRegisters(manager, module, groupName, factory, typeof(PluginCarrierReg), modRegs, modBitFields);
        }
    }

    /// <summary>
    /// Plugin set: the inherited plugin definitions with the status type swapped to PluginStatusBF,
    /// plus six reference registers and their fields.
    /// </summary>
    public class ReferencePluginRegisterSet : CommonPluginRegisterSet
    {
        /// <summary>
        /// SlugTimeBump and SlugExtRefCount are NotExposed, SlugStatus is ReadOnly and SlugError is
        /// a Mask; both status and error use PluginStatusBF.
        /// </summary>
        private readonly RegDef[] mExtraRegisters = new RegDef[]
        {
            //// RegIndex 17, Address 1556, "AbusInt"
            new RegDef((int)PluginReg.SlugTimeBump, 1556, null, RegType.NotExposed),

            //// RegIndex 18, Address 1560, "AbusAxb"
            new RegDef((int)PluginReg.SlugExtRefCount, 1560, null, RegType.NotExposed),

            //// RegIndex 19, Address 1564, "AbusControl"
            new RegDef((int)PluginReg.SlugCountInterval, 1564, null),

            //// RegIndex 12, Address 1568, "Status"
            new RegDef((int)PluginReg.SlugStatus, 1568, typeof(PluginStatusBF), RegType.ReadOnly),

            //// RegIndex 20, Address 1572, "StatusErrMask"
            new RegDef((int)PluginReg.SlugError, 1572, typeof(PluginStatusBF), RegType.Mask),

            //// RegIndex 14, Address 1612, "Cntrl"
            new RegDef((int)PluginReg.SlugCntrl, 1612, typeof(PluginCntrlBF)),
        };

        /// <summary>
        /// Field ranges use inclusive bit positions, for example RefDiv covers bits 16 to 20, which
        /// is 5 bits.
        /// </summary>
        private readonly BitFieldDef[] mExtraBitFields = new BitFieldDef[]
        {
            //// RegIndex 14, Address 1612, "Cntrl"
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.FreqDetOff, 0),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.En10MhzToBP, 1),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.En10MhzToFP, 2),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.ABusSel, 3, 7),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.En100MhzOutAll, 8, 12),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.En100MhzOut1, 8),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.En100MhzOut2, 9),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.En100MhzOut3, 10),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.En100MhzOut4, 11),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.En100MhzOut5, 12),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.LedRed, 13),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.LedGreen, 14),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.LedStatus, 15),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.RefDiv, 16, 20),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.PllMode, 21, 24),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.RefSelect, 25, 27),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.PllEnable, 28),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.OcxoOutOff, 29),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.RefTuneFilt, 30),
            new BitFieldDef((int)PluginReg.SlugCntrl, (int)PluginCntrlBF.OcxoEnable, 31),

            //// RegIndex 16
            new BitFieldDef((int)PluginReg.SlugCmd, (int)PluginAbusControlBF.NA, 31),

            //// RegIndex 20, Address 1572, "StatusErrMask"
            new BitFieldDef((int)PluginReg.SlugError, (int)PluginStatusBF.RefAmpFault, 0),
            new BitFieldDef((int)PluginReg.SlugError, (int)PluginStatusBF.VcxoUnlocked, 1),
        };


        public ReferencePluginRegisterSet(IRegManager manager, ICoreModule module, string groupName, int baseAddr)
        {
            RegFactory factory = new RegFactory(baseAddr, module, Reg32.ConstructReg);

            List<RegDef> modRegs = new List<RegDef>(mRegisterDefinitions);
            List<BitFieldDef> modBitFields = new List<BitFieldDef>(mBitFieldDefinitions);

            // Swaps CommonPluginStatusBF for PluginStatusBF in the inherited lists, so they agree
            // with the added SlugStatus and SlugError definitions.
            ReplaceType(modRegs, modBitFields, typeof(CommonPluginStatusBF), typeof(PluginStatusBF));

            modRegs.AddRange(mExtraRegisters);

            // The SlugCntrl fields cover all 32 bits; En100MhzOutAll spans bits 8 to 12, the same
            // bits as En100MhzOut1 to En100MhzOut5, so it reaches all five outputs in one field.
            modBitFields.AddRange(mExtraBitFields);

            // Construction runs after every swap and addition, with PluginReg as the index type.
            ConstructRegisters(manager, module, groupName, factory, typeof(PluginReg), modRegs, modBitFields);
        }
    }
}
