/*
 * Checks the reference module's calibration. Flash data and a machine-wide default tank-trim file
 * feed the registers at Initialize, and each model's CalData round-trips through SetState. A full
 * alignment runs on a device built from session formulas: an output level peaking at tank trim 60,
 * a tune voltage from the manual-tune register, and a phase ramp whose slope is the frequency
 * offset. Successful and failed alignments must both leave the plug-in control register as it was.
 */
using System;
using System.IO;
using System.Linq;
using Agilent.ModularInstruments.M9300;
using Agilent.ModularInstruments.PXIeRf.Cal;
using Agilent.PXIeRf.Common.CalFileSystem;
using Agilent.PXIeRf.Source;
using Keysight.ModularInstruments;
using Keysight.ModularInstruments.Common.IO;
using Xunit;
using static ReferenceDriver.Tests.Device;

namespace ReferenceDriver.Tests
{
    public class CalibrationTests
    {
        private static readonly string DefaultTankTrimFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Agilent\\M9300A\\MuatTankTrimDefault.txt");

        [Fact]
        public void StoredCalibration_IsLoadedFromTheCarrierFlash_AndReachesTheDeviceOnReset()
        {
            var session = Hardware();
            var stored = new TankTrimCal();
            var data = stored.CalData();
            // The test puts the source name at index 1 and the value 140 last. It stores the model
            // in the flash file numbered by the first calibration page plus its ID.
            data[1] = CalDataSources.Measurement.ToString();
            data[data.Count - 1] = 140;
            stored.SetState(data, CalDataSources.Measurement, false);
            session.SetFile(0, (int)FlashBlocks.RefereceCalFirstPage + stored.ID, stored.Serialize());

            var module = Open(session);
            module.Initialize();

            Assert.Equal(140, module.Reg.TankTrim.Read());
            // Only the tank-trim file is stored, so these two registers take the values the test
            // expects without a file, and a missing-factory-file warning is logged.
            Assert.Equal(0x72, module.Reg.PllGain.Read());
            Assert.Equal(32767, module.Reg.RefAdj.Read());
            Assert.Contains(module.ErrorLog.Warnings, w => w.Contains("is missing a factory calibration file"));
            module.Close();
        }

        [Fact]
        public void TankTrimDefaultFile_WinsWhileNoValueIsMeasured()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DefaultTankTrimFile));
            // The file sits in the machine-wide common application data folder. It is deleted in
            // finally, since a leftover would change what later modules load.
            File.WriteAllText(DefaultTankTrimFile, "77\n");
            try
            {
                var module = Open(Hardware());
                module.Initialize();
                Assert.Equal(77, module.Reg.TankTrim.Read());
                module.Close();

                File.WriteAllText(DefaultTankTrimFile, "300\n");
                Assert.Equal(127, new TankTrimCal().Query());
            }
            finally
            {
                File.Delete(DefaultTankTrimFile);
            }
        }

        [Fact]
        public void CalData_GivesBackTheStateThatSetStateTakes()
        {
            var models = new (ReferenceCalibration Model, int Value)[] { (new OcxoCal(), 40000), (new TankTrimCal(), 99), (new PllGainCal(), 0x55) };
            foreach (var (model, value) in models)
            {
                var data = model.CalData();
                data[1] = CalDataSources.Factory.ToString();
                int last = model is OcxoCal ? data.Count - 2 : data.Count - 1;
                data[last] = value;
                // The true argument lets Activator use a non-public parameterless constructor, so
                // each copy starts from its model's type before SetState loads the edited data.
                var copy = (ReferenceCalibration)Activator.CreateInstance(model.GetType(), true);
                Assert.True(copy.SetState(data, CalDataSources.Factory, false));
                Assert.Equal(data, copy.CalData());
                Assert.Equal(CalDataSources.Factory, copy.DataSource);
            }
        }

        [Fact]
        public void Alignment_FindsTheModelsValues_AndLeavesTheRegistersAsTheyWere()
        {
            const int refAdjCentre = 30000, tankTrimPeak = 60;
            // The VCXO slope (Hz/V, as the alignment scales it) for which the 15 Hz loop gain is 1:1.
            const double kv = 300 / 3.9374932920934915;
            var session = Hardware();
            var module = Open(session);
            module.Initialize();
            // With gate g in the count-interval register the counter reads round(1e7 × (g + 1) ×
            // 1e-7), e.g. 1000 for g = 999.
            ExternalReference(session, module, 10e6);
            int tankTrim = module.Reg.TankTrim.Address, refAdj = module.Reg.RefAdj.Address, manualTune = module.Reg.ManualTune.Address;
            Func<MockSession, double> tune = s => s[manualTune] * 0.3 / 4096;
            int sample = 0;
            // The level peaks at 1.45 at tank trim 60 and falls quadratically: at 50 it is 1.45 −
            // 2e-4 × 100 = 1.43. A manual-tune value of 4096 gives 0.3 V.
            session.SetABus((int)ABusNode_Reference._100MhzMuatOutputLvl, s => 1.45 - 2e-4 * Math.Pow(s[tankTrim] - tankTrimPeak, 2));
            // The ramp set next uses one counter over all reads, 80 µs per read, restarting every
            // 1024. With RefAdj 32000 and zero tune it rises 2π × 0.1 × 80e-6 ≈ 5.0e-5 per read.
            session.SetABus((int)ABusNode_Reference._100MhzMuatTuneVoltDiv3, tune);
            // The phase detector ramps at the frequency offset: the OCXO's from the centre, and the VCXO's with the tune voltage.
            session.SetABus((int)ABusNode_Reference.FPGA_to_ABus, s =>
                1.5 + 2 * Math.PI * (5e-5 * Math.Abs(s[refAdj] - refAdjCentre) + kv / 10 * tune(s)) * (sample++ % 1024) * 80e-6);
            // Read before aligning, so the successful and failed runs below can both be compared
            // with it.
            int control = module.Reg.PluginControl.Read();
            var manager = new CalibrationManager(module);

            module.RunAlignment(manager, 0);

            Assert.True(manager.Completed.Wait(60000));
            Assert.Null(manager.Exception);
            Assert.Equal(AlignDoneStatusEnum.Success, manager.Done.Status);
            Assert.Equal(100, manager.Progress.Last());
            Assert.Contains(manager.Status, s => s.StartsWith("Finished. Calibrated Tank Trim register setting is 60"));
            Assert.Contains(BaseCal.AlignMgr.Results, r => r.Length == 1 && r[0] is int peak && peak == tankTrimPeak);
            Assert.InRange(module.Cal.OcxoCal.Query(), refAdjCentre - 50, refAdjCentre + 50);
            Assert.Equal(tankTrimPeak, module.Cal.TankTrimCal.Query());
            Assert.InRange(module.Cal.PllGainCal.Query().narrowBandPllGain, 127, 129);
            // 256 q / (q + 1) with q = 1200 / (15.0083 kv), the 60 Hz loop.
            Assert.InRange(module.Cal.PllGainCal.Query().wideBandPllGain, 130, 132);
            Assert.Equal(module.Cal.OcxoCal.Query(), module.Reg.RefAdj.Read());
            Assert.Equal(tankTrimPeak, module.Reg.TankTrim.Read());
            Assert.Equal(module.Cal.PllGainCal.Query().narrowBandPllGain, module.Reg.PllGain.Read());
            Assert.Equal(control, module.Reg.PluginControl.Read());

            // A failed alignment leaves the registers as they were too.
            session.SetABus((int)ABusNode_Reference._100MhzMuatOutputLvl, s => 0.5);
            // With the level held at 0.5, below the 1.45 peak, the OCXO Align called directly must
            // throw, and RefAdj must still match the stored calibration.
            var error = Assert.Throws<Exception>(() => module.Cal.OcxoCal.Align(BaseCal.AlignMgr, new object[] { module }, null, new AlignDoneStatusEventArgs()));
            Assert.StartsWith("OCXO Alignment failed. MUAT level too low", error.Message);
            Assert.Equal(module.Cal.OcxoCal.Query(), module.Reg.RefAdj.Read());
            Assert.Equal(control, module.Reg.PluginControl.Read());

            // With ExtRefPresent cleared the next alignment fails on the missing reference and
            // keeps the tank trim from the earlier success.
            SetStatus(session, module, Agilent.ModularInstruments.M9300.Registers.PluginCarrierStatusBF.ExtRefPresent, false);
            manager = new CalibrationManager(module);
            module.RunAlignment(manager, 0);
            Assert.True(manager.Completed.Wait(10000));
            Assert.Equal("Missing external reference at Reference module 'Ref In'.", manager.Exception.Message);
            Assert.Equal(AlignDoneStatusEnum.Failed, manager.Done.Status);
            Assert.Equal(tankTrimPeak, module.Reg.TankTrim.Read());
            Assert.Equal(control, module.Reg.PluginControl.Read());
            module.Close();
        }
    }
}
