using System;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Events;
using Keysight.ModularInstruments.Core.Breckenridge.Events;
using Agilent.ModularInstruments.M9300.Registers;

namespace Agilent.ModularInstruments.M9300
{
    /// <summary>
    /// Provides access to the interrupt capabilities of an <see cref="ICoreModule"/>.
    /// </summary>
    [System.Reflection.ObfuscationAttribute(Feature = "controlflow=false")]
    public sealed class ReferenceEvents : CommonCoreEvents
    {
        /// <summary>
        /// Internal event bit positions passed to the base wait mechanism; they are flags and may
        /// be combined into one mask.
        /// </summary>
        [Flags]
        internal enum EventBitsInternal
        {
            ABusComplete = 0x00000001,
            SlugFlashComplete = 0x00000002,
            FlashComplete = 0x00000004,
            RefCntComplete = 0x00000008,

            UserEvent = 0x00001000,
            Timer = 0x00002000,

            Trig4 = 0x04000000,
            Trig3 = 0x08000000,
            Trig2 = 0x10000000,
            Trig1 = 0x20000000,
        }

        private readonly IRegister mErrorReg;
        private readonly IRegister mStatusReg;

        internal ReferenceEvents(ICoreModule module, IRegister ErrorReg, IRegister ErrorMaskReg)
            : base(module.CommonReg)
        {
            mErrorReg = ErrorReg;
            mStatusReg = ((ReferenceReg)module.CommonReg).Status;
        }

        /// <summary>
        /// The OCXO lock status changes.
        /// </summary>
        public event EventHandler VcxoUnlockChanged
        {
            // Subscribes on the VcxoUnlocked event bit; adding a handler passes true to
            // AddHandler, and removing goes through the same bit.
            add { AddHandler(PluginCarrierEventBF.VcxoUnlocked, value, true); }
            remove { RemoveHandler(PluginCarrierEventBF.VcxoUnlocked, value); }
        }

        /// <summary>
        /// The external reference status changes.
        /// </summary>
        public event EventHandler ExtRefPresentChanged
        {
            // Raised on the ExtRefDrop bit, so both loss and return of the external reference come
            // through this one event.
            add { AddHandler(PluginCarrierEventBF.ExtRefDrop, value, true); }
            remove { RemoveHandler(PluginCarrierEventBF.ExtRefDrop, value); }
        }

        /// <summary>
        /// Creates an <see cref="ICoreWaitObject">object</see> that represents the specified event(s).
        /// The wait object can be waited on using the object's <see cref="ICoreWaitObject.WaitForEvent(int)">Wait</see> method,
        /// which blocks until the event is set.
        /// </summary>
        /// <param name="eventBits">
        /// A mask of event bits that specify the events that can satisfy the wait.
        /// <para>
        /// Only the bits listed in the <see cref="ReferenceEventBits"/> enum are valid for this module.
        /// </para>
        /// </param>
        /// <returns>An <see cref="ICoreWaitObject"/> instance.</returns>
        public ICoreWaitObject RegisterWaitForEvent(ReferenceEventBits eventBits)
        {
            // The public enum is cast straight to an int mask, so its values must match the
            // hardware event bit positions.
            return base.RegisterWaitForEvent((int)eventBits);
        }

        /// <summary>
        /// Gets the status of one or more interrupt-capable status flags.
        /// </summary>
        /// <param name="mask">A mask of one or more interrupt-capable status flags.
        /// <para>
        /// Only the flags listed in the InterruptStatusType enum are valid for this module.
        /// </para>
        /// </param>
        public bool EventStatus(ReferenceStatusBits mask)
        {
            return (mStatusReg.Read() & (int)mask) != 0;
        }

        /// <summary>
        /// Gets the status of one or more interrupt-capable error flags.
        /// </summary>
        /// <param name="mask">A mask of one or more interrupt-capable error flags.
        /// <para>
        /// Only the flags listed in the InterruptStatusType enum are valid for this module.
        /// </para>
        /// </param>
        public bool EventStatus(ReferenceErrorBits mask)
        {
            return (mErrorReg.Read() & (int)mask) != 0;
        }

        internal ICoreWaitObject RegisterWaitForEvent(EventBitsInternal eventBits)
        {
            return base.RegisterWaitForEvent((int)eventBits);
        }

        internal event EventHandler RfFlashCmdComplete
        {
            add { AddHandler(PluginCarrierEventBF.SlugFlashComplete, value, true); }
            remove { RemoveHandler(PluginCarrierEventBF.SlugFlashComplete, value); }
        }

        internal event EventHandler RfFlashCmdError
        {
            // Uses error bit value 0 rather than a named CommonErrorBF member.
            add { AddHandler((CommonErrorBF)0, value, true); }
            remove { RemoveHandler((CommonErrorBF)0, value); }
        }

        internal event EventHandler RefCntComplete
        {
            add { AddHandler(PluginCarrierEventBF.RefCntComplete, value, true); }
            remove { RemoveHandler(PluginCarrierEventBF.RefCntComplete, value); }
        }

        internal event EventHandler Timer
        {
            add { AddHandler(PluginCarrierEventBF.Timer, value, true); }
            remove { RemoveHandler(PluginCarrierEventBF.Timer, value); }
        }
    }
}
