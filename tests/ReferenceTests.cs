/*
 * Tests the external reference path against a session whose registers can be hooked on read or
 * write. Hooks record the values written to the PLL gain and time-bump registers, and they inject
 * unlock status so the lock sequence can be steered. The tests also cover the frequency counter,
 * splitting a time shift into bumps, and refusing out-of-range settings. A missing reference
 * leaves the module unlocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Agilent.ModularInstruments.M9300.Registers;
using Keysight.ModularInstruments.Core.Utility;
using Xunit;
using static ReferenceDriver.Tests.Device;

namespace ReferenceDriver.Tests
{
    public class ReferenceTests
    {
        [Fact]
        public void ExternalReference_ConfiguresThePllAndLocks()
        {
            var session = Hardware();
            var module = Open(session);
            module.Initialize();
            ExternalReference(session, module, 25e6);
            var gains = new List<long>();
            // The hook records each PllGain write in order and returns the value unchanged, so the
            // write still lands.
            session.Hook(module.Reg.PllGain.Address, onWrite: v => { gains.Add(v); return v; });

            module.ExternalReferenceFrequency = 25e6;
            module.UseExternalReference = true;

            Assert.Equal(2, module.Reg.PluginControl.Field(PluginCntrlBF.RefSelect).Read());
            Assert.Equal(2, module.Reg.PluginControl.Field(PluginCntrlBF.RefDiv).Read());
            Assert.Equal(8, module.Reg.PluginControl.Field(PluginCntrlBF.PllMode).Read());
            // Worked number: 3e8 / 25e6 is 12, so the period register holds 12 × 2^57, which is
            // 1729382256910270464 and still fits in a long.
            Assert.Equal((long)Math.Round(Math.Pow(2, 57) * 3e8 / 25e6), module.Reg.RefPllRefPeriod.Read());
            // The default gains 0x49 (wide) and 0x72 (narrow), rescaled from 10 MHz to the divided 8.33 MHz.
            Assert.Equal(new long[] { 83, 126 }, gains);
            Assert.Equal(25e6, module.RefFrequency);
            Assert.True(module.Locked);
            Assert.True(LedGreen(module));

            // A brief unlock on the first pass of the wide- and of the narrow-band loop: the lock is
            // timed again from there, so the PLL settles well before the 2 s timeout.
            int events = module.Reg.Event.Address, status = module.Reg.Status.Address;
            var modes = new HashSet<int>();
            bool unlock = false;
            // The event register acts as write-one-to-clear: the written bits are removed from the
            // stored value.
            session.Hook(events, onWrite: v =>
            {
                // HashSet.Add returns false for a mode it has already seen, so each PllMode gets
                // an unlock only on its first pass.
                unlock = (v >> (int)PluginCarrierEventBF.VcxoUnlocked & 1) == 1 && modes.Add(module.Reg.PluginControl.Field(PluginCntrlBF.PllMode).Value);
                return session[events] & ~v;
            });
            // Status reads report VcxoUnlocked only while the latest event write armed the unlock.
            session.Hook(status, onRead: () => unlock ? session[status] | 1L << (int)PluginCarrierStatusBF.VcxoUnlocked : session[status]);
            var watch = Stopwatch.StartNew();
            module.SetExternalReference(true, 25e6);
            Assert.InRange(watch.ElapsedMilliseconds, 0, 1000);
            // Mode 8 is the final narrow-band mode, the one read back in the first half of this
            // test.
            Assert.Equal(new[] { 4, 8 }, modes);
            Assert.True(module.Locked);
            module.Close();
        }

        [Fact]
        public void MeasureExtRefFrequency_CountsOverTheGate_OrIsNaNWithoutAReference()
        {
            var session = Hardware();
            var module = Open(session);
            module.Initialize();
            ExternalReference(session, module, 25e6);

            // The default call and the 250 argument must both measure 25 MHz to within 1e-3 Hz.
            Assert.Equal(25e6, module.MeasureExtRefFrequency(), 1e-3);
            Assert.Equal(25e6, module.MeasureExtRefFrequency(250), 1e-3);
            Assert.Equal(25e6, module.MeasuredExternalReferenceFrequency, 1e-3);
            // 100 Hz resolution is a 20 ms gate of 100 ns ticks.
            Assert.Equal(199999, module.Reg.RefCountInterval.Read());

            // Without a reference present the measurement returns NaN instead of throwing.
            SetStatus(session, module, PluginCarrierStatusBF.ExtRefPresent, false);
            Assert.True(double.IsNaN(module.MeasureExtRefFrequency()));
            module.Close();
        }

        [Fact]
        public void TimeShift_WritesFullScaleBumpsThenTheRemainder()
        {
            var session = Hardware();
            var module = Open(session);
            var bumps = new List<long>();
            session.Hook(module.Reg.RefTimeBump.Address, onWrite: v => { bumps.Add(v); return v; });

            // The expected values imply 2^32 counts per 10 ns. Two int.MaxValue bumps cover about
            // 10 ns, and 0.2 × 2^32 covers the remaining 2 ns.
            module.TimeShift(12e-9);

            Assert.Equal(3, bumps.Count);
            Assert.Equal(int.MaxValue, bumps[0]);
            Assert.Equal(int.MaxValue, bumps[1]);
            Assert.Equal(0.2 * Math.Pow(2, 32), bumps[2], 1.0);
            module.Close();
        }

        [Fact]
        public void OutOfRangeSettings_AreRefused_AndALostReferenceUnlocks()
        {
            var session = Hardware();
            var module = Open(session);
            module.Initialize();
            ExternalReference(session, module, 10e6);

            // Each out-of-range value is refused with InvalidParameterException, for a property
            // setter and for a method alike.
            Assert.Throws<InvalidParameterException>(() => module.ExternalReferenceFrequency = 0.5e6);
            Assert.Throws<InvalidParameterException>(() => module.SetExternalReference(true, 111e6));
            Assert.Throws<InvalidParameterException>(() => module.TimeShift(2e-7));
            Assert.Throws<InvalidParameterException>(() => module.TimeShift(-2e-7));

            module.UseExternalReference = true;
            Assert.True(module.Locked);
            // Only ExtRefPresent changes here, yet Locked turns false; VcxoUnlocked is not needed
            // for that.
            SetStatus(session, module, PluginCarrierStatusBF.ExtRefPresent, false);
            Assert.False(module.Locked);
            module.Close();
        }
    }
}
