/*
 * Tests behaviour that runs in the background or is shared between module objects opened on one
 * session. A lock monitor reacts to VcxoUnlocked without any driver call: it turns the LED red,
 * raises a hardware event and a status event, and relocks once the unlock clears. An option or
 * simulation stops it. Other tests cover the module resource lock, which only one holder can have
 * unless a forced open takes it. Settings written by one object are picked up by another through
 * polling.
 */
using System.Collections.Generic;
using Agilent.ModularInstruments.M9300;
using Agilent.ModularInstruments.M9300.Registers;
using Keysight.ModularInstruments.Core.Events;
using Keysight.ModularInstruments.Core.Utility;
using Xunit;
using static ReferenceDriver.Tests.Device;

namespace ReferenceDriver.Tests
{
    public class SharingTests
    {
        [Fact]
        public void LockMonitor_MarksAnUnlockedVcxo_AndRelocksAtTheExternalFrequencyWhenItIsBack()
        {
            var session = Hardware();
            var module = Open(session);
            var events = new List<object>();
            // The list is locked on both sides because HardwareEvent can be raised off the test
            // thread.
            module.HardwareEvent += (instrument, args) => { lock (events) events.Add(args.Type); };
            module.Initialize();
            ExternalReference(session, module, 25e6);
            module.SetExternalReference(true, 25e6);

            SetStatus(session, module, PluginCarrierStatusBF.VcxoUnlocked, true);

            Assert.True(Within(3, () => !LedGreen(module)));
            Assert.False(module.Locked);
            Assert.Equal(1, module.Reg.Control.Field(SlugCarrierControlBF.LedRed).Read());
            // PllStatus reads 0 while unlocked; in the suspended case below it stays 1.
            Assert.Equal(0, module.Reg.PllStatus.Read());
            Assert.True(Within(1, () => module.StatusEvents.IsSet(ReferenceStatusEventBits.VcxoUnlocked)));
            lock (events) Assert.Contains(CoreHardwareEventTypes.UnexpectedHardwareState, events);

            SetStatus(session, module, PluginCarrierStatusBF.VcxoUnlocked, false);

            Assert.True(Within(8, () => module.Locked && LedGreen(module)));
            // RefDiv 2 is the 25 MHz setting, so the relock uses the stored external frequency.
            Assert.Equal(2, module.Reg.PluginControl.Field(PluginCntrlBF.RefDiv).Read());
            module.Close();
        }

        [Theory]
        [InlineData("MonitorUnlock=false")]
        [InlineData("Simulate=true")]
        public void LockMonitor_IsSuspendedByTheOption_AndInSimulation(string option)
        {
            var session = Hardware();
            var module = Open(session, "SkipPonTests=true " + option);
            module.Initialize();

            SetStatus(session, module, PluginCarrierStatusBF.VcxoUnlocked, true);

            // Assert.False means the LED stays green for the whole wait.
            Assert.False(Within(2, () => !LedGreen(module)));
            Assert.Equal(1, module.Reg.PllStatus.Read());
            Assert.False(module.StatusEvents.IsSet(ReferenceStatusEventBits.VcxoUnlocked));
            module.Close();
        }

        [Fact]
        public void ModuleLock_RefusesTheOtherProgram_WhileOneHoldsIt_UnlessItIsForced()
        {
            var session = Hardware();
            var a = Open(session);
            LockLatch(session, a);
            a.Initialize();
            a.Out10MHzEnable = false;
            a.Apply();
            // The handle identifies the holder; b sees the same value through ModuleResourceLock.
            Assert.True(a.WaitForModuleResourceLock(2000, out int handle));
            var b = Open(session);
            b.Initialize();

            Assert.True(a.IsResourceLocked(handle));
            // b attaches to a's applied settings, so the 10 MHz output is already off.
            Assert.False(b.Out10MHzEnable);
            Assert.Equal(handle, b.ModuleResourceLock);
            // A refused attempt returns 0 instead of throwing.
            Assert.Equal(0, b.AttemptModuleResourceLock());
            Assert.False(b.IsResourceLocked(b.GetInstanceId));
            Assert.False(b.WaitForModuleResourceLock(100, out _));
            // Transaction and heartbeat increments need the lock, so they throw for b, while the
            // holder gets the heartbeat plus one.
            Assert.Throws<ResourceLockingException>(() => b.IncrementTransactionID(b.GetInstanceId));
            Assert.Throws<ResourceLockingException>(() => b.IncrementHeartbeat(b.GetInstanceId));
            Assert.Equal(a.Heartbeat + 1, a.IncrementHeartbeat(handle));

            var forced = Open(session, "SkipPonTests=true IgnoreSharedState=true");
            forced.Initialize();
            // Opening with IgnoreSharedState=true clears a's hold during Initialize.
            Assert.Equal(0, a.ModuleResourceLock);
            Assert.True(forced.WaitForModuleResourceLock(100, out _));
            forced.UnlockModule();
            forced.Close();

            a.UnlockModule();
            Assert.True(b.WaitForModuleResourceLock(2000, out int other));
            Assert.Equal(other, a.ModuleResourceLock);
            // Any object can clear the lock; here a clears the lock that b holds.
            a.ResetModuleResourceLock();
            Assert.Equal(0, b.ModuleResourceLock);
            b.UnlockModule();
            b.Close();
            a.Close();
        }

        [Fact]
        public void SharedSettings_WrittenByOneProgram_AreReReadByTheOther()
        {
            var session = Hardware();
            var a = Open(session);
            a.Initialize();
            var b = Open(session);
            b.Initialize();
            Assert.True(b.DriveBackPlaneReference);
            // The other program's poll takes its baseline once it is constructed.
            System.Threading.Thread.Sleep(1000);

            // a writes at once without Apply; b only notices through its poll, which also sets
            // SettingsChanged.
            a.DriveBackPlaneReference = false;

            Assert.True(Within(3, () => !b.DriveBackPlaneReference));
            Assert.True(Within(1, () => b.StatusEvents.IsSet(ReferenceStatusEventBits.SettingsChanged)));
            b.Close();
            a.Close();
        }
    }
}
