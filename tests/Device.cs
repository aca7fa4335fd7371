using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Agilent.ModularInstruments.M9300;
using Agilent.ModularInstruments.M9300.Registers;
using Keysight.ModularInstruments.Common.IO;

namespace ReferenceDriver.Tests
{
    /// <summary>Opens modules as the example does, on a MockSession made to act as a module's hardware.</summary>
    internal static class Device
    {
        /// <summary>A session with transactioning (carrier FPGA 0x52) and a plug-in FPGA that verifies lock.</summary>
        internal static MockSession Hardware() => new MockSession { CarrierFpgaVersion = 0x52, PluginFpgaVersion = 0x30 };

        /// <summary>Opens a module; its event register clears the bits written as 1, as the hardware's does.</summary>
        internal static ReferenceModule Open(MockSession session, string options = "SkipPonTests=true")
        {
            var module = new ReferenceModule(null, "Reference", 0, session, session,
                options.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(o => o.Split('=')).ToDictionary(p => p[0], p => p[1]));
            int events = module.Reg.Event.Address;
            session.Hook(events, onWrite: v => session[events] & ~v);
            return module;
        }

        /// <summary>The module lock register keeps its owner until it is cleared, as the hardware latch does.</summary>
        internal static void LockLatch(MockSession session, ReferenceModule module)
        {
            int address = module.Reg.ModuleLock.Address;
            session.Hook(address, onWrite: v => v == 0 || session[address] == 0 ? v : session[address]);
        }

        /// <summary>An external reference of the given frequency is present, and the counter counts it over the gate written.</summary>
        internal static void ExternalReference(MockSession session, ReferenceModule module, double hz)
        {
            int gate = module.Reg.RefCountInterval.Address;
            session.Hook(module.Reg.RefExtRefCount.Address, onRead: () => (long)Math.Round(hz * (session[gate] + 1) * 1e-7));
            SetStatus(session, module, PluginCarrierStatusBF.ExtRefPresent, true);
        }

        internal static void SetStatus(MockSession session, ReferenceModule module, PluginCarrierStatusBF bit, bool set)
        {
            int address = module.Reg.Status.Address;
            session[address] = set ? session[address] | (1L << (int)bit) : session[address] & ~(1L << (int)bit);
        }

        internal static bool LedGreen(ReferenceModule module) => module.Reg.Control.Field(SlugCarrierControlBF.LedGreen).Read() == 1;

        /// <summary>Waits up to the time given for a condition.</summary>
        internal static bool Within(double seconds, Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
