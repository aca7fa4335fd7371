// Stand-in for the instrument framework's module base that loads this driver: options, pending
// properties, Apply and Reset, construction of the boards, licence, secure settings and
// capabilities, the self-test run, hardware events, the LED and ABus measurement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Board;
using Keysight.ModularInstruments.Core.Breckenridge.ABus;
using Keysight.ModularInstruments.Core.Breckenridge.Events;
using Keysight.ModularInstruments.Core.Breckenridge.Registers;
using Keysight.ModularInstruments.Core.Events;
using Keysight.ModularInstruments.Core.FileSystem;
using Keysight.ModularInstruments.Core.InternalTest;
using Keysight.ModularInstruments.Core.License;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Recording;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Secure;
using Keysight.ModularInstruments.Core.Settings;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Utility.Log;

namespace Keysight.ModularInstruments
{
    public interface IInstrument { }

    public interface IApiSession { }

    public interface IClockOutputPort
    {
        string Name { get; }
        double Frequency { get; }
        bool OutputEnabled { get; set; }
    }
}

namespace Keysight.ModularInstruments.M9xxxSupport
{
    public interface IM9xxxReference { }
}

namespace Keysight.ModularInstruments.Core.Module
{
    public interface ICoreModule : IInstrument
    {
        CommonCarrierReg CommonReg { get; }
        IRegDriver RegDriver { get; }
        MockSession Session { get; }
        int ReadOffsetBAR0(int offset);
        void RegApply(IRegDriver driver, RegBase[] regs, bool force);
        void RegApply(IRegDriver driver, RegBase[] regs, int first, int last, bool force);
    }

    public enum CoreBoardIndex { Carrier = 0, Board0 = 1, Reference = 1, Zero = 1 }
    public enum BoardTypes { Carrier = 0, PlugIn = 1 }
    public enum LedColors { Uncommitted, Green, Red }
    [Flags] public enum ModuleErrors { None = 0, WrongModel = 1 }
    public enum ModuleNameDeviceID { M9300A, M9484A }
    public enum DebugTrigger { None }
    public enum DebugTriggerX { BeforeApplyRegValues = 1, AfterApplyRegValues, BeforeUpdateRegValues, AfterUpdateRegValues }

    public class InstrumentCapabilities
    {
        private readonly List<string> mInterfaces = new List<string>();

        public void AddSupportInterface(string name) { mInterfaces.Add(name); }

        public string AsXml()
        {
            return new XElement("Capabilities", mInterfaces.Select(i => new XElement("SupportInterface", i))).ToString();
        }
    }
}

namespace Keysight.ModularInstruments.Core.Breckenridge.Module
{
    public abstract class CommonModule : ICoreModule
    {
        private readonly Dictionary<string, string> mOptions;
        private readonly Dictionary<Type, ulong> mPending = new Dictionary<Type, ulong>();
        private AbstractBoard[] mBoards;
        protected bool mWasDisposed;
        protected ABusBase mABus;
        protected readonly Logger mLogger = new Logger();
        protected readonly InstrumentCapabilities mCapabilities = new InstrumentCapabilities();

        protected CommonModule(IApiSession apiSession, string moduleName, int deviceID, ISession visaSession, IRegDriver regDriver, Dictionary<string, string> options)
        {
            ModuleName = moduleName;
            RegDriver = regDriver;
            Session = visaSession as MockSession;
            PxiSessions = new[] { visaSession };
            mOptions = options ?? new Dictionary<string, string>();
            Service = new ServiceOptions(mOptions);
            IsSimulated = GetBooleanValue("Simulate", false);
        }

        public string ModuleName { get; }
        public string ModelNumber { get { return Session.Model; } }
        public IRegDriver RegDriver { get; }
        public IRegDriver ActiveDriver { get { return RegDriver; } }
        public MockSession Session { get; }
        public ISession[] PxiSessions { get; }
        public bool IsSimulated { get; }
        public ErrorLog ErrorLog { get; } = new ErrorLog();
        public ServiceOptions Service { get; }
        public object HardwareResources { get; } = new object();
        public bool IsFinishedConstruction { get; set; }
        public InstrumentTestManager TestManager { get; set; }
        public IRegManager RegManager { get; set; }
        public CommonCarrierReg CommonReg { get { return (CommonCarrierReg)RegManager; } }
        public CommonCoreEvents CoreEvents { get; protected set; }
        public CommonCoreEvents Events { get { return CoreEvents; } }
        public StatusEventRegister StatusEvents { get; } = new StatusEventRegister();
        public ILicenseProxy LicenseProxy { get; private set; }
        public ISecureSettings SecureSettings { get; private set; }
        public IRecordingDriver RecordingDriver { get; set; }

        /// <summary>The module's hardware events, as OnHardwareEvent raises them.</summary>
        public event Action<IInstrument, IHardwareEventArgs> HardwareEvent;

        public bool GetBooleanValue(string key, bool defaultValue)
        {
            return mOptions.TryGetValue(key, out string value) ? Support.ParseBoolean(value) : defaultValue;
        }

        #region Pending properties

        private ulong Pending(Type type)
        {
            lock (mPending) { return mPending.TryGetValue(type, out ulong bits) ? bits : 0; }
        }

        /// <summary>A flag names a property: of the bits given, only the enum's single-bit members are kept.</summary>
        protected void SetPropertyChangePending(Enum flags)
        {
            ulong properties = Enum.GetValues(flags.GetType()).Cast<Enum>().Select(Convert.ToUInt64)
                .Where(b => b != 0 && (b & (b - 1)) == 0).Aggregate(0UL, (all, b) => all | b);
            lock (mPending) { mPending[flags.GetType()] = Pending(flags.GetType()) | Convert.ToUInt64(flags) & properties; }
        }

        protected void ClearPropertyChangePending(Enum flags)
        {
            lock (mPending) { mPending[flags.GetType()] = Pending(flags.GetType()) & ~Convert.ToUInt64(flags); }
        }

        protected bool PropertyChangePending(Enum flags)
        {
            return (Pending(flags.GetType()) & Convert.ToUInt64(flags)) != 0;
        }

        protected void SetIfPropertyChanged<T>(ref T field, T value, Enum flags)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                SetPropertyChangePending(flags);
            }
        }

        public virtual bool AnyPropertyChangePending
        {
            get { lock (mPending) { return mPending.Values.Any(bits => bits != 0); } }
        }

        // The stand-in's module base has no properties of its own.
        protected bool AnyPropertyChangePending_CommonProperties { get { return false; } }
        protected void UpdateRegValues_CommomProperties(bool force) { }
        protected void ResetCommonProperties() { }

        #endregion

        #region Apply and Reset

        public void Apply() { Apply(false); }

        public void Apply(bool force)
        {
            Validate();
            BeforeApply();
            UpdateRegValues(force);
            ApplyRegValuesToHw(force);
        }

        public virtual void Validate() { }
        public virtual void BeforeApply() { }
        public abstract void UpdateRegValues(bool ForceApply);
        public abstract void ApplyRegValuesToHw(bool ForceApply);

        protected void ApplyRegValuesToHw(IRegDriver driver, CommonCarrierReg regs, bool force)
        {
            RegApply(driver, regs.RegArrayCommon, force);
            RegApply(driver, regs.RegArrayCommonCarrier, force);
            regs.ApplyPlugInRegs(driver, force);
            regs.ApplyCarrierRegs(driver, force);
        }

        public void RegApply(IRegDriver driver, RegBase[] regs, bool force) { RegApply(driver, regs, 0, regs.Length - 1, force); }

        public void RegApply(IRegDriver driver, RegBase[] regs, int first, int last, bool force)
        {
            for (int i = first; i <= last; i++)
                regs[i]?.Apply(driver, force);
        }

        public void Reset() { Reset(false); }

        /// <summary>Resets the register defaults and the properties, then applies them when asked.</summary>
        public void Reset(bool apply)
        {
            ResetDefaultRegValues();
            ResetProperties();
            if (apply)
                Apply();
        }

        public abstract void ResetDefaultRegValues();
        public virtual void ResetProperties() { }

        protected void ResetCommonRegs() { ResetRegs(CommonReg.RegArrayCommon); }
        protected void ResetCommonCarrierRegs() { ResetRegs(CommonReg.RegArrayCommonCarrier); }

        private static void ResetRegs(RegBase[] regs)
        {
            foreach (Reg32 reg in regs.OfType<Reg32>().Where(r => r.Type != RegType.ReadOnly))
                reg.Value = 0;
        }

        #endregion

        #region Construction, initialization and close

        public virtual void Initialize() { FinishConstruction(); }

        /// <summary>Makes the boards, licence proxy, secure settings and capabilities, once.</summary>
        public void FinishConstruction()
        {
            if (IsFinishedConstruction)
                return;
            LicenseProxy = CreateLicenseProxy();
            mBoards = new[] { CreateBoardCarrier(), CreateBoardPlugIn(null, null, null, null) };
            SecureSettings = CreateSecureSettings();
            SetCapabilities();
            IsFinishedConstruction = true;
        }

        public abstract void InitializeHardware();
        public virtual void ExtendedInitializeHardware() { }

        public void PowerOnTest() { TestManager?.RunTests(); }

        public virtual void Close() { mWasDisposed = true; }

        protected abstract ILicenseProxy CreateLicenseProxy();
        protected abstract AbstractBoard CreateBoardCarrier();
        protected abstract AbstractBoard CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, Reg32T<CommonPluginFlashCmdBF> flashCmdReg, Reg32 flashLockReg);

        protected AbstractBoard CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, Reg32T<CommonPluginFlashCmdBF> flashCmdReg, Reg32 flashLockReg,
            string descriptor, BoardVersionFormats format)
        {
            return new AbstractBoard(this, CoreBoardIndex.Board0, descriptor, format);
        }

        protected abstract ISecureSettings CreateSecureSettings();
        protected abstract void SetCapabilities();
        protected abstract List<NonvolatileFileInfo> CreateCarrierFlashFileInfo();
        public abstract string InstrumentCapability { get; }
        public abstract void CreateRecordingDriver(IRecordingDriver master);
        public abstract void RunAlignment(object resources, int setup);

        public virtual string CompatibleFpgaVersions(int boardType) { return string.Empty; }

        public ICoreBoard GetBoard(CoreBoardIndex index) { return mBoards[(int)index]; }

        public string GetBoardTypeVersion(int board) { return Session.BoardRevisions[board]; }

        protected void SecureSettingsWriter(int file, byte[] data) { Session.SetFile((int)CoreBoardIndex.Carrier, file, data); }

        public abstract ModuleErrors ValidateModule(ModuleErrors throwExceptionOn);

        /// <summary>Checks that the device is the module named.</summary>
        public ModuleErrors ValidateModule(ModuleNameDeviceID id, ModuleErrors throwExceptionOn)
        {
            ModuleErrors errors = ModelNumber == id.ToString() ? ModuleErrors.None : ModuleErrors.WrongModel;
            if ((errors & throwExceptionOn) != 0)
                ErrorLog.ThrowException(new ValidateFailedException(string.Format("Module {0} is not a {1}.", ModelNumber, id)));
            return errors;
        }

        public virtual Stream AbusTestConfiguration
        {
            get { return mOptions.TryGetValue("AbusTestConfiguration", out string table) ? new MemoryStream(Encoding.ASCII.GetBytes(table)) : null; }
        }

        #endregion

        #region Device

        public int ReadOffsetBAR0(int offset) { return RegDriver.Read32(offset); }

        public void SendCommand(int command) { CommonReg.Command.Write(command); }

        protected abstract IBitField LedStatusBitField { get; }

        /// <summary>Sets the carrier control's LED fields.</summary>
        public void FrontPanelLed(LedColors color)
        {
            Reg32 control = CommonReg.CarrierControl;
            control.Field((uint)CommonPluginCarrierControlBF.LedGreen).Value = color == LedColors.Green ? 1 : 0;
            control.Field((uint)CommonPluginCarrierControlBF.LedRed).Value = color == LedColors.Red ? 1 : 0;
            LedStatusBitField.Value = color == LedColors.Uncommitted ? 0 : 1;
            control.Write(control.Value);
        }

        public abstract void HardwareEventHandler(IInstrument instrument, IHardwareEventArgs args);

        protected void OnHardwareEvent(IInstrument sender, IHardwareEventArgs args) { HardwareEvent?.Invoke(sender, args); }

        /// <summary>Reads an ABus node by name: samples readings after a settling wait.</summary>
        public double[] MeasureABus(string node, int adcSamplePeriod, int averages, int settleMillis, int samples)
        {
            Thread.Sleep(settleMillis);
            return mABus.ReadABusNode(node, (ushort)adcSamplePeriod, (ushort)averages, (ushort)samples, out _, out _, out _);
        }

        public bool HasABusNode(string node) { return mABus.HasNode(node); }

        /// <summary>No debug trigger property is set on the stand-in.</summary>
        protected void SoftwareTriggerIfPropertySet(DebugTrigger trigger) { }

        #endregion
    }

    /// <summary>The module base of the newer modules; the stand-in adds nothing to CommonModule.</summary>
    public abstract class CommonModuleEx : CommonModule
    {
        protected CommonModuleEx(IApiSession apiSession, string moduleName, int deviceID, ISession visaSession, IRegDriver regDriver, Dictionary<string, string> options)
            : base(apiSession, moduleName, deviceID, visaSession, regDriver, options) { }
    }
}
