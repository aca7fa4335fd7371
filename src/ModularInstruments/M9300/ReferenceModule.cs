using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using Agilent.ModularInstruments.M9300.Registers;
using Keysight.ModularInstruments;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Board;
using Keysight.ModularInstruments.Core.Breckenridge.Board;
using Keysight.ModularInstruments.Core.Breckenridge.Module;
using Keysight.ModularInstruments.Core.Events;
using Keysight.ModularInstruments.Core.FileSystem;
using Keysight.ModularInstruments.Core.Flash;
using Keysight.ModularInstruments.Core.InternalTest;
using Keysight.ModularInstruments.Core.License;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Recording;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Secure;
using Keysight.ModularInstruments.Core.Settings;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Utility.Log;
using Keysight.ModularInstruments.M9xxxSupport;
using Keysight.ModularInstruments.Trigger;
using Agilent.PXIeRf.Common;
using Agilent.PXIeRf.Source;

namespace Agilent.ModularInstruments.M9300
{
   /// <summary>Service object class definition for Reference device.</summary>
   public partial class ReferenceModule : CommonModuleEx, IM9xxxReference, ITriggerRouting
   {
      /// <summary>
      /// Abus Test Configuration to use if one cannot be found in Module Options.
      /// </summary>
      private const string DEFAULT_ABUS_TEST_CONFIGURATION =
         "RefVolt_5V,V,0,4.39,5.64\n" +
         "Backplane_12V,V,0,10.31,13.32\n" +
         "Backplane_3_3V,V,0,2.80,3.61\n" +
         "SlugConnector_15V,V,0,13.00,17.08\n" +
         "SlugConnector_5_4V,V,0,4.63,6.09\n" +
         "SlugConnector_n7V,V,0,-7.98,-6.15\n" +
         "SlugConnector_n15V,V,0,-17.09,-13.13\n" +
         "Analog_16V,V,0,14.02,18.21\n" +
         "Analog_6_2V,V,0,5.45,7.06\n" +
         "Analog_n8V,V,0,-9.18,-7.02\n" +
         "Analog_n16V,V,0,-18.33,-14.13\n" +
         "Digital_2_5V,V,0,2.19,2.85\n" +
         "Digital_1_8V,V,0,1.57,2.04\n" +
         "Digital_1_2V,V,0,1.00,1.42\n" +
         "DigitalGTP_1_2V,V,0,1.00,1.43\n" +
         "TempCarrier,C,0,0.00,75.00,TRUE,Please check air flow and fan speed.\n" +
         "SlugConnector_8V,V,0,6.90,9.04\n" +
         "Analog_9V,V,0,7.72,9.98\n" +
         "P13_9VReg,V,0,11.91,15.63\n" +
         "P6VReg,V,0,5.17,6.73\n" +
         "P5VReg,V,0,4.36,5.63\n" +
         "N5VReg,V,0,-5.66,-4.34\n" +
         "N6VReg,V,0,-6.76,-5.21\n" +
         "N13_9VReg,V,0,-15.98,-12.27\n" +
         "P6VRef,V,0,5.27,6.73\n" +
         "N6VRef,V,0,-6.73,-5.26\n" +
         "_100MhzOut1Lvl,V,0,0.60,2.60,FALSE,Check 100 MHz Out reference cable.  The 100 MHz Out should be connected to the 100 MHz In of another module or should have no cable attached.\n" +
         "_100MhzOut2Lvl,V,0,0.60,2.60,FALSE,Check 100 MHz Out reference cable.  The 100 MHz Out should be connected to the 100 MHz In of another module or should have no cable attached.\n" +
         "_100MhzOut3Lvl,V,0,0.60,2.60,FALSE,Check 100 MHz Out reference cable.  The 100 MHz Out should be connected to the 100 MHz In of another module or should have no cable attached.\n" +
         "_100MhzOut4Lvl,V,0,0.60,2.60,FALSE,Check 100 MHz Out reference cable.  The 100 MHz Out should be connected to the 100 MHz In of another module or should have no cable attached.\n" +
         "_100MhzOut5Lvl,V,0,0.60,2.60,FALSE,Check 100 MHz Out reference cable.  The 100 MHz Out should be connected to the 100 MHz In of another module or should have no cable attached.\n";

      /// <summary>
      /// Gets the abus test configuration.
      /// </summary>
      public override Stream AbusTestConfiguration
      {
         get
         {
            // An Abus test configuration already present in the module options wins; the built-in
            // table is used only when the base returns null, encoded as ASCII so each character
            // becomes one byte of the stream.
            return base.AbusTestConfiguration ?? new MemoryStream(System.Text.Encoding.ASCII.GetBytes(DEFAULT_ABUS_TEST_CONFIGURATION));
         }
      }


      /// <summary>
      /// Pushes the back-plane drive flag straight to hardware instead of going through the
      /// pending-property path, so it takes effect even when apply mode is not Auto.
      /// </summary>
      private void SetDriveBackPlaneReference()
      {
         int lockHandle;

         // Spins without a timeout until the module lock is granted; if another holder never
         // releases it, this call never returns.
         do
         {
            lockHandle = AttemptModuleResourceLock();

            if (lockHandle == 0)
            {
               HiPerfTimer.BusyWait(0.001);
            }
         }
         while (lockHandle == 0);

         try
         {
            lock (HardwareResources)
            {
               // The same 0/1 value is written to the carrier drive field and to plug-in control
               // field 1, so both boards agree on whether the 10 MHz back-plane reference is
               // driven.
               int setting = mDriveBackPlaneReference ? 1 : 0;

               Reg.Control.Field(SlugCarrierControlBF.En10MhzBpDrive).Write(setting);
               Reg.PluginControl.Field(PluginCntrlBF.En10MhzToBP).Write(setting);

               // Bumping the transaction ID after the writes tells the background poll in this and
               // any other driver instance to re-read shared settings.
               IncrementTransactionID(lockHandle);
            }
         }
         finally
         {
            // UnlockModule decrements the nesting count and only clears the hardware lock once the
            // count reaches zero, so every successful attempt needs exactly one matching unlock.
            UnlockModule();
         }
      }

      /// <summary>Applies all register settings to hardware immediately, but does not change mSoftReg.
      /// <remarks>Used to update module with hard and soft setting changes when apply mode is not Auto.</remarks>
      /// </summary>
      /// <param name="ForceApply">True to always write settings to hardware, false to write only dirty settings.</param>
      public override void ApplyRegValuesToHw(bool ForceApply)
      {
         int lockHandle;

         // Same spin-until-locked pattern as SetDriveBackPlaneReference, with 1 ms busy waits
         // between tries.
         do
         {
            lockHandle = AttemptModuleResourceLock();

            if( lockHandle == 0 )
            {
               HiPerfTimer.BusyWait(0.001);
            }
         }
         while( lockHandle == 0 );

         try
         {
            lock( HardwareResources )
            {
               this.SoftwareTriggerIfPropertySet((DebugTrigger)DebugTriggerX.BeforeApplyRegValues);

               // ABus may still be null early in construction, so analog-bus settings are skipped
               // rather than applied.
               if( ABus != null )
               {
                  // Unless ForceApply is set, analog-bus registers are written only when one of
                  // them is dirty.
                  if( ForceApply || ABus.AnyRegSettingsDirty )
                  {
                     ABus.ApplyRegValuesToHw( ForceApply );
                  }
               }
               // The overload taking a driver and a register manager is a different method; this
               // call does not recurse into itself.
               ApplyRegValuesToHw( ActiveDriver, Reg, ForceApply );
               this.SoftwareTriggerIfPropertySet((DebugTrigger)DebugTriggerX.AfterApplyRegValues);

               // increment the transaction ID

               IncrementTransactionID(lockHandle);
            }
         }
         finally
         {
            // release the hardware lock

            UnlockModule();
         }
      }

      //---------------------------------------------------------------------------------------------

      /// <summary>
      /// Creates the LicenseProxy used for this instrument instance.
      /// </summary>
      protected override ILicenseProxy CreateLicenseProxy()
      {
         // Both paths hand back a license proxy; if construction throws, the error is logged and a
         // second attempt is made rather than returning null.
         try
         {
            return new MockLicenseProxy();
         }
         catch (Exception err)
         {
            base.ErrorLog.AddError(err);
            return new MockLicenseProxy();
         }
      }

      /// <summary>Creates the CoreCarrier object in the derived DriverService class constructor.</summary>
      protected override AbstractBoard CreateBoardCarrier()
      {
         // The carrier hardware-ID error bit is passed to the carrier factory, which reports a
         // board-revision mismatch through it.
         IBitField fieldCarBoardRev = Reg.Error.Field(CommonErrorBF.CarrierHdwIdError);

         string boardRevision = this.GetBoardTypeVersion(0);
         string fpgaVersion;
         if (boardRevision == "C01")
            fpgaVersion = "1.0.0.0";
         else
            fpgaVersion = "1.0.1.0";

         return CommonCarrier.CreateCarrier( this, fieldCarBoardRev, string.Format( "{0}_{1}_{2}", ModelNumber, boardRevision, fpgaVersion), BoardVersionFormats.Format2 );
      }

      /// <summary>Creates the CorePlugIn object in the derived DriverService class constructor.</summary>
      protected override AbstractBoard CreateBoardPlugIn(IBitField plugInJtagEnable, IBitField flashError, Reg32T<CommonPluginFlashCmdBF> flashCmdReg, Reg32 flashLockReg)
      {
         return base.CreateBoardPlugIn(plugInJtagEnable, flashError, flashCmdReg, flashLockReg, 
            string.Format("{0}_{1}_1.0.0.0", ModelNumber, this.GetBoardTypeVersion(1)), BoardVersionFormats.Format2);
      }

      /// <summary>
      /// Sets the instrument capability property.
      /// </summary>
      protected override void SetCapabilities()
      {
         mCapabilities.AddSupportInterface("IReference");
      }



      /// <summary>
      /// Gets the compatible fpga versions.
      /// </summary>
      /// <param name="boardType">Type of the board.</param>
      /// <returns></returns>
      public override string CompatibleFpgaVersions(int boardType)
      {
         switch( boardType )
         {
            case (int)BoardTypes.Carrier:
               return "<2.0.0.0";
            case (int)BoardTypes.PlugIn:
               return "<2.0.0.0";
            default:
               return base.CompatibleFpgaVersions(boardType);
         }
      }


      /// <summary>
      /// Gets the capability XML for this instrument.
      /// </summary>
      public override string InstrumentCapability
      {
         get
         {
            return mCapabilities.AsXml();
         }
      }

      /// <summary>
      /// Creates the file info for the carrier flash file system. This function must be implemented
      /// in derived classes to enable the carrier flash file system.
      /// </summary>
      protected override List<NonvolatileFileInfo> CreateCarrierFlashFileInfo()
      {
         return CommonCarrier.CreateCarrierFlashFileInfo( true );
      }




      /// <summary>
      /// Creates the device specific object that manages the secure settings data.
      /// </summary>
      protected override ISecureSettings CreateSecureSettings()
      {
         // Files 7 and 8 are read independently. A failed read is logged and leaves that buffer
         // null, so SecureSettings is built from whichever copies are readable.
         ICoreBoard carrier = GetBoard( CoreBoardIndex.Carrier );
         byte[] read1 = null, read2 = null;
         try
         {
            read1 = carrier.FileSystem.ReadFileAsBinary( 7 );
         }
         catch ( Exception err )
         {
            ErrorLog.AddError( err );
         }
         try
         {
            read2 = carrier.FileSystem.ReadFileAsBinary( 8 );
         }
         catch ( Exception err )
         {
            ErrorLog.AddError( err );
         }
         return new SecureSettings( read1, read2, carrier.BoardInfo.FlashID, new SecureSettings.NonvolatileWrite( SecureSettingsWriter ), ModelNumber, LicenseProxy, true );
      }

      /// <summary>
      /// Creates the recorder service driver for Fast Control Streaming.
      /// </summary>
      public override void CreateRecordingDriver(IRecordingDriver master)
      {
         RecordingDriver = ControlStreamSupport.CreateSlaveDriver(this, PxiSessions, new IRegDriver[] { RegDriver }, master);
      }


      public override void HardwareEventHandler(IInstrument instrument, IHardwareEventArgs args)
      {
         try
         {
            // Only core hardware event types are handled; events of any other type are ignored.
            if (args.Type is CoreHardwareEventTypes)
            {
               CoreHardwareEventTypes type = (CoreHardwareEventTypes)args.Type;

               switch (type)
               {
                  case CoreHardwareEventTypes.UnexpectedHardwareState:

                     #region Set an error if microsent output transitions to unlocked

                     // An unexpected hardware state is reported as a VCXO unlock. UnlockManager
                     // raises this event type when the reference loses lock.
                     StatusEvents.SetStatusEvent(ReferenceStatusEventBits.VcxoUnlocked);

                     #endregion

                     break;
                  case CoreHardwareEventTypes.SharedSettingChanged:
                     StatusEvents.SetStatusEvent(ReferenceStatusEventBits.SettingsChanged);
                     break;
               }
            }
         }
         catch (Exception err)
         {
            // The handler never lets an exception escape into the event source; failures are only
            // logged.
            ErrorLog.AddError(err);
         }
      }

      public override void Close()
      {
         // Close is idempotent once the object is disposed.
         if (mWasDisposed)
            return;

         // Routing is reset before the final Apply so that the disabled trigger state is written
         // to hardware. Any failure in either step is swallowed so that base.Close always runs.
         try
         {
            (this as ITriggerRouting).ResetRoute();
            
            if (RegManager != null)
            {
               // REM: There are Obscure cases where close gets called before the Reference Register
               // Manager is created. Closing before the register manager has a chance to be created
               // will cause a Null Reference exception. To avoid these obscure cases,
               // we just will not do a close.
               Apply();
            }
         }
         catch
         {
         }

         mUnlockManagerThread.Exit();
         mHwStatePollingThread.Exit();
         base.Close();
      }

      /// <summary>
      /// Creates the basic file system.
      /// </summary>
      private IFileSystem CreateBasicFileSystem()
      {
         Stream reader;
         Stream writer;
         // In simulation the basic file system is a single file under the user's application data
         // folder, and one stream serves as both reader and writer.
         if (IsSimulated)
         {
            var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Agilent\\Reference");
            System.IO.Directory.CreateDirectory(dir);
            reader = new FileStream(System.IO.Path.Combine(dir, "basic.bin"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);

            // REM: This means that when the fileSystem closes, it will close the reader stream twice.
            // This is acceptable because the filestream allows multiple closures.
            writer = reader;
         }
         else
         {
            // On hardware, separate read and write streams cover the same flash range: 32 blocks
            // starting at block 64.
            reader = new FlashStream(GetBoard(CoreBoardIndex.Carrier).Flash,
               (int)ReferenceFlashBlocks.BasicFileSystemBlock, (int)ReferenceFlashBlocks.BasicFileSystemSize, FileAccess.Read);
            writer = new FlashStream(GetBoard(CoreBoardIndex.Carrier).Flash,
               (int)ReferenceFlashBlocks.BasicFileSystemBlock, (int)ReferenceFlashBlocks.BasicFileSystemSize, FileAccess.Write);
         }
         // Capacity is block size times block count, 131072 * 32 = 4194304 bytes. The error log is
         // attached only when the ModuleDiagnostics option parses as true.
         return new BasicFileSystem(reader, writer, (int)ReferenceFlashBlocks.BasicFileSystemBlockSize * (int)ReferenceFlashBlocks.BasicFileSystemSize, Support.ParseBoolean(Service.GetValue("ModuleDiagnostics")) ? ErrorLog : null, true);
      }

      //---------------------------------------------------------------------------------------------

      #region Service Constructor - Do not modify!
      public ReferenceModule(IApiSession apiSession, string moduleName, int deviceID, ISession visaSession, IRegDriver regDriver, Dictionary<string, string> options)
          : base(apiSession, moduleName, deviceID, visaSession, regDriver, options)
      {
         // Every property starts out pending, so the first apply writes all of them.
         this.SetPropertyChangePending(PropertyChanged.All);
         RegManager = new Agilent.ModularInstruments.M9300.Registers.ReferenceReg(ModuleName, this);

         // The FPGA version sits in the upper 16 bits of the slot version register; for example,
         // 0x00520000 gives 0x0052.
         mFpgaVersion = (Reg.VersionSlot.Read() >> 16) & 0xFFFF;
         // Transactioning is enabled only for versions 0x0051 through 0x005F and for versions
         // above 0x00FF. Versions 0x0060 to 0x00FF, and anything below 0x0051, run with in-process
         // mock lock, heartbeat and transaction registers.
         if (mFpgaVersion >= MINIMUM_SUPPORTED_FPGA_VERSION)
         {
            // See Application Note 1382-04 section 4.2
            if (mFpgaVersion < MINIMUM_APEX_FPGA_VERSION || mFpgaVersion > MAXIMUM_APEX_FPGA_VERSION)
            {
               mTransactioningSupported = true;
            }
         }

         InstrumentTestManager tests = new InstrumentTestManager(this, ErrorLog);
         tests.Add(new InternalTest.Test(this, ErrorLog));
         TestManager = tests;

         ABus = new ReferenceABus(this, Reg.PluginControl.Field(PluginCntrlBF.ABusSel), Reg.PluginControl);
         CoreEvents = new ReferenceEvents(this, Reg.Error, Reg.ErrorMask);
         OutputPorts = Enumerable.Range(0, 5).Select(i => new ClockOutputPort((_100MhzOutput)(1 << i), "100MHzOut" + (i + 1), 100e6, Is100MhzOutputEnabled, Enable100MhzOutput)).ToArray();
         // Front-panel triggers Trig1-Trig4, then the PXI triggers PXI-Trig0-PXI-Trig7.
         CoreTrigger[] triggers = Enumerable.Range(0, 12).Select(i => i < 4 ?
            new CoreTrigger("Trig" + (i + 1), "FrontPanelTrigger", (LogicalTrigger)i) :
            new CoreTrigger("PXI-Trig" + (i - 4), "PxiTrigger", (LogicalTrigger)i)).ToArray();
         InputTriggers = triggers;
         OutputTriggers = triggers;
         if (IsSimulated)
         {
            Session.Simulation = new ReferenceHardwareSimulation(Session, ModelNumber);
         }
         HardwareEvent += HardwareEventHandler;

         // Construction is marked unfinished here; Initialize checks this flag to decide whether
         // to run the power-on test.
         base.IsFinishedConstruction = false;

         mUnlockManagerThread = new ThreadWrapper(UnlockManager);
         mHwStatePollingThread = new ThreadWrapper(HwStatePoll);
         mUnlockManagerThread.Start();
         mHwStatePollingThread.Start();
      }
      #endregion

      //--------------------------------------------------------------------------------------------

      #region Driver implementation
      //--------------------------------------------------------------------------------------------

      #region 100 MHz Slug Output


      private const int POLLING_INTERVAL = 1000;
      /// <summary>
      /// Configure the 100 MHz outputs
      /// </summary>
      /// <param name="whichOne"></param>
      /// <param name="enabled"></param>
      private void Enable100MhzOutput(_100MhzOutput whichOne, bool enabled)
      {
         // Only the requested bit is changed, so setting one output leaves the other four flag
         // bits as they were.
         _100MhzOutput currentState = m100MhzOutputsEnabled;
         if (enabled)
            currentState = currentState | whichOne;
         else
            currentState = currentState & ~whichOne;
         // Only an actual change in the flag set marks _100MhzOutputs pending.
         SetIfPropertyChanged( ref m100MhzOutputsEnabled, currentState, PropertyChanged._100MhzOutputs );
      }

      /// <summary>
      /// Gets whether a given 100 MHz slug ouput is enabled.
      /// </summary>
      /// <param name="whichOne">Which 100 MHz output to check.</param>
      /// <returns>True if the output is enabled.</returns>
      private bool Is100MhzOutputEnabled(_100MhzOutput whichOne)
      {
         return (m100MhzOutputsEnabled & (whichOne)) != 0;
      }

      #endregion

      #region Reference Internals

      /// <summary>
      /// This version number represents the code base change that added transactioning support to the Reference module.
      /// Lower version numbers must use the M9300_CRS_v2.0 instrument class to remain compatible.
      /// </summary>
      private const int MINIMUM_SUPPORTED_FPGA_VERSION = 0x0051;

      /// <summary>
      /// APEX platform carrier FPGA versions start at 2.0.0.0
      /// </summary>
      private const int MINIMUM_APEX_FPGA_VERSION = 0x0060;

      /// <summary>
      /// APEX platform carrier FPGA versions end at 255
      /// </summary>
      private const int MAXIMUM_APEX_FPGA_VERSION = 0x00FF;

      /// <summary>
      /// This counter is shared by all instances in the process; only its low 3 bits go into an
      /// instance ID, so IDs repeat after eight instances.
      /// </summary>
      private static int mInstanceCounter = 0;
      private int? mInstanceId = null;

      internal Agilent.PXIeRf.Source.ReferenceCal Cal { get; set; }

      internal Agilent.ModularInstruments.M9300.Registers.ReferenceReg Reg
      {
         get
         {
            return (Agilent.ModularInstruments.M9300.Registers.ReferenceReg)CommonReg;
         }
      }

      internal ReferenceABus ABus
      {
         get
         {
            return (ReferenceABus)mABus;
         }
         set
         {
            mABus = value;
         }
      }

      private ThreadWrapper mUnlockManagerThread = null;
      private ThreadWrapper mHwStatePollingThread = null;

      private bool mEnableTimeoutException = true;
      private bool mLastExtRefPresentState;
      /// <summary>
      /// The external reference may be 1 MHz to 110 MHz.
      /// </summary>
      private readonly PropertyLimits<double> mLimitsRefFrequencyHz = new PropertyLimits<double>(1e6, 110e6);
      /// <summary>
      /// A single TimeShift call is limited to ±100 ns.
      /// </summary>
      private readonly PropertyLimits<double> mLimitsTimeShiftSec = new PropertyLimits<double>(-1 * 1e-7, 1e-7);

      private int mLockCounter;
      private readonly object mLockCounterLock = new object();
      private readonly int mFpgaVersion;
      private readonly bool mTransactioningSupported;

      /// <summary>
      /// The mock lock register is only used when transactioning is NOT supported
      /// </summary>
      private int mMockLockReg = 0;
      private int mMockHeartbeatReg = 0;
      private int mMockTransactionIDReg = 0;

      internal _100MhzOutput m100MhzOutputsEnabled;
      internal bool m100MhzBpOutputEnabled;
      internal bool m10MhzOutputEnabled;
      internal bool mOcxoOutputEnabled;
      internal bool mDriveBackPlaneReference;
      private double mExtRefFreq = 10e6;
      /// <summary>
      /// Starts as true, so the module counts as locked until hardware or the unlock manager
      /// reports otherwise.
      /// </summary>
      private bool mWasLocked = true;

      public CalDataManager CalData
      {
         get;
         private set;
      }
      #endregion

      public new ReferenceEvents Events
      {
         get
         {
            return base.CoreEvents as ReferenceEvents;
         }
      }

      #region 100 MHz Slug Outputs
      public bool Enable100MhzOutput1
      {
         get
         {
            return Is100MhzOutputEnabled(_100MhzOutput.One);
         }
         set
         {
            Enable100MhzOutput(_100MhzOutput.One, value);
         }
      }

      public bool Enable100MhzOutput2
      {
         get
         {
            return Is100MhzOutputEnabled(_100MhzOutput.Two);
         }
         set
         {
            Enable100MhzOutput(_100MhzOutput.Two, value);
         }
      }

      public bool Enable100MhzOutput3
      {
         get
         {
            return Is100MhzOutputEnabled(_100MhzOutput.Three);
         }
         set
         {
            Enable100MhzOutput(_100MhzOutput.Three, value);
         }
      }

      public bool Enable100MhzOutput4
      {
         get
         {
            return Is100MhzOutputEnabled(_100MhzOutput.Four);
         }
         set
         {
            Enable100MhzOutput(_100MhzOutput.Four, value);
         }
      }

      public bool Enable100MhzOutput5
      {
         get
         {
            return Is100MhzOutputEnabled(_100MhzOutput.Five);
         }
         set
         {
            Enable100MhzOutput(_100MhzOutput.Five, value);
         }
      }

      public bool Out100MhzBpEnable
      {
         get
         {
            return m100MhzBpOutputEnabled;
         }
         set
         {
            SetIfPropertyChanged( ref m100MhzBpOutputEnabled, value, PropertyChanged._100MhzBpOutput );
         }
      }

      public bool Out10MHzEnable
      {
         get
         {
            return m10MhzOutputEnabled;
         }
         set
         {
            SetIfPropertyChanged( ref m10MhzOutputEnabled, value, PropertyChanged._10MhzOutput );
         }
      }

      public bool OutOcxoEnable
      {
         get
         {
            return mOcxoOutputEnabled;
         }
         set
         {
            SetIfPropertyChanged( ref mOcxoOutputEnabled, value, PropertyChanged._OcxoOutput );
         }
      }

      public bool UsingExtRef { get; internal set; }

      public bool ExtRefPresent
      {
         get
         {
            // Any non-zero value in the status field counts as present.
            return Convert.ToBoolean(Reg.Status.Field(PluginCarrierStatusBF.ExtRefPresent).Read());
         }
      }

      public double RefFrequency { get; internal set; }

      #endregion

      /// <summary>
      /// Allows overriding the normal driver behavior of re-initializing instrument hardware only during the 
      /// initial instance creation process. Note that when not initializing the hardware, what if any settings
      /// should be applied after driver start is module specific.
      /// - Forcing initialization overwrites the existing configuration and slot specific calibration
      /// - Skipping initialization during driver initialization delegates all configuration and calibration to 
      /// whatever process keeps the instrument configured
      /// </summary>

      public override void Initialize()
      {
         // IgnoreSharedState forces a full hardware initialization even when another process
         // already initialized the module.
         bool force = GetBooleanValue("IgnoreSharedState", false);
         Initialize(force);
      }

      public void Initialize(bool force)
      {
         // The flag is captured before FinishConstruction so that the power-on test runs only on
         // the first Initialize after construction.
         bool runPowerOnTest = !IsFinishedConstruction;

         if (!force)
         {
            // 0x9300 in the carrier IsInitialized register marks hardware that has already been
            // initialized. The control reads here pull the current hardware state into the
            // register cache before FinishConstruction loads registers.
            if (Reg.GetRegForCarrier(PluginCarrierReg.IsInitialized).Read() == 0x9300)
            {
               Reg.Control.Read();
               Reg.PluginControl.Read();
            }
         }

         // Must call FinishConstruction for all fpga registers to be correctly loaded.
         FinishConstruction();
         if (Cal == null)
         {
            Cal = new ReferenceCal(this, IsSimulated);
         }

         // The lock attempt may fail here; a full initialization then clears the lock outright and
         // takes it. The read-only branch continues without it, and the finally block unlocks
         // only when a handle was taken.
         int lockHandle = AttemptModuleResourceLock();
         try
         {
            if (force || Reg.GetRegForCarrier(PluginCarrierReg.IsInitialized).Read() != 0x9300) // Hardware implementation defined PON constant 0x9300
            {
               if (lockHandle == 0)
               {
                  ResetModuleResourceLock();
                  // The handle from this retry is kept for the finally block; initialization goes
                  // ahead regardless.
                  lockHandle = AttemptModuleResourceLock();
               }

               // Timeout exceptions can be triggered by exceptions during the UnlockManager thread.
               mEnableTimeoutException = false;

               try
               {
                  CommonReg.Command.Field(CommonCommandBF.Initialize).Write(1);
                  CommonReg.IntGPIntPending.Write(-1);
                  InitializeHardware();
                  ExtendedInitializeHardware();
               }
               catch (Exception err)
               {
                  // Errors are logged rather than rethrown, so the IsInitialized marker is written
                  // even after a failed hardware initialization.
                  ErrorLog.AddError( err );
               }

               mEnableTimeoutException = true;

               Reg.GetRegForCarrier(PluginCarrierReg.IsInitialized).Write(0x9300);
            }
            else
            {
               // Just get slot specific settings from the module.

               CommonReg.RefreshAllRegs();
               // When attaching to a module that is already initialized, the driver's cached state
               // is rebuilt from register values instead of being written. OCXO output is enabled
               // when field 17 reads 0, which is inverted compared with the other flags.
               m100MhzBpOutputEnabled = Reg.Control.Field(SlugCarrierControlBF.En100MhzBPOut).Value != 0;
               m10MhzOutputEnabled = Reg.PluginControl.Field(PluginCntrlBF.En10MhzToFP).Value != 0;
               mOcxoOutputEnabled = Reg.PluginControl.Field(PluginCntrlBF.OcxoOutOff).Value == 0;
               mDriveBackPlaneReference = Reg.Control.Field(SlugCarrierControlBF.En10MhzBpDrive).Value != 0;
               m100MhzOutputsEnabled = (_100MhzOutput)Reg.PluginControl.Field(PluginCntrlBF.En100MhzOutAll).Value;
               // Reference mux value 2 selects the external reference, matching what ConfigurePLL
               // writes.
               UsingExtRef = Reg.PluginControl.Field(PluginCntrlBF.RefSelect).Value == 2;
               if (UsingExtRef)
               {
                  // Reconstructs the frequency from the divider and the 57-bit fractional period.
                  // 1.44115e18 is 2^57 * 10, so f = (n+1) * 1e8 * 2^57 / period. For example, a 10
                  // MHz reference with n = 0 has period 10 * 2^57 and gives 10 MHz back.
                  RefFrequency = (Reg.PluginControl.Field(PluginCntrlBF.RefDiv).Value + 1) * 10.0e6 * (1.4411518807585587e18 / (ulong)Reg.RefPllRefPeriod.Value);
                  mExtRefFreq = RefFrequency;
               }
               else
               {
                  RefFrequency = 10e6; //Hz
               }

            }
            // Writing Locked also updates WasLocked, and with it PllStatus, and sets the front
            // panel LED green or red.
            Locked = IsReferenceAvailable && IsVcxoLocked && WasLocked;
         }
         finally
         {
            if (lockHandle != 0)
               UnlockModule();
         }

         // The SkipPonTests option can suppress the test on first initialization.
         if (runPowerOnTest && !GetBooleanValue("SkipPonTests", false))
         {
            PowerOnTest();
         }
      }

      public bool DriveBackPlaneReference
      {
         get
         {
            return mDriveBackPlaneReference;
         }
         set
         {
            // The field is set first because SetDriveBackPlaneReference reads it to decide what to
            // write.
            mDriveBackPlaneReference = value;
            SetDriveBackPlaneReference();
         }
      }


      public void SendCommand(Commands cmd)
      {
         base.SendCommand( ( int )cmd );
      }

      #region Validation and Apply stuff

      /// <summary>Used to make sure that properties that don't have relationships to other properties are correct.
      /// <remarks>Called at the end of ValidateBeforeApply()</remarks>
      /// </summary>
      public override void Validate()
      {
         ValidateTriggerRouting();
      }

      /// <summary>Used to set up reg fields that could be - but don't have to be - source regs, for #ABus propertie(s).
      /// <remarks>Called at the end of ApplyReady().</remarks>
      /// </summary>
      public override void BeforeApply()
      {
         base.BeforeApply();
         ApplyTriggerRouting();
      }

      #endregion

      //--------------------------------------------------------------------------------------------

      #region Driver specific stuff

      public void SetExternalReference(bool enable, double frequency)
      {
         ConfigurePLL(enable, frequency);
      }

      public void TimeShift(double time)
      {
         mLimitsTimeShiftSec.CheckValidity(time, "TimeShift", ErrorLog);

         int refTimeBumpValue;
         // Each register write moves time by at most 5 ns, so larger shifts are sent as repeated
         // full-scale bumps. For example, 12 ns becomes two 5 ns bumps followed by a 2 ns
         // remainder.
         while (Math.Abs(time) >= 5e-9)
         {
            if (Math.Sign(time) == 1)
            {
               refTimeBumpValue = int.MaxValue;
            }
            else
            {
               refTimeBumpValue = int.MinValue;
            }
            Reg.RefTimeBump.Write(refTimeBumpValue);
            // Each pass moves the remaining time 5 ns toward zero, so the loop exits once less
            // than 5 ns is left.
            time -= Math.Sign(time) * 5e-9;
         }

         // remaining time bump seconds into lsbs
         refTimeBumpValue = (int)((time / 10e-9) * Math.Pow(2.0, 32.0));
         Reg.RefTimeBump.Write(refTimeBumpValue);
      }

      /// <summary>
      /// This polling method measures frequency difference between the external reference and the expected value.
      /// </summary>
      /// <returns>The difference between the externel reference and excpected value in Hz</returns>
      public double MeasureExtRefFrequency()
      {
         return MeasureExtRefFrequency(100.0);
      }

      /// <summary>
      /// Measures the difference between the pll reference frequency and the target reference frequency.
      /// </summary>
      /// <returns>The difference between the targetted reference frequency and the actual PLL reference.</returns>
      public double MeasureExtRefFrequency(double resolution)
      {
         double extRefFrequencyHz = double.NaN;
         if (ExtRefPresent)
         {
            // The gate interval is counted in 100 ns ticks. With resolution 100 Hz the interval is
            // 2 / 1e-5 - 1 = 199999, which is a 20 ms gate.
            int refCountInterval = (int)Math.Round(2 / (resolution * 1e-7)) - 1;
            double sampleTime = 1e-7 * (refCountInterval + 1);

            Reg.RefCountInterval.Write(refCountInterval);

            Reg.RefExtRefCount.Write(1); // start counter

            // The wait is 1.2 times the gate time, so the counter has finished before it is read;
            // 20 ms of gate gives a 24 ms sleep.
            System.Threading.Thread.Sleep((int)Math.Ceiling(1.2 * sampleTime * 1000));

            CommonReg.RefreshPlugInRegs(); // stop counter
            // The result is counts divided by gate seconds. NaN comes back whenever no external
            // reference is detected.
            extRefFrequencyHz = (Reg.RefExtRefCount.Read() / sampleTime);
         }
         return extRefFrequencyHz;
      }
      #endregion

      #region Register manager properties, constructor, and core methods

      /// <summary>Applies all register properties and sets register write settings when apply mode is AUTO.
      /// <remarks>Used to update module with hard and soft setting changes when apply mode is not Auto.</remarks>
      /// </summary>
      public override void UpdateRegValues(bool ForceApply)
      {
         this.SoftwareTriggerIfPropertySet((DebugTrigger)DebugTriggerX.BeforeUpdateRegValues);

         // The non-short-circuit | still reads AnyPropertyChangePending when ForceApply is set;
         // the two tests are combined with OR either way.
         if( ABus.AnyPropertyChangePending | ForceApply )
         {
            ABus.UpdateRegValues( ForceApply );
         }
         if( AnyPropertyChangePending_CommonProperties | ForceApply )
         {
            UpdateRegValues_CommomProperties( ForceApply );
         }

         // Forcing marks every property pending, so every block below writes its value to a
         // register.
         if( ForceApply )
            this.SetPropertyChangePending(PropertyChanged.All);

         if (this.PropertyChangePending(PropertyChanged._100MhzOutputs))
         {
            Reg.PluginControl.Field(PluginCntrlBF.En100MhzOutAll).Value = (int)m100MhzOutputsEnabled;
            this.ClearPropertyChangePending(PropertyChanged._100MhzOutputs);
         }

         if (this.PropertyChangePending(PropertyChanged._OcxoOutput))
         {
            // OCXO enable is written inverted: 0 enables the output and 1 disables it.
            Reg.PluginControl.Field(PluginCntrlBF.OcxoOutOff).Value = mOcxoOutputEnabled ? 0 : 1;
            this.ClearPropertyChangePending(PropertyChanged._OcxoOutput);
         }

         if (this.PropertyChangePending(PropertyChanged._10MhzOutput))
         {
            Reg.PluginControl.Field(PluginCntrlBF.En10MhzToFP).Value = m10MhzOutputEnabled ? 1 : 0;
            this.ClearPropertyChangePending(PropertyChanged._10MhzOutput);
         }

         if (this.PropertyChangePending(PropertyChanged._100MhzBpOutput))
         {
            Reg.Control.Field(SlugCarrierControlBF.En100MhzBPOut).Value = m100MhzBpOutputEnabled ? 1 : 0;
            this.ClearPropertyChangePending(PropertyChanged._100MhzBpOutput);
         }
         this.SoftwareTriggerIfPropertySet((DebugTrigger)DebugTriggerX.AfterUpdateRegValues);
      }


      public override ModuleErrors ValidateModule( ModuleErrors throwExceptionOn )
      {
         return base.ValidateModule( ModuleNameDeviceID.M9300A, throwExceptionOn );
      }

      /// <summary>
      /// Checks whether pending properties have been changed, but not applied.
      /// Useful when in manual mode (ApplyMode.None).
      /// </summary>
      public override bool AnyPropertyChangePending
      {
         get
         {
            // && binds tighter than ||, so a null ABus counts as having no pending change.
            return base.AnyPropertyChangePending || ABus != null && ABus.AnyPropertyChangePending;
         }
      }

      /// <summary>Runs any required alignment as part of overall system alignment.</summary> 
      /// <param name="resources">Not used - required for IAlignable interface.</param>
      /// <param name="setup">Not used - required for IAlignable interface.</param> 
      public override void RunAlignment(object resources, int setup)
      {
         Cal.RunAlignment((resources as CalibrationManager), setup);
      }

      #region Module Methods

      protected override IBitField LedStatusBitField
      {
         get
         {
            return Reg.Control.Field( SlugCarrierControlBF.LedStatus );
         }
      }

      public override void InitializeHardware()
      {
         // User programmatic lock, must unlock in finally block
         AttemptModuleResourceLock();
         try
         {
            // The plug-in command pulse is followed by a 10 µs settle before plug-in registers are
            // refreshed.
            Reg.PluginCmd.Field(0u).Write(1);
            HiPerfTimer.BusyWait(10.0e-6);

            CommonReg.RefreshPlugInRegs();
            // A non-zero plug-in error register is cleared by writing all ones.
            if (Reg.PluginError.Read() != 0)
            {
               // Clear any/all error that we can.

               Reg.PluginError.Write(~0);
            }

            Reset(true);
            // Defaults are set through the properties, so each one is marked pending and the Apply
            // below writes it.
            OutOcxoEnable = false;

            // Configure Spare  Outputs
            Out100MhzBpEnable = false;
            Enable100MhzOutput1 = true;
            Enable100MhzOutput2 = true;
            Enable100MhzOutput3 = true;
            Enable100MhzOutput4 = true;
            Enable100MhzOutput5 = true;
            Out10MHzEnable = true;

            // ForceInitializeHardware defaults to true, so every register is written and not only
            // dirty ones.
            Apply(GetBooleanValue("ForceInitializeHardware", true));

            // The reference is locked to the internal oscillator after the register defaults are
            // in place.
            ConfigurePLL(false, 0.0);

            // PllStatus marks a successful initialization; any failure clears it before the
            // exception is rethrown.
            Reg.PllStatus.Write(1);
         }
         catch
         {
            Reg.PllStatus.Write(0);
            throw;
         }
         finally
         {
            UnlockModule();
         }
      }

      /// <summary>Sets the module specific register values so soft reset does not overwrite.
      /// <remarks>Called by apply when device is first opened.</remarks>
      /// </summary>
      public override void ResetDefaultRegValues()
      {
         // Reset Derivative-Driver Common carrier registers
         ResetCommonRegs();

         // Reset carrier registers
         ResetCommonCarrierRegs( );
         // Powercontrol registers
         Reg.PwrCntrl.Field( CommonPwrCntrlBF.Vcc5VOutFpEn ).Value = 1;
         Reg.PwrCntrl.Field( CommonPwrCntrlBF.Vcc3_3VOutEn ).Value = 1;
         // Reference control registers
         Reg.RefAdj.Value = Cal.OcxoCal.Query( );
         Reg.PllGain.Value = Cal.PllGainCal.Query( ).narrowBandPllGain;
         Reg.TankTrim.Value = Cal.TankTrimCal.Query( );
         Reg.PluginControl.Field(PluginCntrlBF.ABusSel).Value = 9; // Fixed value that the programming manual says must be set.
         Reg.PluginControl.Field(PluginCntrlBF.LedRed).Value = 0;
         Reg.PluginControl.Field(PluginCntrlBF.LedGreen).Value = 1;
         Reg.PluginControl.Field(PluginCntrlBF.PllMode).Value = (int)ReferencePllModes.NormalOperation; // narrow bandwidth mode
         Reg.PluginControl.Field(PluginCntrlBF.PllEnable).Value = 1;
         Reg.PluginControl.Field(PluginCntrlBF.RefTuneFilt).Value = 1;
         Reg.PluginControl.Field(PluginCntrlBF.OcxoEnable).Value = 1;
      }

      public override void ResetProperties()
      {
         base.ResetProperties();

         (this as ITriggerRouting).ResetRoute();
         ResetCommonProperties();

         foreach (var outputPort in OutputPorts)
         {
            // All clock output ports are enabled by a property reset.
            outputPort.OutputEnabled = true;
         }
         Out10MHzEnable = true;
         Out100MhzBpEnable = false;
         // Through its setter this writes to hardware immediately and takes the module lock.
         DriveBackPlaneReference = true;

      }

      void ConfigurePLL(bool useExtRef, double frequency)
      {
         // If the module lock cannot be taken, the method does nothing and throws nothing.
         if (AttemptModuleResourceLock() != 0)
         {
            try
            {
               int refMuxControl = 5;  //Internal Narrowband
               RefFrequency = 10e6; //Hz

               int refCount = 0;
               double dividedRefFrequency = 10.0e6;
               // The fractional period has 57 fraction bits: 2^57 * (100 MHz / 10 MHz) = 10 * 2^57
               // = 0x1400000000000000.
               UInt64 refPllRefPeriodClks = 0x1400000000000000;  // 2^57 * 100 MHz / 10 MHz
               int pllWideBandGain = Cal.PllGainCal.Query().wideBandPllGain;
               int pllNarrowBandGain = Cal.PllGainCal.Query().narrowBandPllGain;
               List<double> lockVoltages = new List<double>();

               //read muat tune voltage since reference PLL is locked condition
               if (Reg.Status.Field(PluginCarrierStatusBF.VcxoUnlocked).Read() == 0)
               {
                  // When the loop is already locked, one tune-voltage reading fills all ten slots
                  // of the stability window. A loop that is already steady can then pass the
                  // narrowband delta test without waiting for ten fresh samples.
                  var result = MeasureABus("_100MhzMuatTuneVoltDiv3", 800, 1, 0, 2);
                  for (int i = 0; i < 10; ++i)
                     lockVoltages.Add(result[1]);
                  mLogger.LogAppend(new LoggingEvent(LogLevel.Info, string.Format("ConfigurePLL Initial _100MhzMuatTuneVoltDiv3 {0:f3}", result[1])));
               }

               UsingExtRef = useExtRef;
               if (useExtRef)
               {
                  refMuxControl = 2; //External reference
                  // The sign is dropped before the range check, so -10e6 is accepted as 10 MHz.
                  frequency = Math.Abs(frequency); //Frequency should never be negative
                  mLimitsRefFrequencyHz.CheckValidity(frequency, "Reference Frequency", ErrorLog);
                  RefFrequency = frequency;
                  mExtRefFreq = frequency;
                  // The divider keeps the divided reference at or below 10 MHz. For example, 25
                  // MHz gives refCount 2 and 8.33 MHz after division, and 10 MHz gives refCount 0.
                  refCount = (int)Math.Ceiling(frequency / 10.0e6) - 1; // Ensure count is at least 1.
                  dividedRefFrequency = frequency / (refCount + 1);
                  // We use 57 bits for the fractional _part as noted in the reg manual. This lets us round up 
                  // to a fraction whose reciprocal is the reference frequency
                  // (because the smallest fractional steps for up to 57 fraction bits are > 1/refFreq)
                  // The benefit is that we have two sources of looking at frequency - the measured with a count, 
                  // and the fraction as computed HERE that must equal each other (assuming the count ISR provided us enough samples, etc...).
                  // This let's us sniff for a sample rate issue easily.
                  refPllRefPeriodClks =
                     Convert.ToUInt64(Math.Round(Math.Pow(2.0, 57) * (100e6 * (double)(refCount + 1) / frequency)));

                  // Gains are rescaled from their 10 MHz calibration to the divided reference
                  // frequency.
                  pllWideBandGain = ComputePllGainDAC(dividedRefFrequency, true);
                  pllNarrowBandGain = ComputePllGainDAC(dividedRefFrequency, false);
               }

               Reg.PluginControl.Field(PluginCntrlBF.RefSelect).Value = refMuxControl;
               Reg.PluginControl.Field(PluginCntrlBF.RefDiv).Value = refCount;
               // The loop first acquires lock in wide bandwidth, written as 4 here, and later
               // narrows to 8.
               Reg.PluginControl.Field(PluginCntrlBF.PllMode).Value = (int)ReferencePllModes.WideBandwidth;

               // Plug-in control field 0 is held at 0 during relock and set back to 1 once the
               // loop has finished.
               Reg.PluginControl.Field(PluginCntrlBF.FreqDetOff).Write(0);
               Reg.RefPllRefPeriod.Write((long)refPllRefPeriodClks);

               Reg.PllGain.Write(pllWideBandGain);

               // Inform ModuleLocker we are in this region
               RelockInProgress();
               // The result is true for slug FPGA versions above 25; only those builds run the
               // lock-verification loops and the timeout. Older builds make one pass through each
               // loop after a fixed 1 s wait.
               bool runLockChecks = CommonReg.SlugFpgaVersion.Read() > 25;
               HiPerfTimer.BusyWait(runLockChecks ? 0.1 : 1);

               Stopwatch watch = new Stopwatch();
               Stopwatch lockTime = new Stopwatch();

               // Measure the ext reference frequency the MCU 12 bit counter says it has and check whether it is outside 250 Hz of falling in "In a lock range of 1 kHz" on set
               bool checkExtFreqMeasurements = false, didBrieflyLoseLock = false, LostLock = false;
               if (useExtRef)
               {
                  double extFreq = MeasureExtRefFrequency(250);
                  // A measured frequency 250 Hz or more away from the target keeps the lock loops
                  // retrying.
                  checkExtFreqMeasurements = Math.Abs(extFreq - RefFrequency) >= 250;
                  mLogger.LogAppend(new LoggingEvent(LogLevel.Info, string.Format("ConfigurePLL Initial MeasureExtRefFrequency =  {0} MHz", extFreq / 1e6)));
               }
               watch.Start();
               lockTime.Start();

               do
               {
                  // Inform ModuleLocker we are in this region
                  RelockInProgress();

                  // Writing 1 clears the latched unlock event, so the following read reports only
                  // unlocks that happen during this pass.
                  Reg.Event.Field(PluginCarrierEventBF.VcxoUnlocked).Write(1);
                  if (checkExtFreqMeasurements)
                  {
                     var extFreq = MeasureExtRefFrequency(250);
                     checkExtFreqMeasurements = Math.Abs(extFreq - RefFrequency) >= 250; // outside 250 Hz of falling in "In a lock range of 1 kHz" on set
                     mLogger.LogAppend(new LoggingEvent(LogLevel.Info, string.Format("ConfigurePLL Wideband: MeasureExtRefFrequency =  {0} MHz", extFreq / 1e6)));
                  }
                  var v = MeasureABus("_100MhzMuatTuneVoltDiv3", 800, 1, 0, 2);
                  LostLock = (Reg.Event.Field(PluginCarrierEventBF.VcxoUnlocked).Read() == 1);
                  didBrieflyLoseLock = Reg.Status.Field(PluginCarrierStatusBF.VcxoUnlocked).Read() == 1;
                  if (LostLock || didBrieflyLoseLock || checkExtFreqMeasurements)
                     lockTime.Restart();
                  mLogger.LogAppend(new LoggingEvent(LogLevel.Info, string.Format("ConfigurePLL Wideband: VcxoUnlocked {0}, Locked duration {1} ms, _100MhzMuatTuneVoltDiv3 {2:f3}", didBrieflyLoseLock, lockTime.ElapsedMilliseconds, v[1])));
               } while (watch.ElapsedMilliseconds <= 2000 && runLockChecks && (checkExtFreqMeasurements || LostLock || didBrieflyLoseLock || lockTime.ElapsedMilliseconds < 50));

               // Set the value below that we'll be in after we lock in broadband mode

               Reg.PllGain.Write(pllNarrowBandGain);
               Reg.PluginControl.Field(PluginCntrlBF.PllMode).Write((int)ReferencePllModes.NormalOperation);

               do
               {
                  RelockInProgress();

                  Reg.Event.Field(PluginCarrierEventBF.VcxoUnlocked).Write(1);

                  Thread.Sleep(10);

                  if (checkExtFreqMeasurements)
                  {
                     // The 12 bit counter should always fall in "In a lock range of 1 kHz" on set
                     double extFreq = MeasureExtRefFrequency(250);
                     checkExtFreqMeasurements = Math.Abs(extFreq - RefFrequency) >= 250; // outside 250 Hz of falling in "In a lock range of 1 kHz" on set
                     mLogger.LogAppend(new LoggingEvent(LogLevel.Info, string.Format("ConfigurePLL Narrowband: MeasureExtRefFrequency =  {0} MHz", extFreq / 1e6)));
                  }

                  var v = MeasureABus("_100MhzMuatTuneVoltDiv3", 800, 1, 0, 2);
                  // The last ten tune-voltage readings form a sliding window, with the oldest
                  // dropped first.
                  lockVoltages.Add(v[1]);

                  // The MUAT 100 MHz PLL should not be changing its value much
                  if (lockVoltages.Count > 10)
                  {
                     lockVoltages.RemoveAt(0);
                  }

                  LostLock = Reg.Event.Field(PluginCarrierEventBF.VcxoUnlocked).Read() == 1;
                  didBrieflyLoseLock = Reg.Status.Field(PluginCarrierStatusBF.VcxoUnlocked).Read() == 1;
                  if (LostLock || didBrieflyLoseLock)
                     lockTime.Restart();
                  mLogger.LogAppend(new LoggingEvent(LogLevel.Info, string.Format("ConfigurePLL Narrowband: VcxoUnlocked {0}, Locked duration {1} ms, _100MhzMuatTuneVoltDiv3 {2:f3}", didBrieflyLoseLock, lockTime.ElapsedMilliseconds, v[1])));

                  // A large delta would indicate its hunting for the right DAC level.
               } while (watch.ElapsedMilliseconds <= 2000 && runLockChecks &&
                  (checkExtFreqMeasurements || LostLock || didBrieflyLoseLock || lockTime.ElapsedMilliseconds < 50 || lockVoltages.Count < 10 || Math.Abs(lockVoltages[9] - lockVoltages[0]) > 0.05));

               // Mark that we are no longer trying to relock the pll.

               Reg.PluginControl.Field(PluginCntrlBF.FreqDetOff).Write(1);
               double elapsed = watch.Elapsed.TotalSeconds;

               // The transaction ID is bumped so that other instances re-read the new PLL
               // settings.
               AfterConfigurePLL();

               // After a timeout the PLL settings stay written and field 0 is restored before the
               // throw. No exception is thrown during initialization or on older FPGA builds.
               if (mEnableTimeoutException && runLockChecks && (checkExtFreqMeasurements || LostLock || didBrieflyLoseLock))
               {
                  throw new TimeoutException(string.Format("Reference PLL could not re-establish lock. Timeout after {0:0.0} seconds.", elapsed));
               }
            }
            finally
            {
               UnlockModule();
            }
         }
      }

      /// <summary>
      /// Compute the pllGain for the required frequency.
      /// </summary>
      /// <param name="freq">The required frequency of the system reference</param>
      /// <param name="wideBw">True = wide bandwidth. False = narrow bandwidth.</param>
      private int ComputePllGainDAC(double freq, bool wideBw)
      {
         int pllGain = wideBw ? Cal.PllGainCal.Query().wideBandPllGain : Cal.PllGainCal.Query().narrowBandPllGain;
         // The gain is treated as a fraction g/(256-g), scaled by 10 MHz / freq, and converted
         // back. For example, g = 128 at 5 MHz gives a ratio of 2 and a new gain of round(256 *
         // 2/3) = 171.
         double ratio = (double)pllGain / (256 - pllGain);
         ratio *= 10e6 / freq;
         pllGain = (int)Math.Round(256 * ratio / (1 + ratio));
         return pllGain;
      }

      #endregion Module Methods

      #endregion

      #endregion

      public IClockOutputPort[] OutputPorts
      {
         get;
         private set;
      }
      public IOutputTrigger[] OutputTriggers
      {
         get;
         private set;
      }
      public IInputTrigger[] InputTriggers
      {
         get;
         private set;
      }

      /// <summary>
      /// These are bit flags for pending-property tracking; All sets every bit.
      /// </summary>
      private enum PropertyChanged : uint
      {
         None = 0,
         _100MhzOutputs = 1,
         _10MhzOutput = 2,
         _OcxoOutput = 4,
         _100MhzBpOutput = 8,
         TriggerRouting = 16,
         All = 0xFFFFFFFF,
      }

      private enum ReferenceFlashBlocks : int
      {
         BasicFileSystemBlockSize = 131072,
         BasicFileSystemBlock = 64,
         BasicFileSystemSize = 32,
      }

      /// <summary>
      /// One bit per slug 100 MHz output; this value is stored whole in plug-in control field 9.
      /// </summary>
      [Flags]
      internal enum _100MhzOutput : uint
      {
         None = 0,
         One = 1,
         Two = 2,
         Three = 4,
         Four = 8,
         Five = 16,
         All = 31,
      }

   }
}
