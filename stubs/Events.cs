// Stand-in for the instrument framework's events: handlers and wait objects on the module's event
// bits as the device (MockSession) raises them, hardware events and the status events a host reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Keysight.ModularInstruments.Core.Breckenridge.Registers;
using Keysight.ModularInstruments.Core.Events;
using Keysight.ModularInstruments.Core.Register;

namespace Keysight.ModularInstruments.Core.Events
{
    public interface ICoreWaitObject
    {
        /// <summary>Blocks until the event is raised or the time passes; true if it was raised.</summary>
        bool WaitForEvent(int millis);
    }

    public enum CoreHardwareEventTypes { UnexpectedHardwareState, SharedSettingChanged }

    public interface IHardwareEventArgs
    {
        object Type { get; }
        string Message { get; }
    }

    public class CoreHardwareEventArgs : IHardwareEventArgs
    {
        public CoreHardwareEventArgs(CoreHardwareEventTypes type, string message)
        {
            Type = type;
            Message = message;
        }

        public object Type { get; }
        public string Message { get; }
    }
}

namespace Keysight.ModularInstruments.Core.Breckenridge.Events
{
    public class CommonCoreEvents
    {
        private class WaitObject : ICoreWaitObject
        {
            internal readonly int Mask;
            internal readonly ManualResetEventSlim Raised = new ManualResetEventSlim();

            internal WaitObject(int mask) { Mask = mask; }

            public bool WaitForEvent(int millis) { return Raised.Wait(millis); }
        }

        private readonly CommonCarrierReg mRegs;
        private readonly List<(int Mask, EventHandler Handler)> mHandlers = new List<(int, EventHandler)>();
        private readonly List<WaitObject> mWaits = new List<WaitObject>();

        protected CommonCoreEvents(CommonCarrierReg regs)
        {
            mRegs = regs;
            regs.Module.Session.EventRaised += OnEventRaised;
        }

        /// <summary>The mask of an event field, at its place in the event register.</summary>
        private int Mask(Enum field) { return 1 << ((BitField)mRegs.EventStatus.Field(Convert.ToUInt32(field))).Low; }

        protected void AddHandler(Enum field, EventHandler handler, bool enable)
        {
            lock (mHandlers) { mHandlers.Add((Mask(field), handler)); }
        }

        protected void RemoveHandler(Enum field, EventHandler handler)
        {
            lock (mHandlers) { mHandlers.Remove((Mask(field), handler)); }
        }

        protected ICoreWaitObject RegisterWaitForEvent(int mask)
        {
            var wait = new WaitObject(mask);
            lock (mWaits) { mWaits.Add(wait); }
            return wait;
        }

        private void OnEventRaised(int bits)
        {
            List<EventHandler> handlers;
            lock (mHandlers) { handlers = mHandlers.Where(h => (h.Mask & bits) != 0).Select(h => h.Handler).ToList(); }
            handlers.ForEach(h => h(this, EventArgs.Empty));
            lock (mWaits)
            {
                foreach (WaitObject wait in mWaits.Where(w => (w.Mask & bits) != 0).ToList())
                {
                    wait.Raised.Set();
                    mWaits.Remove(wait);
                }
            }
        }
    }

    /// <summary>The module's status events, kept for the host.</summary>
    public class StatusEventRegister
    {
        private long mBits;

        public void SetStatusEvent(Enum bits) { Interlocked.Or(ref mBits, Convert.ToInt64(bits)); }

        public bool IsSet(Enum bits) { return (Interlocked.Read(ref mBits) & Convert.ToInt64(bits)) != 0; }
    }
}
