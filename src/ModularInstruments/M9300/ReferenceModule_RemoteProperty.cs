using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Agilent.ModularInstruments.M9300.Registers;
using Keysight.ModularInstruments;
using Keysight.ModularInstruments.Core.Events;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Utility.Log;
using Keysight.ModularInstruments.Trigger;
using Agilent.PXIeRf.Common;
using Agilent.PXIeRf.Source;

namespace Agilent.ModularInstruments.M9300
{
   public partial class ReferenceModule
   {
      public bool Locked
      {
         get
         {
            // All three conditions are required: a usable reference, a VCXO lock bit that is not
            // set, and the latched WasLocked flag.
            return IsReferenceAvailable && IsVcxoLocked && WasLocked;
         }
         private set
         {
            // The setter latches the state and sets the LED; it does not change any PLL setting.
            WasLocked = value;
            FrontPanelLed( value ? LedColors.Green : LedColors.Red );
         }
      }

      private bool WasLocked
      {
         get
         {
            // With transactioning, the latch lives in the PllStatus register so all instances
            // share it; otherwise it is only a per-instance field.
            if (TranasactioningSupported)
            {
               mWasLocked = Reg.PllStatus.Read() != 0;
            }
            return mWasLocked;
         }
         set
         {
            mWasLocked = value;
            if (TranasactioningSupported)
            {
               Reg.PllStatus.Write(value ? 1 : 0);
            }
         }
      }

      public bool UseExternalReference
      {
         get
         {
            return UsingExtRef;
         }
         set
         {
            // The flag is set before configuring, so the poll sees the new selection even if
            // relocking fails.
            UsingExtRef = value;
            ConfigureExternalReference(UsingExtRef, ExternalReferenceFrequency);
         }
      }

      public bool ExternalReferencePresent
      {
         get
         {
            return Reg.Status.Field(PluginCarrierStatusBF.ExtRefPresent).Read() == 1;
         }
      }

      /// <summary>
      /// Gets or sets the frequency of the external reference.  Valid range is 1 to 110 MHz.
      /// </summary>
      /// <remarks>
      /// Refer to the instrument documentation set for additional information.
      /// </remarks>
      /// <seealso cref="UseExternalReference"/>
      public double ExternalReferenceFrequency
      {
         get
         {
            return mExtRefFreq;
         }
         set
         {
            mLimitsRefFrequencyHz.CheckValidity(value, "ExternalReferenceFrequency", ErrorLog);
            // Equal values are ignored, so setting the same frequency again does not relock.
            if (mExtRefFreq != value)
            {
               mExtRefFreq = value;
               if (UseExternalReference)
               {
                  ConfigureExternalReference(true, ExternalReferenceFrequency);
               }
            }
         }
      }

      /// <summary>
      /// Gets the measured frequency of the external reference.
      /// </summary>
      /// <remarks>
      /// Refer to the instrument documentation set for additional information.
      /// </remarks>
      /// <seealso cref="UseExternalReference"/>
      /// <seealso cref="ExternalReferenceFrequency"/>
      public double MeasuredExternalReferenceFrequency
      {
         get
         {
            lock (HardwareResources)
            {
               return MeasureExtRefFrequency(100);
            }
         }
      }

      private bool IsReferenceAvailable
      {
         get
         {
            // The internal reference always counts as available.
            return !UseExternalReference || ExtRefPresent;
         }
      }

      private void ConfigureExternalReference(bool useExtRef, double extRefFreq)
      {
         lock (HardwareResources)
         {
            try
            {
               SetExternalReference(useExtRef, extRefFreq);
               // && binds tighter than ||, so an unlocked VCXO fails on either reference, and a
               // missing external signal fails only when the external reference is selected.
               if (!IsVcxoLocked || useExtRef && !ExternalReferencePresent)
               {
                  throw new Exception("Not locked");
               }
               Locked = true;
            }
            catch
            {
               // Any failure, including a PLL timeout, is not passed to the caller; recovery is
               // handed to the unlock manager thread.
               mUnlockManagerThread.Signal();
            }
         }
      }

      #region ITriggerRouting Implementation

      // Defaults based on initialization values.
      private bool mTrigRoutingEnabled = false;
      /// <summary>
      /// This flag makes disabling a route a one-time action, so repeated applies with routing off
      /// do not keep reprogramming the trigger lines.
      /// </summary>
      private bool mSkipDisable = false;

      bool ITriggerRouting.Enabled
      {
         get
         {
            return mTrigRoutingEnabled;
         }
         set
         {
            SetIfPropertyChanged(ref mTrigRoutingEnabled, value, PropertyChanged.TriggerRouting);
         }
      }

      // Defaults based on initialization values.
      private TriggerRoute mTrigRoute = TriggerRoute.InReferenceOut;
      private string mTrigRouteSource = "Trig1";
      private string mTrigRouteDest = "PXI-Trig0";

      private ICoreTrigger mRoutedSourceTrig;
      private ICoreTrigger mRoutedDestTrig;

      TriggerRoute ITriggerRouting.Route
      {
         get
         {
            return mTrigRoute;
         }
         set
         {
            ITriggerRouting trigRouting = this;
            // Every setter goes through SetRoute, so a changed source or destination is always
            // looked up again.
            trigRouting.SetRoute(value, mTrigRouteSource, mTrigRouteDest);
         }
      }

      string ITriggerRouting.Source
      {
         get
         {
            return mTrigRouteSource;
         }
         set
         {
            ITriggerRouting trigRouting = this;
            trigRouting.SetRoute(mTrigRoute, value, mTrigRouteDest);
         }
      }

      string ITriggerRouting.Destination
      {
         get
         {
            return mTrigRouteDest;
         }
         set
         {
            ITriggerRouting trigRouting = this;
            trigRouting.SetRoute(mTrigRoute, mTrigRouteSource, value);
         }
      }


      void ITriggerRouting.SetRoute(TriggerRoute route, string source, string destination)
      {

         // Disable the current route before modifying it
         if (mTrigRoutingEnabled)
         {
            // disable current route before switching to new one
            DisableOutputTrigger();
            DisableInputTrigger();
         }

         // Validate the input and output triggers.
         ICoreTrigger sourceTrigger = FindInputTrigger(source);
         ICoreTrigger destinationTrigger = FindOutputTrigger(destination);
         mRoutedSourceTrig = sourceTrigger;
         mRoutedDestTrig = destinationTrigger;

         SetIfPropertyChanged(ref mTrigRoute, route, PropertyChanged.TriggerRouting);
         SetIfPropertyChanged(ref mTrigRouteSource, source, PropertyChanged.TriggerRouting);
         SetIfPropertyChanged(ref mTrigRouteDest, destination, PropertyChanged.TriggerRouting);
      }

      void ITriggerRouting.GetRoute(out TriggerRoute route, out string source, out string destination)
      {
         route = mTrigRoute;
         source = mTrigRouteSource;
         destination = mTrigRouteDest;
      }

      void ITriggerRouting.ResetRoute()
      {
         var trigRouting = this as ITriggerRouting;
         // Enabled is cleared and routing is applied at once, so hardware is released before the
         // default route is stored.
         trigRouting.Enabled = false;

         // REM: We need an else to reset the output registers, so we are forcing the properties to be applied.
         SetPropertyChangePending(PropertyChanged.TriggerRouting);
         this.ApplyTriggerRouting();
         trigRouting.SetRoute(TriggerRoute.InReferenceOut, "Trig1", "PXI-Trig0");
      }

      /// <summary>
      /// Validate whether the trigger routing configuration has been setup correctly.
      /// </summary>
      private void ValidateTriggerRouting()
      {
         var from = this as ITriggerRouting;
         // Nothing is validated until both triggers have been resolved by SetRoute.
         if (mRoutedDestTrig is null || mRoutedSourceTrig is null)
         {
            return;
         }
         if (from.Enabled)
         {
            switch (from.Route)
            {
               // FP->PXI
               // Source is a Front Panel trigger. Destination is a PXI trigger.
               case TriggerRoute.InReferenceOut:
                  // Source must be a FP Trigger
                  if (mRoutedSourceTrig.TriggerType.StartsWith("Pxi"))
                  {
                     ErrorLog.ThrowException(new ValidateFailedException(string.Format("The specified source trigger {0} for {1} routing needs to be a Front Panel trigger.",
                        mTrigRouteSource,
                        Keysight.ModularInstruments.Utility.Description.GetAttribute(mTrigRoute))));
                  }

                  // Destination must be a PXI
                  if (!mRoutedDestTrig.TriggerType.StartsWith("Pxi"))
                  {
                     ErrorLog.ThrowException(new ValidateFailedException(string.Format("The specified destination trigger {0} for {1} routing needs to be a PXI Bus trigger.",
                        mTrigRouteDest,
                        Keysight.ModularInstruments.Utility.Description.GetAttribute(mTrigRoute))));
                  }
                  break;
               // PXI->FP
               // Source is a PXI trigger. Destination is a Front Panel trigger.
               case TriggerRoute.ReferenceOutIn:
                  // Destination must be a FP Trigger
                  if (mRoutedDestTrig.TriggerType.StartsWith("Pxi"))
                  {
                     ErrorLog.ThrowException(new ValidateFailedException(string.Format("The specified destination trigger {0} for {1} routing needs to be a Front Panel trigger.",
                        mTrigRouteDest,
                        Keysight.ModularInstruments.Utility.Description.GetAttribute(mTrigRoute))));
                  }

                  // Source must be a PXI
                  if (!mRoutedSourceTrig.TriggerType.StartsWith("Pxi"))
                  {
                     ErrorLog.ThrowException(new ValidateFailedException(string.Format("The specified source trigger {0} for {1} routing needs to be a PXI Bus trigger.",
                        mTrigRouteSource,
                        Keysight.ModularInstruments.Utility.Description.GetAttribute(mTrigRoute))));
                  }
                  break;
            }
         }
      }

      /// <summary>
      /// Searches the Input Triggers for the trigger and returns the corresponding ICoreTrigger.
      /// </summary>
      /// <param name="source">The trigger's source name. Example: Trig1 is device.FeedbackOutVector.InputTriggers["Trig1"]</param>
      /// <exception>  
      /// Throws a <see cref="Keysight.ModularInstruments.Core.Utility.InvalidParameterException"/> exception if a trigger cannot be found.
      /// </exception>
      /// <returns>The appropriate input trigger from this device.</returns>
      private ICoreTrigger FindInputTrigger(string source)
      {
         foreach (var inputTrigger in InputTriggers)
         {
            if (inputTrigger.Name.Equals(source, StringComparison.InvariantCultureIgnoreCase))
            {
               return inputTrigger as ICoreTrigger;
            }
         }
         ErrorLog.ThrowException(new Keysight.ModularInstruments.Core.Utility.InvalidParameterException(string.Format("Unknown input trigger {0}", source)));
         // ThrowException is expected to throw; this line only satisfies the compiler's
         // return-path rule.
         throw new ApplicationException("Won't get here!");
      }


      /// <summary>
      /// Searches the Output Triggers for the trigger and returns the corresponding ICoreTrigger.
      /// </summary>
      /// <param name="destination">The trigger's destination name. Example: PXI-Trig0 is device.OutVector.OutputTriggers["PXI-Trig0"]</param>
      /// <exception>  
      /// Throws a <see cref="Keysight.ModularInstruments.Core.Utility.InvalidParameterException"/> exception if a trigger cannot be found.
      /// </exception>
      /// <returns>The appropriate output trigger from this device.</returns>
      private ICoreTrigger FindOutputTrigger(string destination)
      {
         foreach (var outputTrigger in OutputTriggers)
         {
            if (outputTrigger.Name.Equals(destination, StringComparison.InvariantCultureIgnoreCase))
            {
               return outputTrigger as ICoreTrigger;
            }
         }
         ErrorLog.ThrowException(new Keysight.ModularInstruments.Core.Utility.InvalidParameterException(string.Format("Unknown output trigger {0}", destination)));
         throw new ApplicationException("Won't get here!");
      }

      /// <summary>
      /// Setup input and output triggers per the associated <see cref="TriggerRoute"/> configuration.
      /// </summary>
      private void ApplyTriggerRouting()
      {
         if ( mRoutedDestTrig is null || mRoutedSourceTrig is null )
         {
            return;
         }
         // Hardware is touched only while routing is pending. Forcing the routing bit pending, as
         // ResetRoute does, is the only way to re-run the disable branch.
         if (PropertyChangePending(PropertyChanged.TriggerRouting))
         {
            if (mTrigRoutingEnabled)
            {
               mRoutedSourceTrig.Direction = TriggerDirection.Input;
               mRoutedSourceTrig.Enabled = true;
               mRoutedSourceTrig.Mode = TriggerMode.Trigger;
               mRoutedSourceTrig.Duration = 0.0;
               mRoutedSourceTrig.Invert = false;
               mRoutedSourceTrig.Polarity = TriggerPolarity.NormallyLow;

               mRoutedDestTrig.Direction = TriggerDirection.Output;
               mRoutedDestTrig.Enabled = true;
               if (IsPxiTrigger(mRoutedDestTrig))
               {
                  mRoutedDestTrig.OutputDriveEnabled = true;  // needed for future hadware. Doesn't affect M981xA.
               }
               mRoutedDestTrig.Polarity = TriggerPolarity.NormallyLow;
               mRoutedDestTrig.Invert = false;
               mRoutedDestTrig.Mode = TriggerMode.Trigger;
               mRoutedDestTrig.Duration = 0.0;
               mRoutedDestTrig.OutputPortSource = MapSourceTrigToPortSource(mRoutedSourceTrig);
               // After an enable, the next disabled apply tears the route down once.
               mSkipDisable = false;   // if previously enabled, we skip disabling when finished
            }
            else
            {
               if (!mSkipDisable)
               {
                  DisableOutputTrigger();
                  DisableInputTrigger();
               }
               mSkipDisable = true; // if previously not enabled, we skip disabling again
            }
            ClearPropertyChangePending(PropertyChanged.TriggerRouting);
         }
      }

      private void DisableOutputTrigger()
      {
         if (mRoutedDestTrig is null )
         {
            return;
         }

         // Routing device clears destination trigger
         if (IsPxiTrigger(mRoutedDestTrig))
            mRoutedDestTrig.OutputDriveEnabled = false;
         mRoutedDestTrig.Direction = TriggerDirection.Input;
         mRoutedDestTrig.OutputPortSource = TriggerSource.None;
         // The destination's changes are applied before it is disabled, so the cleared source and
         // direction reach hardware.
         mRoutedDestTrig.Apply();
         mRoutedDestTrig.Enabled = false;
      }

      private void DisableInputTrigger()
      {
         if (mRoutedSourceTrig is null)
         {
            return;
         }

         // The source is disabled only while it is still an input.
         if (mRoutedSourceTrig.Direction == TriggerDirection.Input)
            mRoutedSourceTrig.Enabled = false;
      }

      /// <summary>
      /// Map the specified input trigger into the appropriate output trigger source per the Reference module.
      /// </summary>
      /// <param name="inTrig">The input trigger that we are mapping into the Reference Module.</param>
      /// <exception>  
      /// Throws a <see cref="Keysight.ModularInstruments.Core.Utility.InvalidParameterException"/> exception if we encounter an unknown logical trigger.
      /// </exception>
      private TriggerSource MapSourceTrigToPortSource(ICoreTrigger inTrig)
      {
         LogicalTrigger trigID = inTrig.TriggerId;
         switch (trigID)
         {
            // Front-panel Trig1 to Trig4 map to module outputs 1 to 4. Any other trigger is
            // rejected.
            case LogicalTrigger.Trig1:
               return TriggerSource.ModuleOutput1;
            case LogicalTrigger.Trig2:
               return TriggerSource.ModuleOutput2;
            case LogicalTrigger.Trig3:
               return TriggerSource.ModuleOutput3;
            case LogicalTrigger.Trig4:
               return TriggerSource.ModuleOutput4;
            default:
               ErrorLog.ThrowException(new Keysight.ModularInstruments.Core.Utility.InvalidParameterException(string.Format("Unknown logical trigger {0}", Keysight.ModularInstruments.Utility.Description.GetAttribute(trigID))));
               throw new ApplicationException("Won't get here!");
         }
      }

      /// <summary>
      /// Validate if the trigger name is a PXI trigger through naming convention. If the
      /// trigger name starts with "Pxi", it will treated as a PXI trigger.
      /// </summary>
      /// <param name="trigger">The trigger we are trying to determine whether it is a PXI trigger or not.</param>
      /// <returns>True if it is a PXI Trigger.</returns>
      private static bool IsPxiTrigger(ICoreTrigger trigger)
      {
         return trigger.TriggerType.StartsWith("Pxi");
      }
      #endregion

      /// <summary>
      /// Called to watch for the module to be unlocked because of an unexpected event, power on for instance.
      /// </summary>
      private void HwStatePoll()
      {
         long timestamp = HiPerfTimer.TimeStamp;
         // The heartbeat baseline is captured before waiting; a heartbeat that changes proves that
         // some lock holder is still active.
         int saveHbValue = IsSimulated ? 0 : Heartbeat;
         // Until construction finishes, a lock whose heartbeat has been stalled for 10 s is
         // treated as abandoned and forcibly cleared.
         while (!IsFinishedConstruction && mHwStatePollingThread.WaitForSignal(0) != ThreadWrapper.ThreadWrapperEventEnum.ExitThread)
         {
            if (IsSimulated)
               break;
            try
            {
               HiPerfTimer.BusyWait(0.01);

               if (saveHbValue != Heartbeat)
               {
                  mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "HwStatePoll -- Construction wait, heartbeat is beating."));
                  saveHbValue = Heartbeat;
                  timestamp = HiPerfTimer.TimeStamp;
               }
               else
               {
                  mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "HwStatePoll -- Construction wait, no heartbeat."));
                  if (HiPerfTimer.ElaspedTimeHasOccurred(timestamp, 10))
                  {
                     mLogger.LogAppend(new LoggingEvent(LogLevel.Fatal, "HwStatePoll -- Construction wait exceeded the time limit, going to reset the hardware lock."));
                     ResetModuleResourceLock();
                  }
               }
            }
            catch (Exception err)
            {
               mLogger.LogAppend(new LoggingEvent(LogLevel.Error, "Error in HwStatePoll initialization : {0}", err.Message));
            }
         }

         int saveTIDValue = IsSimulated ? 0 : TransactionID;
         // After construction, this loop polls about once every POLLING_INTERVAL ms, which is 1 s,
         // until the thread is told to exit.
         while (mHwStatePollingThread.WaitForSignal(POLLING_INTERVAL) != ThreadWrapper.ThreadWrapperEventEnum.ExitThread)
         {
            if (IsSimulated)
               continue;
            try
            {
               lock (HardwareResources)
               {
                  int currTIDValue = TransactionID;
                  // A changed transaction ID means some instance wrote shared settings, so the
                  // cached values are re-read and SettingsChanged is raised.
                  if (saveTIDValue != currTIDValue)
                  {
                     ReReadRegistersFromHw();

                     OnHardwareEvent(this, new CoreHardwareEventArgs(CoreHardwareEventTypes.SharedSettingChanged, "HwStatePoll() has re-read register"));
                     saveTIDValue = currTIDValue;
                  }

                  if (IsReferenceAvailable)
                  {
                     int lockHandle = AttemptModuleResourceLock();
                     // The lock is checked only while the module lock can be taken, so reads are
                     // not mixed with another writer's relock.
                     if (IsResourceLocked(lockHandle))
                     {
                        try
                        {
                           if (!Locked)
                           {
                              mUnlockManagerThread.Signal();
                              // The continue skips the external-reference change check for this
                              // cycle; the finally block still releases the lock.
                              continue;
                           }
                        }
                        finally
                        {
                           UnlockModule();
                        }
                     }
                  }

                  // Reading this property updates the stored state, so each change signals the
                  // unlock manager exactly once.
                  if (HasExtReferenceStateChanged)
                  {
                     mUnlockManagerThread.Signal();
                  }
               }
            }
            catch (Exception err)
            {
               mLogger.LogAppend(new LoggingEvent(LogLevel.Error, "Error in HwStatePoll: {0}", err.Message));
            }
         }
         mHwStatePollingThread.Finished();
      }

      /// <summary>
      /// Called to watch for the module to be unlocked because of an unexpected event, power on for instance.
      /// </summary>
      private void UnlockManager()
      {
         while (mUnlockManagerThread.WaitForSignal() != ThreadWrapper.ThreadWrapperEventEnum.ExitThread)
         {
            try
            {
               mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "+UnlockManager"));

               if (IsSimulated)
               {
                  // Software simulation is always locked.

                  mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "-UnlockManager"));
                  continue;
               }

               // With MonitorUnlock off, the thread waits 10 ms and signals itself, so the setting
               // is checked again continuously.
               if (!GetBooleanValue("MonitorUnlock", true))
               {
                  mUnlockManagerThread.IsExiting(10);    // take thread time and signal thread to now check again!
                  mUnlockManagerThread.Signal();
                  mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "-UnlockManager"));
                  continue;
               }

               int hwLockHandle = AttemptModuleResourceLock();

               // Unlocked.

               if (!IsResourceLocked(hwLockHandle))
               {
                  // When the module lock is busy, the thread retries after 10 ms by signalling
                  // itself.
                  mUnlockManagerThread.IsExiting(10);      // take thread time and signal thread to now check again!
                  mUnlockManagerThread.Signal();
                  mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "-UnlockManager"));
                  continue;
               }

               // Always hold the hardware lock when checking the lock state.

               lock (HardwareResources)
               {
                  try
                  {
                     mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "UnlockManager - lock acquired (#1)"));

                     // We're locked.

                     if (Locked)
                     {
                        mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "-UnlockManager"));
                        // Writing Locked again re-asserts the green LED and the shared PllStatus.
                        Locked = true;

                        // Ignore this spurious event.

                        continue;
                     }

                     // Marking the module unlocked turns the LED red and clears the shared
                     // PllStatus before the event is raised.
                     Locked = false;
                  }
                  finally
                  {
                     UnlockModule();
                  }

                  // Indicate we're unlocked.
                  string failure = UseExternalReference ? 
                     string.Format("Check for external reference not connected and that the frequency is {0:0.0##} MHz", ExternalReferenceFrequency / 1e6) :
                     "Internal reference oscillator unlocked.";
                  OnHardwareEvent(this, new CoreHardwareEventArgs(CoreHardwareEventTypes.UnexpectedHardwareState,
                     failure));
               }

               // External event is not available.

               bool externalEventIsReportedUnavailable = false;
               // While the reference is missing, the check runs every 250 ms; the unlock event is
               // raised only once per outage, and the lock is held just long enough to latch
               // unlocked and bump the heartbeat.
               while (!IsReferenceAvailable)
               {
                  // Check for external event is removed, we need to wait 250 ms as there is a 120+ MHz signal from the VCXO on this signal line.

                  if (mUnlockManagerThread.IsExiting(250))
                  {
                     break;
                  }

                  if (!externalEventIsReportedUnavailable)
                  {
                     // Indicate we're unlocked.

                     string failure = UseExternalReference ?
                        string.Format("Check for external reference not connected and that the frequency is {0:0.0##} MHz", ExternalReferenceFrequency / 1e6) :
                        "Internal reference oscillator unlocked.";
                     OnHardwareEvent(this, new CoreHardwareEventArgs(CoreHardwareEventTypes.UnexpectedHardwareState,
                        failure));

                     externalEventIsReportedUnavailable = true;
                  }

                  hwLockHandle = AttemptModuleResourceLock();

                  // We didn't lock accidentally but we DID lose the External event.

                  if (IsResourceLocked(hwLockHandle))
                  {
                     if (!IsReferenceAvailable)
                     {
                        Locked = false;
                     }

                     IncrementHeartbeat(hwLockHandle);
                     UnlockModule();
                  }
               }

               // Exit silently if that's what we want.

               if (mUnlockManagerThread.IsExiting(0))
               {
                  mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "-UnlockManager"));
                  break;
               }

               // External event is still/again available.

               try
               {
                  // Once the reference is back, relocking is tried under the module lock, unless
                  // another instance has already relocked.
                  hwLockHandle = AttemptModuleResourceLock();

                  if (IsResourceLocked(hwLockHandle))
                  {
                     lock (HardwareResources)
                     {
                        try
                        {
                           mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "UnlockManager -- AttemptModuleResourceLock succeeded."));

                           // We're locked.

                           if (Locked)
                           {
                              mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "UnlockManager -- PLL is re-locked (probably by another instance)."));
                              Locked = true;

                              // Ignore this spurious event.

                              continue;
                           }

                           // Try to re-initialize the PLL.

                           SetExternalReference(UseExternalReference, ExternalReferenceFrequency);
                           // A 50 ms settle comes before the lock status is read.
                           Thread.Sleep(50);
                           mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "UnlockManager -- finished 'SetExternalReference' call"));
                           if (IsReferenceAvailable && IsVcxoLocked)
                           {
                              mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "UnlockManager -- relocked the VCXO"));
                              Locked = true;
                           }
                        }
                        finally
                        {
                           UnlockModule();
                        }
                     }
                     // After a relock attempt, successful or not, the thread waits for the next
                     // signal.
                     continue;
                  }


                  // Is the heartbeat re-starting?

                  long beginWaitTime = HiPerfTimer.TimeStamp;
                  int saveHBValue = Heartbeat;
                  // Random waits of up to 1 s spread out competing instances' retries.
                  Random rng = new Random();
                  while (true)
                  {
                     HiPerfTimer.BusyWait(rng.NextDouble());
                     if (saveHBValue != Heartbeat)
                     {
                        mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "UnlockManager -- Heart is beating."));
                        // Reset the timestamp.

                        saveHBValue = Heartbeat;
                        beginWaitTime = HiPerfTimer.TimeStamp;
                     }
                     else
                     {
                        mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "UnlockManager -- No Heart beat detected."));
                        // Bail out if somehow we're relocked (another driver instance?).

                        hwLockHandle = AttemptModuleResourceLock();
                        if (IsResourceLocked(hwLockHandle))
                        {
                           try
                           {
                              if (Locked)
                              {
                                 lock (HardwareResources)
                                 {
                                    mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "UnlockManager -- VCXO has been locked, nothing to do."));
                                    Locked = true;
                                    break;
                                 }
                              }
                           }
                           finally
                           {
                              UnlockModule();
                           }
                        }

                        // If the holder's heartbeat has been stalled for 10 s, the lock is cleared
                        // by force so that the next signal can relock.
                        if (HiPerfTimer.ElaspedTimeHasOccurred(beginWaitTime, 10))
                        {
                           // Time to nuke the lock and go for it.

                           mLogger.LogAppend(new LoggingEvent(LogLevel.Fatal, "UnlockManager -- Exceeded the time limit, going to reset the hardware lock."));
                           ResetModuleResourceLock();
                           break;
                        }
                     }
                  }
               }
               catch (TimeoutException)
               {
               }
            }
            catch (Exception err)
            {
               mLogger.LogAppend(new LoggingEvent(LogLevel.Error, "Error in UnlockManager: {0}", err.Message));
            }
         }
         mUnlockManagerThread.Finished();
      }


      #region Internal 

      public bool TranasactioningSupported
      {
         get
         {
            return mTransactioningSupported;
         }
      }

      private static int GenerateInstanceId
      {
         get
         {
            // The process ID is shifted left 3 bits and combined with the low bits of the counter.
            // For example, PID 1234 with counter 9 gives 9872 + 1 = 9873. A PID of 0 with counter
            // 0 would give 0, which reads as a failed lock.
            int result = (Process.GetCurrentProcess().Id << 3) + (mInstanceCounter & 0x7);
            ++mInstanceCounter;
            return result;
         }
      }
      internal int GetInstanceId
      {
         get
         {
            // The ID is generated once per instance and then reused, so it serves as this
            // instance's lock handle.
            if (mInstanceId is null)
               mInstanceId = GenerateInstanceId;
            return (int)mInstanceId;
         }
      }

      /// <summary>
      /// Should no longer call super long operations even with transactioning so we can avoid this entirely.
      /// </summary>
      protected void RelockInProgress()
      {
         // Inform ModuleLocker we are in this region

         if (TranasactioningSupported)
         {
            // The heartbeat is incremented without first checking that the lock is held;
            // IncrementHeartbeat throws if this instance is not the owner.
            IncrementHeartbeat(GetInstanceId);
         }
      }

      /// <summary>
      /// Allows register writes to match between the driver and the FPGA.
      /// </summary>
      protected void AfterConfigurePLL()
      {
         if (mTransactioningSupported)
         {
            IncrementTransactionID(GetInstanceId);
         }
      }

      /// <summary>
      /// Gets or sets the module lock for the whole module.  This is a simple latch to detect whether
      /// multiple program instances or threads are trying to configure the module at the same time.
      /// </summary>
      public int ModuleResourceLock
      {
         get
         {
            if (mTransactioningSupported)
            {
               return Reg.ModuleLock.Read();
            }
            else
            {
               return mMockLockReg;
            }
         }
         private set
         {
            if (mTransactioningSupported)
            {
               Reg.ModuleLock.Write(value);
            }
            else
            {
               mMockLockReg = value;
            }
         }
      }

      /// <summary>
      /// Resets the module resource lock.  Used at driver startup to clear any incomplete operations.
      /// </summary>
      public void ResetModuleResourceLock()
      {
         if (mLogger.IsLoggingEnabledFor(LogLevel.Debug))
         {
            mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "ResetModuleResourceLock -- hardware lock reset to zero"));
         }
         lock (mLockCounterLock)
         {
            if (TranasactioningSupported)
            {
               // The transactioning lock register and the carrier ResourceLock register differ, so
               // each mode clears its own register. The nesting count resets to zero in both
               // cases.
               ModuleResourceLock = 0;
            }
            else
            {
               Reg.GetRegForCarrier(PluginCarrierReg.ResourceLock).Write(0);
            }
            mLockCounter = 0;
         }
      }

      /// <summary>
      /// Releases the claim on the module resource lock.
      /// </summary>
      public void UnlockModule()
      {
         lock (mLockCounterLock)
         {
            // The count can go below zero; any count of zero or less clears the hardware lock.
            --mLockCounter;
            if (mLogger.IsLoggingEnabledFor(LogLevel.Debug))
            {
               mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "UnlockModule -- Locked count ", mLockCounter));
            }
            if (mLockCounter <= 0)
            {
               ResetModuleResourceLock();
            }
         }
      }

      /// <summary>
      /// Attempts to lock the module hardware resources.  The method returns an integer that must be
      /// validated to tell whether the lock was actually acquired.  This enables polling loops to
      /// be the most efficient since no exception throw/catch is required.
      /// </summary>
      /// <returns>A non-zero lock handle if the lock was acquired, or 0 if the lock failed.</returns>
      public int AttemptModuleResourceLock()
      {
         if (!mTransactioningSupported)
         {
            return NonTransactionalResourceLock();
         }

         lock (mLockCounterLock)
         {
            int generatedHandle = GetInstanceId;
            // The handle is written, then read back; the lock is held only if the read-back equals
            // this instance's ID. The write happens even when another owner holds the lock.
            ModuleResourceLock = generatedHandle;
            if (IsResourceLocked(generatedHandle))
            {
               ++mLockCounter;
               if (mLogger.IsLoggingEnabledFor(LogLevel.Debug))
               {
                  mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, "AttemptModuleResourceLock -- Locked count ", mLockCounter));
               }
               return generatedHandle;
            }
         }
         return 0;
      }

      /// <summary>
      /// Waits for the module resource lock for a specific maximum period of time.  If the module
      /// is unlocked within the time period it will be locked and the method will return true and
      /// the handle parameter will be set to a valid handle.
      /// </summary>
      /// <param name="maxWaitMillis">Maximum time in milliseconds to wait to acquire the lock.
      /// Zero or a negative number waits up to 20 seconds.</param>
      /// <param name="handle">Handle to the allocated resource if the method is successful.</param>
      /// <returns>True if the resource could be locked for the specified time, false otherwise.</returns>
      public bool WaitForModuleResourceLock(int maxWaitMillis, out int handle)
      {
         // default to 20 seconds if they don't know what to put in.

         if (maxWaitMillis <= 0)
            maxWaitMillis = 20000;

         // Try first.

         handle = AttemptModuleResourceLock();
         if (handle != 0)
            return true;

         // Wait for the resource

         double hiThreadPriorityPeriod = 5;
         // Within the first 5 ms, retries spin with busy waits of up to 1 ms each; after that,
         // sleeps of up to 10 ms are used until the timeout.
         if (hiThreadPriorityPeriod > maxWaitMillis)
            hiThreadPriorityPeriod = maxWaitMillis;

         Random rng = new Random();

         Stopwatch waiter = Stopwatch.StartNew();
         do
         {
            handle = AttemptModuleResourceLock();
            if (handle == 0)
            {
               HiPerfTimer.BusyWait(0.001 * rng.NextDouble());
            }
         }
         while (handle == 0 && waiter.ElapsedMilliseconds < hiThreadPriorityPeriod);

         hiThreadPriorityPeriod = 20000;
         if (hiThreadPriorityPeriod > maxWaitMillis)
            hiThreadPriorityPeriod = maxWaitMillis;
         while (handle == 0 && waiter.ElapsedMilliseconds < hiThreadPriorityPeriod)
         {
            Thread.Sleep((int)(10 * rng.NextDouble()));
            handle = AttemptModuleResourceLock();
         }

         return handle != 0;
      }

      /// <summary>
      /// Locks the module resource lock in a non transactioning way.
      /// </summary>
      /// <returns>A lock handle if the resource could be locked.</returns>
      private int NonTransactionalResourceLock()
      {
         // Never progress beyond this point more than once.  We have this before performing the actual
         // read/write operation because it would result in any additional calls performing concurrent
         // read/write operations.

         int generatedHandle = GetInstanceId;
         lock (mLockCounterLock)
         {
            ++mLockCounter;
            // Nested calls return straight away and share the outer claim; only the first call
            // touches hardware.
            if (mLockCounter > 1)
            {
               return generatedHandle;
            }
         }

         // This is how many tries we get to lock the module resource.
         int max_attempts = 400;
         // The loop makes up to 400 tries, 20 ms apart, which is about 8 s. The last try writes
         // the handle even if the register is still non-zero.
         for (int counter = 0; counter < max_attempts; ++counter)
         {
            Reg32 regLock = Reg.GetRegForCarrier(PluginCarrierReg.ResourceLock);
            if (regLock.Read() == 0 || counter == max_attempts - 1)
            {
               // on the last attempt, we will lock up the module resource no matter what.

               regLock.Write(generatedHandle);

               // Add some timing slack before we read it back.

               HiPerfTimer.BusyWait(0.0001);
               if (regLock.Read() == generatedHandle)
               {
                  // We locked it.
                  break;
               }
            }

            // Let the loop run some iterations between checks
            Thread.Sleep(20);
         }
         // The handle is returned whether or not the read-back matched, so callers always see a
         // non-zero handle in this mode.
         return generatedHandle;
      }

      /// <summary>
      /// Determines whether the specified handle is the owner of the module resource lock.
      /// </summary>
      /// <param name="handle">Previously generated resource lock handle.</param>
      /// <returns>True if the handle owns the lock.</returns>
      public bool IsResourceLocked(int handle)
      {
         if (!mTransactioningSupported)
         {
            // Non-transactioning drivers can always be assumed to own the lock.

            return true;
         }

         return handle == ModuleResourceLock;
      }

      /// <summary>
      /// This register is used to ensure reliable communication between the microsent thread and drivers when reading settings
      /// that have been written to the FPGA. It must always be incremented (wraps around to zero) for every register write,
      /// until all values have been written and readback verified.
      /// </summary>
      public int TransactionID
      {
         get
         {
            if (mTransactioningSupported)
            {
               return Reg.TransactionID.Read();
            }
            else
            {
               return mMockTransactionIDReg;
            }
         }
         private set
         {
            if (mTransactioningSupported)
            {
               Reg.TransactionID.Write(value);
            }
            else
            {
               mMockTransactionIDReg = value;
            }
         }
      }

      /// <summary>
      /// Increment transaction ID for V2.x hardware
      /// </summary>
      /// <param name="handle">Valid lock handle</param>
      /// <returns>New TransactionID value</returns>
      public int IncrementTransactionID(int handle)
      {
         if (!IsResourceLocked(handle))
         {
            throw new ResourceLockingException(string.Format("IncrementTransactionID failed. Handle: {0}, ModuleResourceLock: {1}", handle, ModuleResourceLock));
         }
         // Lock ownership is checked first; the read-increment-write is then not atomic against
         // writers that do not hold the lock.
         int result = TransactionID + 1;
         TransactionID = result;
         return result;
      }

      /// <summary>
      /// This register is used verify that the instrument firmware is still running on the hardware.
      /// The register is incremented while the module lock is held so that other instances can
      /// detect a lock that was abandoned by abnormal termination of a client application.
      /// </summary>
      public int Heartbeat
      {
         get
         {
            if (mTransactioningSupported)
            {
               return Reg.Heartbeat.Read();
            }
            else
            {
               return mMockHeartbeatReg;
            }
         }
         private set
         {
            if (mTransactioningSupported)
            {
               Reg.Heartbeat.Write(value);
            }
            else
            {
               mMockHeartbeatReg = value;
            }
         }
      }

      /// <summary>Increments the reference Heartbeat register.</summary>
      /// <param name="handle">Value when successfully locked the module resource.</param>
      /// <returns></returns>
      public int IncrementHeartbeat(int handle)
      {
         if (!IsResourceLocked(handle))
         {
            throw new ResourceLockingException(string.Format("IncrementHeartbeat failed. Handle: {0}, ModuleResourceLock: {1}", handle, ModuleResourceLock));
         }
         // This read-increment-write follows the same ownership rule as IncrementTransactionID.
         int result = Heartbeat + 1;
         Heartbeat = result;
         return result;
      }

      /// <summary>
      /// Checks whether the VCXO is phase-locked to the reference
      /// </summary>
      public bool IsVcxoLocked
      {
         get
         {
            // On FPGA version 25 or earlier the unlock bit is not consulted, and the VCXO is
            // reported as locked.
            if (mFpgaVersion <= 25)
            {
               // Assume that we're locked until we receive an actual unlock event.
               return true;
            }
            // REM: If the unlock status bit is 1 this function should return false.
            return !(Reg.Status.Field(PluginCarrierStatusBF.VcxoUnlocked).Read() == 1);
         }
      }

      /// <summary>
      /// Checks the external reference status bit.
      /// </summary>
      public bool IsExtReferenceSignalPresent
      {
         get
         {
            return (Reg.Status.Field(PluginCarrierStatusBF.ExtRefPresent).Read() == 1);
         }
      }

      /// <summary>
      /// Used to determine when the external reference activity changes
      /// </summary>
      public bool HasExtReferenceStateChanged
      {
         get
         {
            bool extRefPresent = Convert.ToBoolean(Reg.Status.Field(PluginCarrierStatusBF.ExtRefPresent).Read());
            // The last presence state starts as false, so the first read with a reference present
            // reports a change.
            bool didChange = mLastExtRefPresentState != extRefPresent;
            mLastExtRefPresentState = extRefPresent;
            
            return didChange;
         }
      }

      /// <summary>
      /// Re-reads register values from hardware.
      /// </summary>
      public void ReReadRegistersFromHw()
      {
         m100MhzBpOutputEnabled = Reg.Control.Field(SlugCarrierControlBF.En100MhzBPOut).Read() != 0;
         m10MhzOutputEnabled = Reg.PluginControl.Field(PluginCntrlBF.En10MhzToFP).Read() != 0;
         mOcxoOutputEnabled = Reg.PluginControl.Field(PluginCntrlBF.OcxoOutOff).Read() == 0;
         mDriveBackPlaneReference = Reg.Control.Field(SlugCarrierControlBF.En10MhzBpDrive).Read() != 0;
         m100MhzOutputsEnabled = (_100MhzOutput)Reg.PluginControl.Field(PluginCntrlBF.En100MhzOutAll).Read();
         UsingExtRef = Reg.PluginControl.Field(PluginCntrlBF.RefSelect).Read() == 2;
         if (UsingExtRef)
         {
            // This uses PllRefPeriod, while Initialize decodes RefPllRefPeriod; both apply f =
            // (n+1) * 1e8 * 2^57 / period. A zero period reads as infinity.
            RefFrequency = ((Reg.PluginControl.Field(PluginCntrlBF.RefDiv).Read()) + 1) * 10.0e6 * (1.4411518807585587e18 / (ulong)Reg.PllRefPeriod.Read());
            mExtRefFreq = RefFrequency;
         }
         else
         {
            RefFrequency = 10e6; //Hz
         }
      }

      #endregion

   }
}
