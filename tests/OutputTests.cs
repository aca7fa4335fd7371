/*
 * Checks how output switches reach the hardware. Property setters only mark a change as pending,
 * Apply writes the pending changes into the plugin control register and moves only their bits, and
 * ReReadRegistersFromHw brings the cached properties back in line with a value poked straight into
 * the session. The second test shows that DriveBackPlaneReference skips the pending step: it is
 * written to two registers at once and counts as one transaction.
 */
using System.Linq;
using Agilent.ModularInstruments.M9300.Registers;
using Xunit;
using static ReferenceDriver.Tests.Device;

namespace ReferenceDriver.Tests
{
    public class OutputTests
    {
        [Fact]
        public void Outputs_ReachTheDeviceOnApply_AndOnlyTheChangedOnesMove_AndPendUntilThen()
        {
            var session = Hardware();
            var module = Open(session);
            module.Initialize();
            // After Initialize every output port is on at 100 MHz, the 10 MHz output is on and the
            // 100 MHz backplane output is off.
            Assert.All(module.OutputPorts, p => Assert.True(p.OutputEnabled && p.Frequency == 100e6));
            Assert.True(module.Out10MHzEnable);
            Assert.False(module.Out100MhzBpEnable);
            // The baseline is taken after Initialize, so the later expected value differs from it
            // only by the four bits cleared below.
            int before = module.Reg.PluginControl.Read();
            module.Apply();
            Assert.False(module.AnyPropertyChangePending);

            module.Enable100MhzOutput2 = false;
            Assert.True(module.AnyPropertyChangePending);
            // OutputPorts is zero-based: index 3 is the same output as Enable100MhzOutput4, as the
            // asserts below show.
            module.OutputPorts[3].OutputEnabled = false;
            module.Out10MHzEnable = false;
            // Turning the OCXO output on clears its register bit, so all four changes here appear
            // as cleared bits in one mask.
            module.OutOcxoEnable = true;
            module.Apply();
            Assert.False(module.AnyPropertyChangePending);

            // Out2 and Out4 are bits 9 and 11, the 10 MHz output bit 2, the OCXO output-off bit 29.
            Assert.Equal(before & ~(1 << 9 | 1 << 11 | 1 << 2 | 1 << 29), module.Reg.PluginControl.Read());
            Assert.Equal(new[] { true, false, true, false, true }, module.OutputPorts.Select(p => p.OutputEnabled));
            Assert.False(module.Enable100MhzOutput4);
            Assert.False(module.Out10MHzEnable);
            Assert.True(module.OutOcxoEnable);

            // Writing the baseline into the session bypasses the driver, so only the re-read can
            // return the cached properties to their initial values.
            session[module.Reg.PluginControl.Address] = before;
            module.ReReadRegistersFromHw();
            Assert.True(module.Enable100MhzOutput2 && module.Enable100MhzOutput4 && module.Out10MHzEnable);
            Assert.False(module.OutOcxoEnable);
            module.Close();
        }

        [Fact]
        public void DriveBackPlaneReference_IsWrittenAtOnce_AndBumpsTheTransactionId()
        {
            var session = Hardware();
            var module = Open(session);
            module.Initialize();
            int transaction = module.TransactionID;

            // No Apply follows; the reads below see the new value straight away.
            module.DriveBackPlaneReference = false;

            Assert.Equal(0, module.Reg.Control.Field(SlugCarrierControlBF.En10MhzBpDrive).Read());
            Assert.Equal(0, module.Reg.PluginControl.Field(PluginCntrlBF.En10MhzToBP).Read());
            Assert.Equal(transaction + 1, module.TransactionID);
            module.DriveBackPlaneReference = true;
            Assert.Equal(1, module.Reg.Control.Field(SlugCarrierControlBF.En10MhzBpDrive).Read());
            module.Close();
        }
    }
}
