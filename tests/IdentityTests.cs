/*
 * Checks the reference module's self-test records, identity and FPGA versions, secure settings,
 * recording driver, and Close. An empty option string lets Initialize record the A-bus table and a
 * calibration-data flag, while Open's default SkipPonTests=true leaves no results. Close is
 * expected to reset the trigger route and stop the LED monitor, and to change nothing when called
 * again.
 */
using System.IO;
using System.Linq;
using Agilent.ModularInstruments.M9300;
using Agilent.PXIeRf.Common.CalFileSystem;
using Agilent.PXIeRf.Source;
using Keysight.ModularInstruments;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Recording;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Secure;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.M9xxxSupport.InternalTests;
using Keysight.ModularInstruments.Trigger;
using Xunit;
using static ReferenceDriver.Tests.Device;

namespace ReferenceDriver.Tests
{
    public class IdentityTests
    {
        private class OtherInstrument : IInstrument { }

        /// <summary>
        /// Gives null when the first test has no result of that name; the checks for absent rows
        /// rely on this.
        /// </summary>
        private static TestRecord Record(ReferenceModule module, string name)
            => module.TestManager.Tests[0].Results.FirstOrDefault(r => r.Name == name);

        [Fact]
        public void SelfTest_RunsAtTheFirstInitialize_AndRecordsTheABusTableAndWhetherTheCalibrationIsValid()
        {
            var session = Hardware();
            // P6VReg is forced to 0 V and N6VReg to −6 V, so the first row is expected to fail and
            // the second to pass.
            session.SetABus((int)ABusNode_Reference.P6VReg, s => 0);
            session.SetABus((int)ABusNode_Reference.N6VReg, s => -6);
            var module = Open(session, "");
            module.Initialize();
            // Records 0 while no calibration file is stored, and 1 once all three models are
            // written to flash below.
            Assert.Equal(0, Record(module, "CalibrationData").Result);
            Assert.False(Record(module, "P6VReg").Passed);
            Assert.True(Record(module, "N6VReg").Passed);
            Assert.Null(Record(module, "RefVolt_5V"));
            Assert.Null(Record(module, "AnalogTrigger"));

            // After IsSessionLocked is set, calling PowerOnTest again is expected to add the
            // AnalogTrigger row that Initialize left out.
            session.IsSessionLocked = true;
            module.PowerOnTest();
            Assert.NotNull(Record(module, "AnalogTrigger"));

            // Run must refuse an instrument other than the reference module with
            // InternalApplicationException.
            var test = new Agilent.ModularInstruments.M9300.InternalTest.Test(new OtherInstrument(), module.ErrorLog);
            Assert.Contains("requires an M9300A reference", Assert.Throws<InternalApplicationException>(() => test.Run(null, null)).Message);
            module.Close();

            foreach (ReferenceCalibration model in new ReferenceCalibration[] { new OcxoCal(), new TankTrimCal(), new PllGainCal() })
                session.SetFile(0, (int)FlashBlocks.RefereceCalFirstPage + model.ID, model.Serialize());
            module = Open(session, "");
            module.Initialize();
            Assert.Equal(1, Record(module, "CalibrationData").Result);
            module.Close();

            module = Open(session);
            module.Initialize();
            Assert.Empty(module.TestManager.Tests[0].Results);
            module.Close();
        }

        [Theory]
        [InlineData("C01", "1.0.0.0")]
        [InlineData("B02", "1.0.1.0")]
        public void Identity_TakesTheCarrierFpgaOfItsBoardRevision_AndValidatesAsThisModule(string revision, string fpga)
        {
            var session = Hardware();
            session.BoardRevisions[0] = revision;
            var module = Open(session);
            module.Initialize();

            Assert.Equal(fpga, module.GetBoard(CoreBoardIndex.Carrier).BoardInfo.FpgaVersion);
            Assert.Contains("<SupportInterface>IReference</SupportInterface>", module.InstrumentCapability);
            Assert.Equal("<2.0.0.0", module.CompatibleFpgaVersions((int)BoardTypes.Carrier));
            Assert.Equal("<2.0.0.0", module.CompatibleFpgaVersions((int)BoardTypes.PlugIn));
            Assert.Equal(ModuleErrors.None, module.ValidateModule(ModuleErrors.WrongModel));
            module.SendCommand(Commands.Initialize);
            Assert.Equal((int)Commands.Initialize, module.Reg.Command.Read());

            // Once the session reports another model, the same validation throws instead of
            // returning None.
            session.Model = "M9484A";
            Assert.Throws<ValidateFailedException>(() => module.ValidateModule(ModuleErrors.WrongModel));
            module.Close();
        }

        [Fact]
        public void SecureSettings_AreBuiltFromCarrierFiles7And8_WithALicenceThatGrantsNothing()
        {
            var session = Hardware();
            session.SetFile(0, 7, new byte[] { 1, 2, 3 });
            var module = Open(session);
            module.Initialize();

            var settings = (SecureSettings)module.SecureSettings;
            Assert.Equal(new byte[] { 1, 2, 3 }, settings.Copy1);
            // Only file 7 is stored, so the second copy is null and the missing file 8 is logged
            // as a FileNotFoundException rather than thrown.
            Assert.Null(settings.Copy2);
            Assert.Contains(module.ErrorLog.Errors, e => e is FileNotFoundException);
            Assert.False(settings.LicenseProxy.IsLicensed("any"));

            // With a null master the driver is a slave that holds the module's PXI sessions and
            // the session as its only register driver.
            module.CreateRecordingDriver(null);
            var recording = (SlaveRecordingDriver)module.RecordingDriver;
            Assert.Equal(module.PxiSessions, recording.Sessions);
            Assert.Equal(new IRegDriver[] { session }, recording.RegDrivers);
            module.Close();
        }

        [Fact]
        public void Close_ResetsTheRoute_StopsTheMonitor_AndDoesNothingTheSecondTime()
        {
            var session = Hardware();
            var module = Open(session);
            module.Initialize();
            ITriggerRouting routing = module;
            routing.Enabled = true;
            module.Apply();
            var destination = (ICoreTrigger)module.OutputTriggers.Single(t => t.Name == "PXI-Trig0");
            Assert.Equal(TriggerDirection.Output, destination.Direction);

            module.Close();
            // Taken after the first Close; the second Close must not change it.
            int transaction = module.TransactionID;
            module.Close();

            Assert.Equal(transaction, module.TransactionID);
            Assert.Equal(TriggerDirection.Input, destination.Direction);
            Assert.False(routing.Enabled || destination.Enabled);
            // An unlock bit set after Close must not turn the LED off. Within polls every 20 ms
            // for two seconds and is expected to give up.
            SetStatus(session, module, Agilent.ModularInstruments.M9300.Registers.PluginCarrierStatusBF.VcxoUnlocked, true);
            Assert.False(Within(2, () => !LedGreen(module)));
        }
    }
}
