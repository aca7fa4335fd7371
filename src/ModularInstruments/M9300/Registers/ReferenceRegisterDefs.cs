using Keysight.ModularInstruments.Core.Breckenridge.Registers;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using System.Collections.Generic;

namespace Agilent.ModularInstruments.M9300.Registers
{
    /// <summary>
    /// Common register set for this module: it extends the shared definitions with the reference
    /// event and supply-fault bits and drops what the module lacks.
    /// </summary>
    public class ReferenceCommonRegisterSet : CommonRegisterSet
    {
        /// <summary>
        /// The last argument is the bit position in the event or status register; these positions
        /// are specific to this module.
        /// </summary>
        private readonly BitFieldDef[] mExtraBitFields = new BitFieldDef[]
        {
            new BitFieldDef(typeof(PluginCarrierEventBF), (int)PluginCarrierEventBF.AbusComplete, 3),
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
            RegFactory factory = new RegFactory(baseAddr, module, Reg32.ConstructReg);

            // Working copies are made so that removals and additions do not alter the shared
            // definition arrays.
            List<RegDef> modRegs = new List<RegDef>(RegisterDefinitions);
            List<BitFieldDef> modBitFields = new List<BitFieldDef>(BitFieldDefinitions);

            // The carrier customisation depends on the FPGA version read from BAR0 offset 1072, so
            // register layout can vary with firmware.
            CustomizeForCommonCarrier(ExtractFpgaVersion(module.ReadOffsetBAR0(1072)), modRegs, modBitFields);

            // Extra bit fields are appended after the carrier customisation and before the
            // removals below.
            modBitFields.AddRange(mExtraBitFields);

            // Removals
            RemoveRegister(modRegs, (int)eCommonReg.TriggerOutSelect);
            // The bit field is removed from both lists so that no definition is left pointing at a
            // missing field.
            RemoveBitField(modRegs, modBitFields, typeof(PluginCarrierEventBF), (int)PluginCarrierEventBF.Arm);

            // Registers are built only here, after all edits, so the final lists decide what
            // exists.
            ConstructRegisters(manager, module, groupName, factory, typeof(eCommonReg), modRegs, modBitFields);
        }
    }

    /// <summary>
    /// Separate set for the 64-bit PLL reference counter, built with Reg64 rather than Reg32.
    /// </summary>
    public class ReferencePlugin64RegisterSet : AbstractRegisterSet
    {
        private static readonly RegDef[] mRegisterDefinitions = new RegDef[]
        {
            //// RegIndex 0, Address 1544, "Pllrefcntr"
            new RegDef((int)PluginReg64.PllRefCntr, 1544, typeof(All64BF)),
        };

        private static readonly BitFieldDef[] mBitFieldDefinitions = new BitFieldDef[]
        {
            //// RegIndex 0, Address 1544, "Pllrefcntr"
            new BitFieldDef((int)PluginReg64.PllRefCntr, (int)All64BF.All64, 0, 63),
        };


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
        /// PllRefPeriod can only be set here, after base initialisation has filled Registers;
        /// reading it before then gives null.
        /// </summary>
        protected override void InitializeRegisterAccessors()
        {
            base.InitializeRegisterAccessors();

            this.PllRefPeriod = Registers[(int)PluginReg64.PllRefCntr];
        }
    }

    /// <summary>
    /// Plugin carrier set: uses the slug carrier control layout, leaves out the RF flash registers,
    /// and adds the DAC and PLL loop registers.
    /// </summary>
    public class ReferencePluginCarrierRegisterSet : CommonPluginCarrierRegisterSet
    {
        private readonly RegDef[] mExtraRegisterDefinitions = new RegDef[]
        {
            //// RegIndex 10, Address 512, "Lo6v"
            new RegDef((int)PluginCarrierReg.Lo6v, 512, typeof(DAC16BF)),

            //// RegIndex 11, Address 516, "Pll10mvco"
            new RegDef((int)PluginCarrierReg.Pll10mvco, 516, typeof(DAC12BF)),

            //// RegIndex 12, Address 520, "Pll10mvar"
            new RegDef((int)PluginCarrierReg.Pll10mvar, 520, typeof(DAC8BF)),

            //// RegIndex 13, Address 524, "Pllocxovar"
            new RegDef((int)PluginCarrierReg.Pllocxovar, 524, typeof(DAC8BF)),

            //// RegIndex 14, Address 1040, "MzoAccum"
            new RegDef((int)PluginCarrierReg.MzoAccum, 1040, null, RegType.Write),

            //// RegIndex 15, Address 768, "adyn"
            new RegDef((int)PluginCarrierReg.Adyn, 768, null, RegType.Write),

            //// RegIndex 16, Address 772, "bdyn"
            new RegDef((int)PluginCarrierReg.Bdyn, 772, null, RegType.Write),

            //// RegIndex 17, Address 776, "cdyn"
            new RegDef((int)PluginCarrierReg.Cdyn, 776, null, RegType.Write),

            //// RegIndex 7, Address 1004, "PllCntrl"
            new RegDef((int)PluginCarrierReg.PllCntrl, 1004, null, RegType.Write),

            //// RegIndex 6, Address 1000, "LoopWrite"
            new RegDef((int)PluginCarrierReg.LoopWrite, 1000, null, RegType.Write),
        };

        private readonly BitFieldDef[] mExtraBitFieldDefinitions = new BitFieldDef[]
        {
            //// RegIndex 11, Address 516, "Pll10mvco"
            new BitFieldDef((int)PluginCarrierReg.Pll10mvco, (int)DAC12BF.Dac, 0, 11),

            //// RegIndex 10, Address 512, "Lo6v"
            new BitFieldDef((int)PluginCarrierReg.Lo6v, (int)DAC16BF.Dac, 0, 15),

            //// RegIndex 12, Address 520, "Pll10mvar"
            new BitFieldDef((int)PluginCarrierReg.Pll10mvar, (int)DAC8BF.Dac, 0, 7),

            //// RegIndex 13, Address 524, "Pllocxovar"
            new BitFieldDef((int)PluginCarrierReg.Pllocxovar, (int)DAC8BF.Dac, 0, 7),

            //// RegIndex 0, Address 4, "SlugCarrierControl"
            new BitFieldDef((int)SlugCarrierReg.SlugCarrierControl, (int)SlugCarrierControlBF.ABusCaptureMid, 0),
            new BitFieldDef((int)SlugCarrierReg.SlugCarrierControl, (int)SlugCarrierControlBF.ABusCaptureArm, 4),
            new BitFieldDef((int)SlugCarrierReg.SlugCarrierControl, (int)SlugCarrierControlBF.FlashPage, 10),
        };


        public ReferencePluginCarrierRegisterSet(IRegManager manager, ICoreModule module, string groupName,
            int baseAddr)
        {
            RegFactory factory = new RegFactory(baseAddr, module, Reg32.ConstructReg);

            List<RegDef> modRegs = new List<RegDef>(mRegisterDefinitions);
            List<BitFieldDef> modBitFields = new List<BitFieldDef>(mBitFieldDefinitions);

            // Done before the removals and additions so the carrier control fields use the
            // SlugCarrierControlBF type when the registers are built.
            ReplaceType(modRegs, modBitFields, typeof(CommonPluginCarrierControlBF), typeof(SlugCarrierControlBF));

            // Removals
            int[] regsToRemove =
            { 
                (int)PluginCarrierReg.RfFlashCon,
                (int)PluginCarrierReg.RfFlashData,
                (int)PluginCarrierReg.RfFlashErase,
            };

            // Removed before the extra definitions are appended, so the removal only touches the
            // shared definitions.
            RemoveRegisters(modRegs, regsToRemove);

            modRegs.AddRange(mExtraRegisterDefinitions);

            modBitFields.AddRange(mExtraBitFieldDefinitions);

            ConstructRegisters(manager, module, groupName, factory, typeof(PluginCarrierReg), modRegs, modBitFields);
        }
    }

    /// <summary>
    /// Plugin register set with the reference module's status type and its control register bit
    /// layout.
    /// </summary>
    public class ReferencePluginRegisterSet : CommonPluginRegisterSet
    {
        private readonly RegDef[] mExtraRegisters = new RegDef[]
        {
            //// RegIndex 17, Address 1556, "AbusInt"
            new RegDef((int)PluginReg.AbusInt, 1556, null, RegType.NotExposed),

            //// RegIndex 18, Address 1560, "AbusAxb"
            new RegDef((int)PluginReg.AbusAxb, 1560, null, RegType.NotExposed),

            //// RegIndex 19, Address 1564, "AbusControl"
            new RegDef((int)PluginReg.AbusControl, 1564, null),

            //// RegIndex 12, Address 1568, "Status"
            new RegDef((int)PluginReg.Status, 1568, typeof(PluginStatusBF), RegType.ReadOnly),

            //// RegIndex 20, Address 1572, "StatusErrMask"
            new RegDef((int)PluginReg.StatusErrMask, 1572, typeof(PluginStatusBF), RegType.Mask),

            //// RegIndex 14, Address 1612, "Cntrl"
            new RegDef((int)PluginReg.Cntrl, 1612, typeof(PluginCntrlBF)),
        };

        /// <summary>
        /// Field ranges use inclusive bit positions, for example HiTempRst covers bits 24 to 28,
        /// which is 5 bits.
        /// </summary>
        private readonly BitFieldDef[] mExtraBitFields = new BitFieldDef[]
        {
            //// RegIndex 14, Address 1612, "Cntrl"
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.Power, 31),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.VcoAuto, 30),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.ExtRef, 29),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.HiTempRst, 24, 28),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.Position, 23),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.Onboard, 22),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.Cp, 21),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.Td, 20),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.Tcs, 19),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.VcoOff, 19, 23),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.InfluenceOn, 18),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.FscOn, 17),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.Output2, 17, 18),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.VcoBand, 12, 16),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.SubDivide, 8, 11),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.Power8v, 4, 7),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.Pll100Div, 3),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.OscSource, 2),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.Loop, 1),
            new BitFieldDef((int)PluginReg.Cntrl, (int)PluginCntrlBF.Cntrl0, 0),

            //// RegIndex 16
            new BitFieldDef(16, (int)PluginAbusControlBF.NA, 31),

            //// RegIndex 20, Address 1572, "StatusErrMask"
            new BitFieldDef((int)PluginReg.StatusErrMask, (int)PluginStatusBF.RefAmpFault, 0),
            new BitFieldDef((int)PluginReg.StatusErrMask, (int)PluginStatusBF.VcxoUnlocked, 1),
        };


        public ReferencePluginRegisterSet(IRegManager manager, ICoreModule module, string groupName, int baseAddr)
        {
            RegFactory factory = new RegFactory(baseAddr, module, Reg32.ConstructReg);

            List<RegDef> modRegs = new List<RegDef>(mRegisterDefinitions);
            List<BitFieldDef> modBitFields = new List<BitFieldDef>(mBitFieldDefinitions);

            // Retypes the common status bits to PluginStatusBF so the Status and StatusErrMask
            // definitions below agree with them.
            ReplaceType(modRegs, modBitFields, typeof(CommonPluginStatusBF), typeof(PluginStatusBF));

            modRegs.AddRange(mExtraRegisters);

            modBitFields.AddRange(mExtraBitFields);

            ConstructRegisters(manager, module, groupName, factory, typeof(PluginReg), modRegs, modBitFields);
        }
    }
}
