/*
 * Checks that Initialize resets the module into a locked state with a green LED, both on hardware
 * and in simulation. A second Initialize on a session that is already initialised adopts the
 * existing register contents and settings instead of resetting them.
 */
using Agilent.ModularInstruments.M9300.Registers;
using Xunit;
using static ReferenceDriver.Tests.Device;

namespace ReferenceDriver.Tests
{
    public class StartTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Initialize_ResetsTheModuleAndLocksWithTheLedGreen(bool simulate)
        {
            var session = Hardware();
            var module = Open(session, $"Simulate={simulate} SkipPonTests=true");
            module.Initialize();

            Assert.Equal(0x9300, module.Reg.GetRegForCarrier(PluginCarrierReg.IsInitialized).Read());
            Assert.True(module.Locked);
            Assert.True(LedGreen(module));
            Assert.Equal(0, module.Reg.Control.Field(SlugCarrierControlBF.LedRed).Read());
            module.Close();
        }

        [Fact]
        public void Initialize_OnAnInitialisedModule_AttachesToItsSettings()
        {
            var session = Hardware();
            var first = Open(session);
            first.Initialize();
            first.Enable100MhzOutput3 = false;
            first.Out10MHzEnable = false;
            first.OutOcxoEnable = true;
            first.Apply();
            ExternalReference(session, first, 25e6);
            first.SetExternalReference(true, 25e6);
            // The snapshot is taken after every change, so the second module must leave the
            // register exactly as it is.
            int control = first.Reg.PluginControl.Read();

            var second = Open(session);
            second.Initialize();

            Assert.Equal(control, second.Reg.PluginControl.Read());
            Assert.False(second.Enable100MhzOutput3);
            // Output4 was never changed and stays on, so only the changed settings differ from the
            // defaults.
            Assert.True(second.Enable100MhzOutput4);
            Assert.False(second.Out10MHzEnable);
            Assert.True(second.OutOcxoEnable);
            Assert.True(second.UseExternalReference);
            // The reference frequencies are recovered to within 1e-3 Hz.
            Assert.Equal(25e6, second.RefFrequency, 1e-3);
            Assert.Equal(25e6, second.ExternalReferenceFrequency, 1e-3);
            second.Close();
            first.Close();
        }
    }
}
