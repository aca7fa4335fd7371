// Stand-in for the instrument framework's register layer: cached registers over the device
// (MockSession), their bit fields, and the common register sets a module builds on.
using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.ModularInstruments.Core.Breckenridge.Registers;
using Keysight.ModularInstruments.Core.Module;

namespace Keysight.ModularInstruments.Core.Register
{
    public interface IBitField
    {
        /// <summary>The cached field; setting it marks the register dirty.</summary>
        int Value { get; set; }
        int Read();
        void Write(int value);
    }

    public interface IRegister
    {
        int Address { get; }
        /// <summary>The cached value.</summary>
        int Value { get; set; }
        int Value32 { get; }
        int Read();
        void Write(int value);
        void UpdateRegVal();
        void Apply(bool force);
        IBitField Field(uint field);
    }

    /// <summary>A register of a register set: the cached value, the device address and its type.</summary>
    public abstract class RegBase : IRegister
    {
        protected long mValue;

        protected RegBase(ICoreModule module, int address, RegDef def)
        {
            Module = module;
            Address = address;
            Type = def.Type;
        }

        protected ICoreModule Module { get; }
        public int Address { get; }
        public RegType Type { get; }
        protected bool Dirty { get; set; }
        internal Dictionary<int, (int Lo, int Hi)> Fields { get; } = new Dictionary<int, (int, int)>();

        protected abstract long DeviceRead(IRegDriver driver);
        protected abstract void DeviceWrite(IRegDriver driver, long value);

        int IRegister.Value { get { return (int)mValue; } set { SetValue(value); } }
        public int Value32 { get { return (int)mValue; } }
        int IRegister.Read() { UpdateRegVal(); return (int)mValue; }
        void IRegister.Write(int value) { WriteValue(value); }

        protected void SetValue(long value)
        {
            mValue = value;
            Dirty = true;
        }

        protected void WriteValue(long value)
        {
            mValue = value;
            DeviceWrite(Module.RegDriver, value);
            Dirty = false;
        }

        public void UpdateRegVal()
        {
            mValue = DeviceRead(Module.RegDriver);
            Dirty = false;
        }

        public void Apply(IRegDriver driver, bool force)
        {
            if ((force || Dirty) && Type != RegType.ReadOnly)
            {
                DeviceWrite(driver, mValue);
                Dirty = false;
            }
        }

        public void Apply(bool force) { Apply(Module.RegDriver, force); }

        /// <summary>The field its BitFieldDef gives, else the single bit at its index.</summary>
        public IBitField Field(uint field)
        {
            return Fields.TryGetValue((int)field, out var bits) ? new BitField(this, bits.Lo, bits.Hi) : new BitField(this, (int)field, (int)field);
        }
    }

    public class Reg32 : RegBase
    {
        public Reg32(ICoreModule module, int address, RegDef def) : base(module, address, def) { }

        public static RegBase ConstructReg(ICoreModule module, int address, RegDef def) { return new Reg32(module, address, def); }

        public int Value { get { return (int)mValue; } set { SetValue(value); } }
        public int Read() { UpdateRegVal(); return (int)mValue; }
        public void Write(int value) { WriteValue(value); }

        protected override long DeviceRead(IRegDriver driver) { return driver.Read32(Address); }
        protected override void DeviceWrite(IRegDriver driver, long value) { driver.Write32(Address, (int)value); }
    }

    public class Reg64 : RegBase
    {
        public Reg64(ICoreModule module, int address, RegDef def) : base(module, address, def) { }

        public static RegBase ConstructReg(ICoreModule module, int address, RegDef def) { return new Reg64(module, address, def); }

        public long Value { get { return mValue; } set { SetValue(value); } }
        public long Read() { UpdateRegVal(); return mValue; }
        public void Write(long value) { WriteValue(value); }

        protected override long DeviceRead(IRegDriver driver) { return driver.Read64(Address); }
        protected override void DeviceWrite(IRegDriver driver, long value) { driver.Write64(Address, value); }
    }

    internal class BitField : IBitField
    {
        private readonly IRegister mReg;
        private readonly int mLo;
        private readonly uint mMask;

        internal BitField(IRegister reg, int lo, int hi)
        {
            mReg = reg;
            mLo = lo;
            mMask = hi - lo >= 31 ? uint.MaxValue : (1u << (hi - lo + 1)) - 1;
        }

        internal int Low { get { return mLo; } }

        public int Value
        {
            get { return (int)(((uint)mReg.Value >> mLo) & mMask); }
            set { mReg.Value = (int)(((uint)mReg.Value & ~(mMask << mLo)) | (((uint)value & mMask) << mLo)); }
        }

        public int Read() { mReg.Read(); return Value; }

        public void Write(int value)
        {
            Value = value;
            mReg.Write(mReg.Value);
        }
    }

    /// <summary>A view over a register, sharing its cache.</summary>
    public class Reg32Enumerable : IRegister
    {
        public Reg32Enumerable(IRegister reg) { GetReg = reg; }

        public IRegister GetReg { get; }
        public int Address { get { return GetReg.Address; } }
        public int Value { get { return GetReg.Value; } set { GetReg.Value = value; } }
        public int Value32 { get { return GetReg.Value32; } }
        public int Read() { return GetReg.Read(); }
        public void Write(int value) { GetReg.Write(value); }
        public void UpdateRegVal() { GetReg.UpdateRegVal(); }
        public void Apply(bool force) { GetReg.Apply(force); }
        public IBitField Field(uint field) { return GetReg.Field(field); }
    }

    /// <summary>A register whose fields are named by an enum.</summary>
    public class Reg32T<T> : Reg32Enumerable where T : Enum
    {
        public Reg32T(IRegister reg) : base(reg) { }

        public IBitField Field(T field) { return Field(Convert.ToUInt32(field)); }
    }

    public enum CommonErrorBF { SlugError = 0, CarrierHdwIdError = 1 }
    public enum CommonTrigBF { Enable = 0 }
    public enum CommonPluginFlashCmdBF { Start = 0 }
    public enum CommonPluginCmdBF { Reset = 0 }
    public enum CommonPluginFpgaVerBF { Version = 0 }
    public enum CommonPwrCntrlBF { Vcc5VOutFpEn = 0, Vcc3_3VOutEn = 1 }
    public enum CommonCommandBF { Initialize = 0 }

    /// <summary>Command codes written to the command register.</summary>
    public enum Commands { Initialize = 1 }
}

namespace Keysight.ModularInstruments.Core.Breckenridge.Registers
{
    using Keysight.ModularInstruments.Common.IO;
    using Keysight.ModularInstruments.Core.Register;

    public enum RegType { ReadWrite, Write, ReadOnly, Mask, NotExposed }

    public class RegDef
    {
        public RegDef(int index, int address, Type fieldType, RegType type = RegType.ReadWrite)
        {
            Index = index;
            Address = address;
            FieldType = fieldType;
            Type = type;
        }

        public int Index { get; }
        public int Address { get; }
        public Type FieldType { get; set; }
        public RegType Type { get; }
    }

    /// <summary>A field of the register at an index, or of every register whose fields are of a type.</summary>
    public class BitFieldDef
    {
        public BitFieldDef(int regIndex, int field, int bit) : this(regIndex, field, bit, bit) { }

        public BitFieldDef(int regIndex, int field, int lo, int hi)
        {
            RegIndex = regIndex;
            Field = field;
            Lo = lo;
            Hi = hi;
        }

        public BitFieldDef(Type fieldType, int field, int bit) : this(-1, field, bit, bit)
        {
            FieldType = fieldType;
        }

        public int RegIndex { get; }
        public Type FieldType { get; set; }
        public int Field { get; }
        public int Lo { get; }
        public int Hi { get; }
    }

    public class RegFactory
    {
        private readonly int mBaseAddr;
        private readonly ICoreModule mModule;
        private readonly Func<ICoreModule, int, RegDef, RegBase> mConstruct;

        public RegFactory(int baseAddr, ICoreModule module, Func<ICoreModule, int, RegDef, RegBase> construct)
        {
            mBaseAddr = baseAddr;
            mModule = module;
            mConstruct = construct;
        }

        public RegBase Construct(RegDef def) { return mConstruct(mModule, mBaseAddr + def.Address, def); }
    }

    public interface IRegManager { }

    public abstract class AbstractRegisterSet
    {
        public RegBase[] Registers { get; private set; } = new RegBase[0];

        protected void ConstructRegisters(IRegManager manager, ICoreModule module, string groupName, RegFactory factory,
            Type indexType, IEnumerable<RegDef> regs, IEnumerable<BitFieldDef> fields)
        {
            Registers = new RegBase[Enum.GetValues(indexType).Cast<int>().Max() + 1];
            foreach (RegDef def in regs)
            {
                RegBase reg = factory.Construct(def);
                foreach (BitFieldDef f in fields.Where(f => f.RegIndex == def.Index || (f.FieldType != null && f.FieldType == def.FieldType)))
                    reg.Fields[f.Field] = (f.Lo, f.Hi);
                Registers[def.Index] = reg;
            }
            InitializeRegisterAccessors();
        }

        protected virtual void InitializeRegisterAccessors() { }

        /// <summary>Registers are constructed at 0 and clean, which are their initial values.</summary>
        public void SetInitialValues() { }

        protected static void RemoveRegister(List<RegDef> regs, int index) { regs.RemoveAll(r => r.Index == index); }

        protected static void RemoveRegisters(List<RegDef> regs, int[] indexes) { regs.RemoveAll(r => indexes.Contains(r.Index)); }

        protected static void RemoveBitField(List<RegDef> regs, List<BitFieldDef> fields, Type fieldType, int field)
        {
            var typed = regs.Where(r => r.FieldType == fieldType).Select(r => r.Index).ToList();
            fields.RemoveAll(f => f.Field == field && (f.FieldType == fieldType || typed.Contains(f.RegIndex)));
        }

        protected static void ReplaceType(List<RegDef> regs, List<BitFieldDef> fields, Type from, Type to)
        {
            regs.Where(r => r.FieldType == from).ToList().ForEach(r => r.FieldType = to);
            fields.Where(f => f.FieldType == from).ToList().ForEach(f => f.FieldType = to);
        }
    }

    public enum eCommonReg
    {
        VersionSlot, CarrierStatus, EventStatusB, EventStatusEnableB, Trig1Enable, Trig2Enable, Trig3Enable, Trig4Enable,
        TriggerOutSelect, PwrCntrl, ABusSmplPer, ABusCntrl, Command, IntGPIntPending
    }

    public enum CommonPluginCarrierControlBF { LedGreen = 0, LedRed = 1, LedStatus = 2 }
    public enum CommonPluginStatusBF { Error = 0 }

    /// <summary>The common registers, at 2048 on, but for the version register that BAR0 offset 1072 reads.</summary>
    public class CommonRegisterSet : AbstractRegisterSet
    {
        public CommonRegisterSet(Type statusType, Type eventType)
        {
            RegisterDefinitions = Enum.GetValues(typeof(eCommonReg)).Cast<int>().Select(i =>
                i == (int)eCommonReg.VersionSlot ? new RegDef(i, MockSession.CarrierVersionAddress, null, RegType.ReadOnly) :
                i == (int)eCommonReg.CarrierStatus ? new RegDef(i, 2048 + 4 * i, statusType, RegType.ReadOnly) :
                new RegDef(i, 2048 + 4 * i, i <= (int)eCommonReg.EventStatusEnableB ? eventType : null)).ToArray();
        }

        protected RegDef[] RegisterDefinitions { get; }
        protected BitFieldDef[] BitFieldDefinitions { get; } = new BitFieldDef[0];

        public RegBase[] RegArrayCommon { get { return Registers; } }
        /// <summary>The stand-in keeps every common register in RegArrayCommon.</summary>
        public RegBase[] RegArrayCommonCarrier { get; } = new RegBase[0];

        protected static int ExtractFpgaVersion(int versionReg) { return (versionReg >> 16) & 0xFFFF; }

        /// <summary>The stand-in has one carrier layout for every FPGA version.</summary>
        protected static void CustomizeForCommonCarrier(int fpgaVersion, List<RegDef> regs, List<BitFieldDef> fields) { }
    }

    public class CommonJTagRegisterSet : AbstractRegisterSet
    {
        /// <summary>The driver reaches no JTAG register, so the stand-in defines none.</summary>
        public CommonJTagRegisterSet(IRegManager manager, ICoreModule module, string groupName, int baseAddr) { }
    }

    /// <summary>Carrier registers 0-5, 8, 9 and the RF flash registers 18-20, from address 4 on.</summary>
    public class CommonPluginCarrierRegisterSet : AbstractRegisterSet
    {
        protected static readonly RegDef[] mRegisterDefinitions = new[] { 0, 1, 2, 3, 4, 5, 8, 9, 18, 19, 20 }.Select(i =>
            new RegDef(i, 4 + 4 * i, i == 0 ? typeof(CommonPluginCarrierControlBF) : i == 2 || i == 3 ? typeof(CommonErrorBF) : i == 5 ? typeof(CommonPluginFlashCmdBF) : null,
                i == 1 ? RegType.ReadOnly : RegType.ReadWrite)).ToArray();
        protected static readonly BitFieldDef[] mBitFieldDefinitions = new BitFieldDef[0];

        public IRegister Error { get { return (IRegister)Registers[2]; } }
        public IRegister ErrorMask { get { return (IRegister)Registers[3]; } }
        public IRegister SlugFlashCmd { get { return (IRegister)Registers[5]; } }
    }

    /// <summary>Plug-in registers 0-16, from address 1280 on; 12 status and 15 FPGA version are read-only.</summary>
    public class CommonPluginRegisterSet : AbstractRegisterSet
    {
        protected static readonly RegDef[] mRegisterDefinitions = Enumerable.Range(0, 17).Select(i =>
            new RegDef(i, 1280 + 4 * i, i == 12 ? typeof(CommonPluginStatusBF) : null, i == 12 || i == 15 ? RegType.ReadOnly : RegType.ReadWrite)).ToArray();
        protected static readonly BitFieldDef[] mBitFieldDefinitions = new BitFieldDef[0];
    }
}

namespace Keysight.ModularInstruments.Core.Breckenridge.Registers
{
    using Keysight.ModularInstruments.Core.Register;

    /// <summary>The module's register manager: the register arrays of its sets and the common accessors.</summary>
    public abstract class CommonCarrierReg : IRegManager
    {
        protected readonly ICoreModule mModule;

        protected CommonCarrierReg(string moduleName, ICoreModule module)
        {
            mModule = module;
        }

        public ICoreModule Module { get { return mModule; } }

        public RegBase[] RegArrayCommon { get; protected set; }
        public RegBase[] RegArrayCommonCarrier { get; protected set; }
        public RegBase[] RegArrayJtag { get; protected set; }
        public RegBase[] RegArrayPlugIn { get; protected set; }
        public RegBase[] RegArrayPlugIn64 { get; protected set; }
        public RegBase[] RegArrayCarrier { get; protected set; }

        public Reg32 VersionSlot { get; private set; }
        public Reg32T<CommonCommandBF> Command { get; private set; }
        public Reg32 IntGPIntPending { get; private set; }
        public Reg32T<CommonPwrCntrlBF> PwrCntrl { get; private set; }
        public Reg32Enumerable ABusSmplPer { get; private set; }
        public Reg32Enumerable ABusCntrl { get; private set; }
        public Reg32T<CommonTrigBF> Trig1 { get; protected set; }
        public Reg32T<CommonTrigBF> Trig2 { get; protected set; }
        public Reg32T<CommonTrigBF> Trig3 { get; protected set; }
        public Reg32T<CommonTrigBF> Trig4 { get; protected set; }
        public Reg32T<CommonPluginFpgaVerBF> SlugFpgaVersion { get; protected set; }

        /// <summary>Carrier register 0, the carrier control with the front-panel LED.</summary>
        public Reg32 CarrierControl { get { return (Reg32)RegArrayCarrier[0]; } }
        public Reg32 EventStatus { get { return GetRegCommon(eCommonReg.EventStatusB); } }

        protected void CreateBuffers()
        {
            RegArrayCommon = RegArrayCommonCarrier = RegArrayJtag = RegArrayPlugIn = RegArrayPlugIn64 = RegArrayCarrier = new RegBase[0];
        }

        protected Reg32 GetRegCommon(eCommonReg reg) { return (Reg32)RegArrayCommon[(int)reg]; }

        protected void InitializeRegisterAccessors()
        {
            VersionSlot = GetRegCommon(eCommonReg.VersionSlot);
            Command = new Reg32T<CommonCommandBF>(GetRegCommon(eCommonReg.Command));
            IntGPIntPending = GetRegCommon(eCommonReg.IntGPIntPending);
        }

        protected void InitializeCarrierRegisterAccessors()
        {
            PwrCntrl = new Reg32T<CommonPwrCntrlBF>(GetRegCommon(eCommonReg.PwrCntrl));
            ABusSmplPer = new Reg32Enumerable(GetRegCommon(eCommonReg.ABusSmplPer));
            ABusCntrl = new Reg32Enumerable(GetRegCommon(eCommonReg.ABusCntrl));
        }

        public abstract void ApplyPlugInRegs(IRegDriver driver, bool bForceApply);
        public abstract void ApplyCarrierRegs(IRegDriver driver, bool bForceApply);

        public void RefreshAllRegs()
        {
            Refresh(RegArrayCommon, RegArrayCommonCarrier, RegArrayJtag, RegArrayCarrier);
            RefreshPlugInRegs();
        }

        public void RefreshPlugInRegs() { Refresh(RegArrayPlugIn, RegArrayPlugIn64); }

        private static void Refresh(params RegBase[][] arrays)
        {
            foreach (RegBase reg in arrays.SelectMany(a => a).Where(r => r != null))
                reg.UpdateRegVal();
        }
    }
}
