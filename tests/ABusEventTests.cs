/*
 * Checks the reference module's analog bus and events on a MockSession. In simulation it reads
 * nominal voltages and temperature in each node's units and passes the A-bus self-test table; on
 * mock hardware it reads what the session is told to return. Device's lock latch makes a foreign
 * owner stick, so a measurement is refused. The event test raises event bits and reads the status
 * and error registers back through the module.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.ModularInstruments.M9300;
using Agilent.ModularInstruments.M9300.Registers;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Utility;
using Xunit;
using static ReferenceDriver.Tests.Device;

namespace ReferenceDriver.Tests
{
    public class ABusEventTests
    {
        [Fact]
        public void ABus_ReadsTheSimulatedNominalValues_ScaledToTheNodesUnits_AndPassesTheSelfTestTable()
        {
            // The option string replaces Open's default "SkipPonTests=true", so Initialize here
            // also fills the self-test results counted below.
            var module = Open(new MockSession(), "Simulate=true");
            module.Initialize();
            var records = module.TestManager.Tests[0].Results.Where(r => r.Passed != null).ToList();
            Assert.Equal(13, records.Count);
            Assert.All(records, r => Assert.True(r.Passed, r.Name + " read " + r.Result));

            double[] p6 = module.ABus.ReadABusNode(ABusNode_Reference.P6VReg, 800, 1, 3, out double min, out double max, out string units);
            Assert.All(p6, v => Assert.Equal(6.0, v, 3));
            Assert.Equal(6.0, min, 3);
            Assert.Equal(6.0, max, 3);
            Assert.Equal("V", units);
            Assert.Equal(-5.0, module.MeasureABus("N5VReg", 800, 1, 0, 1)[0], 3);
            Assert.Equal(6.0, module.MeasureABus("P6VRef", 800, 1, 0, 1)[0], 3);
            Assert.Equal(-13.9, module.MeasureABus("N13_9VReg", 800, 1, 0, 1)[0], 2);
            Assert.Equal(5.0, module.MeasureABus("IntRefDet", 800, 1, 0, 1)[0], 3);
            // Only the units are wanted from this read. MeasureABus then checks the temperature to
            // zero decimals: 45.4 would round to 45 and pass, 45.6 would not.
            module.ABus.ReadABusNode(ABusNode_Reference.Temp, 800, 1, 1, out _, out _, out units);
            Assert.Equal(45.0, module.MeasureABus("Temp", 800, 1, 0, 1)[0], 0);
            Assert.Equal("C", units);
            module.Close();
        }

        [Fact]
        public void ABus_ReadsTheDevice_AndRefusesWhileAnotherOwnerKeepsTheLock()
        {
            var session = Hardware();
            var module = Open(session);
            // The session answers 1.2 for this node whatever the registers hold, so the tenth of
            // the ten samples must read 1.2.
            session.SetABus((int)ABusNode_Reference._100MhzMuatOutputLvl, s => 1.2);

            Assert.Equal(1.2, module.ABus.ReadABusNode(ABusNode_Reference._100MhzMuatOutputLvl, 800, 1, 10, out _, out _, out _)[9], 9);
            Assert.Equal(0x13, module.Reg.PluginControl.Field(Agilent.ModularInstruments.M9300.Registers.PluginCntrlBF.ABusSel).Read());

            // Under the latch a nonzero owner is kept against any nonzero write. The 12345 written
            // next stands for another owner, so MeasureABus must throw ResourceLockingException.
            LockLatch(session, module);
            session[module.Reg.ModuleLock.Address] = 12345;
            Assert.Throws<ResourceLockingException>(() => module.MeasureABus("P6VReg", 800, 1, 0, 1));
            session[module.Reg.ModuleLock.Address] = 0;
            module.Close();
        }

        [Fact]
        public void AbusTestConfiguration_IsTheBuiltInTable_UnlessTheOptionsHoldOne()
        {
            var module = Open(new MockSession());
            Assert.StartsWith("RefVolt_5V,V,0,4.39,5.64\n", new StreamReader(module.AbusTestConfiguration).ReadToEnd());
            module.Close();

            // A second module is built directly on the first one's session, with only
            // AbusTestConfiguration in its options, and its stream gives that text back exactly.
            module = new ReferenceModule(null, "Reference", 0, module.Session, module.Session,
                new Dictionary<string, string> { ["AbusTestConfiguration"] = "P6VReg,V,0,5.17,6.73\n" });
            Assert.Equal("P6VReg,V,0,5.17,6.73\n", new StreamReader(module.AbusTestConfiguration).ReadToEnd());
            module.Close();
        }

        [Fact]
        public void Events_RunTheHandlersAndWaitsOfTheEventsRaised_AndReadTheFlags()
        {
            var session = Hardware();
            var module = Open(session);
            var raised = new List<string>();
            module.Events.VcxoUnlockChanged += (s, e) => raised.Add("VcxoUnlocked");
            module.Events.ExtRefPresentChanged += (s, e) => raised.Add("ExtRefPresent");

            // Only the VCXO-unlock handler is expected to run for bit 17; the external-reference
            // handler must not.
            session.RaiseEvent(1 << 17);
            Assert.Equal(new[] { "VcxoUnlocked" }, raised);

            var timer = module.Events.RegisterWaitForEvent(ReferenceEventBits.Timer);
            var user = module.Events.RegisterWaitForEvent(ReferenceEventBits.UserEvent);
            session.RaiseEvent((int)ReferenceEventBits.Timer);
            Assert.True(timer.WaitForEvent(1000));
            Assert.False(user.WaitForEvent(50));

            SetStatus(session, module, PluginCarrierStatusBF.ExtRefPresent, true);
            session[module.Reg.Error.Address] = (int)ReferenceErrorBits.VcxoUnlocked;
            Assert.True(module.ExternalReferencePresent && module.Events.EventStatus(ReferenceStatusBits.ExtRefPresent));
            Assert.False(module.Events.EventStatus(ReferenceStatusBits.SyncIn));
            // The whole status register is written, leaving only ABusBusy set. ExtRefPresent is
            // cleared, so both the property and EventStatus read false, while the error register
            // still holds only VcxoUnlocked.
            session[module.Reg.Status.Address] = 1 << (int)PluginCarrierStatusBF.ABusBusy;
            Assert.False(module.ExternalReferencePresent || module.Events.EventStatus(ReferenceStatusBits.ExtRefPresent));
            Assert.True(module.Events.EventStatus(ReferenceErrorBits.VcxoUnlocked));
            Assert.False(module.Events.EventStatus(ReferenceErrorBits.ExtRefPresent));
            module.Close();
        }
    }
}
