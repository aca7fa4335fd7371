// Stand-in for the PXIe module hardware and its VISA session: MockSession is the device for every
// run here. It holds a register space, the boards' flash files, the ABus readings and the events.
using System;
using System.Collections.Generic;
using Keysight.ModularInstruments.Core.Breckenridge.Utility;
using Keysight.ModularInstruments.Core.Register;

namespace Keysight.ModularInstruments.Common.IO
{
    public interface ISession
    {
        bool IsSessionLocked { get; }
    }

    /// <summary>
    /// The device. Modules opened on the same session share its register space. Reads return what
    /// was last written unless the host hooks an address; ABus nodes read what the host set, else
    /// the attached HardwareSimulation's nominal counts, else 0.
    /// </summary>
    public class MockSession : ISession, IRegDriver
    {
        public const int CarrierVersionAddress = 1072;
        public const int PluginVersionAddress = 1340;

        private readonly Dictionary<int, long> mRegs = new Dictionary<int, long>();
        private readonly Dictionary<int, Func<long, long>> mWriteHooks = new Dictionary<int, Func<long, long>>();
        private readonly Dictionary<int, Func<long>> mReadHooks = new Dictionary<int, Func<long>>();
        private readonly Dictionary<int, Func<MockSession, double>> mABus = new Dictionary<int, Func<MockSession, double>>();
        private readonly Dictionary<(int, int), byte[]> mFiles = new Dictionary<(int, int), byte[]>();

        public string Model { get; set; } = "M9300A";
        public string[] BoardRevisions { get; } = { "", "" };
        public string[] SerialNumbers { get; } = { "", "" };
        public bool IsSessionLocked { get; set; }
        public HardwareSimulation Simulation { get; set; }

        /// <summary>Carrier FPGA version, held in the upper 16 bits of the version register.</summary>
        public int CarrierFpgaVersion { set { this[CarrierVersionAddress] = value << 16; } }
        public int PluginFpgaVersion { set { this[PluginVersionAddress] = value; } }

        /// <summary>Raw register storage, past any hook.</summary>
        public long this[int address]
        {
            get { lock (mRegs) { return mRegs.TryGetValue(address, out long v) ? v : 0; } }
            set { lock (mRegs) { mRegs[address] = value; } }
        }

        /// <summary>Makes a register act as the hardware's does: onWrite gives the value stored for a
        /// value written, onRead the value read.</summary>
        public void Hook(int address, Func<long, long> onWrite = null, Func<long> onRead = null)
        {
            lock (mRegs)
            {
                if (onWrite != null) mWriteHooks[address] = onWrite;
                if (onRead != null) mReadHooks[address] = onRead;
            }
        }

        public int Read32(int address) { return (int)Read64(address); }
        public void Write32(int address, int value) { Write64(address, value); }

        public long Read64(int address)
        {
            Func<long> hook;
            lock (mRegs) { mReadHooks.TryGetValue(address, out hook); }
            return hook != null ? hook() : this[address];
        }

        public void Write64(int address, long value)
        {
            Func<long, long> hook;
            lock (mRegs) { mWriteHooks.TryGetValue(address, out hook); }
            this[address] = hook != null ? hook(value) : value;
        }

        /// <summary>Sets the volts an ABus node gives the ADC, as a function of the device.</summary>
        public void SetABus(int node, Func<MockSession, double> volts)
        {
            lock (mABus) { mABus[node] = volts; }
        }

        /// <summary>One ABus reading of a node, in counts of 32768 per 10 V.</summary>
        public double ReadABusCounts(int node)
        {
            Func<MockSession, double> volts;
            lock (mABus) { mABus.TryGetValue(node, out volts); }
            if (volts != null) return volts(this) * 32768 / 10;
            return Simulation != null ? Simulation.PluginABusNominal(node) : 0;
        }

        public void SetFile(int board, int file, byte[] data)
        {
            lock (mFiles) { mFiles[(board, file)] = data; }
        }

        public byte[] GetFile(int board, int file)
        {
            lock (mFiles) { return mFiles.TryGetValue((board, file), out byte[] data) ? data : null; }
        }

        public event Action<int> EventRaised;

        /// <summary>Raises the given event bits to every module's events and wait objects.</summary>
        public void RaiseEvent(int bits)
        {
            EventRaised?.Invoke(bits);
        }
    }

}

namespace Keysight.ModularInstruments.Core.Breckenridge.Utility
{
    using Keysight.ModularInstruments.Common.IO;

    /// <summary>Simulated analog readings a module attaches to its session.</summary>
    public abstract class HardwareSimulation
    {
        protected HardwareSimulation(MockSession session, string modelNumber) { }

        public int PluginABusNominal(int node) { return GetPluginABusNominal(node); }

        protected abstract int GetPluginABusNominal(int node);
    }
}

namespace Keysight.ModularInstruments.Core.Register
{
    /// <summary>Register access to the device.</summary>
    public interface IRegDriver
    {
        int Read32(int address);
        void Write32(int address, int value);
        long Read64(int address);
        void Write64(int address, long value);
    }
}
