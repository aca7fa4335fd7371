/*
 * Reads the reference module's analog-bus (ABus) monitor nodes through the carrier ABus base
 * class. It adds per-node scaling and a temperature conversion. When the module is a
 * ReferenceModule, it also wraps every capture and read in the module's shared resource lock. The
 * constructor builds the node table and then adjusts single entries. StartCapture and both
 * ReadABusNode overloads wait up to 5000 ms for the lock, do their work, and release it in a
 * finally block. For any other module type, every call goes straight to the base class with no
 * locking.
 */
using System;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Breckenridge.ABus;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using RegisterSetType = Agilent.ModularInstruments.M9300.Registers;

namespace Agilent.ModularInstruments.M9300
{
    internal class ReferenceABus : ABusSlugOnComCarrierT<ABusNode_Reference>
    {
        /// <summary>
        /// Null when the module passed in is not a ReferenceModule; every override checks this
        /// first and then skips all locking.
        /// </summary>
        private readonly ReferenceModule mSharedReferenceModule;
        /// <summary>
        /// Kept so StartCapture can re-check the select register while holding the lock.
        /// </summary>
        private readonly IRegister mRfAbusSelectReg;

        /// <summary>
        /// Control and sample-period registers taken from the common register set; StartCapture
        /// re-checks both before each capture.
        /// </summary>
        private readonly IRegister mAbusCtrlReg;
        private readonly IRegister mAbusPeriodReg;

        /// <summary>
        /// How long each override waits for the module resource lock before it throws
        /// ResourceLockingException.
        /// </summary>
        private const int LOCK_TIMEOUT_MILLIS = 5000;

        public ReferenceABus(ICoreModule modulebase, IBitField RfAbusSelectBF, IRegister RfAbusSelectReg)
            : base(modulebase, RfAbusSelectBF, RfAbusSelectReg)
        {
            mSharedReferenceModule = modulebase as ReferenceModule;

            mRfAbusSelectReg = RfAbusSelectReg;
            
            // The explicit casts require ABusCntrl and ABusSmplPer to be Reg32Enumerable; any
            // other type throws InvalidCastException during construction.
            mAbusCtrlReg = ((Reg32Enumerable)modulebase.CommonReg.ABusCntrl).GetReg;
            mAbusPeriodReg = ((Reg32Enumerable)modulebase.CommonReg.ABusSmplPer).GetReg;

            CreateAndInitializeNodeInfoArray(typeof(ABusNode_Reference), out mNodeInfoArraySlug);

            // These scaling factors are the dividers in front of the ADC on the 13.9 V rails and
            // ktmp; the node array has to exist first, so this must follow
            // CreateAndInitializeNodeInfoArray.
            mNodeInfoArraySlug[(int)ABusNode_Reference.P13_9VReg].Scaling = 0.5f;
            mNodeInfoArraySlug[(int)ABusNode_Reference.N13_9VReg].Scaling = 0.5f;
            mNodeInfoArraySlug[(int)ABusNode_Reference.ktmp].Scaling = 0.337952f;
            // Temp gets a conversion routine and Celsius units rather than a scaling factor.
            mNodeInfoArraySlug[(int)ABusNode_Reference.Temp].Convert = ConversionRoutine_Temp;
            mNodeInfoArraySlug[(int)ABusNode_Reference.Temp].Units = "C";
        }

        /// <summary>
        /// Linear map from the ABus reading to degrees Celsius; for example 0.75 gives 0.75 × 100 −
        /// 50 = 25 C, and 0.5 gives 0 C.
        /// </summary>
        private static double ConversionRoutine_Temp(double abusReading)
        {
            return (abusReading * 100) - 50;
        }

        public override void StartCapture()
        {
            if (mSharedReferenceModule == null)
            {
                base.StartCapture();
                return;
            }

            // On timeout the exception is thrown before any register has been touched, and its
            // message carries the instance id and the lock.
            if (!mSharedReferenceModule.WaitForModuleResourceLock(LOCK_TIMEOUT_MILLIS, out _))
            {
                throw new ResourceLockingException(string.Format("Failed to acquire reference lock.  InstanceId = {0}, Lock={1}", mSharedReferenceModule.GetInstanceId, mSharedReferenceModule.ModuleResourceLock));
            }

            try
            {
                // Each of the three registers is compared before and after UpdateRegVal, and any
                // change marks TimebaseSelectCustom as a pending property change; a change in one
                // or in all three sets the same single flag.
                if (mRfAbusSelectReg != null)
                {
                    int prevValue = mRfAbusSelectReg.Value32;
                    mRfAbusSelectReg.UpdateRegVal();
                    if (prevValue != mRfAbusSelectReg.Value32)
                    {
                        SetPropertyChangePending(ABusBase.PropertyChanged.TimebaseSelectCustom);
                    }
                }

                if (mAbusCtrlReg != null)
                {
                    int prevValue = mAbusCtrlReg.Value32;
                    mAbusCtrlReg.UpdateRegVal();
                    if (prevValue != mAbusCtrlReg.Value32)
                    {
                        SetPropertyChangePending(ABusBase.PropertyChanged.TimebaseSelectCustom);
                    }
                }

                if (mAbusPeriodReg != null)
                {
                    int prevValue = mAbusPeriodReg.Value32;
                    mAbusPeriodReg.UpdateRegVal();
                    if (prevValue != mAbusPeriodReg.Value32)
                    {
                        SetPropertyChangePending(ABusBase.PropertyChanged.TimebaseSelectCustom);
                    }
                }

                // The base capture runs inside the lock, after any pending-change flag has been
                // set.
                base.StartCapture();
            }
            finally
            {
                // Releases the lock even when a register update or the base capture throws.
                mSharedReferenceModule.UnlockModule();
            }
        }

        /// <summary>
        /// Single-value read wrapped in the same lock, timeout and release steps as StartCapture.
        /// </summary>
        protected override double ReadABusNode(ushort averages, out string units)
        {
            if (mSharedReferenceModule == null)
            {
                return base.ReadABusNode(averages, out units);
            }

            if (!mSharedReferenceModule.WaitForModuleResourceLock(LOCK_TIMEOUT_MILLIS, out _))
            {
                throw new ResourceLockingException(string.Format("Failed to acquire reference lock.  InstanceId = {0}, Lock={1}", mSharedReferenceModule.GetInstanceId, mSharedReferenceModule.ModuleResourceLock));
            }

            try
            {
                return base.ReadABusNode(averages, out units);
            }
            finally
            {
                mSharedReferenceModule.UnlockModule();
            }
        }

        /// <summary>
        /// Multi-sample read that returns the samples plus min, max and units, locked the same way
        /// as the single-value read.
        /// </summary>
        protected override double[] ReadABusNode(ushort adcSamplePeriod, ushort averages, ushort samples, out double min, out double max, out string units)
        {
            if (mSharedReferenceModule == null)
            {
                return base.ReadABusNode(adcSamplePeriod, averages, samples, out min, out max, out units);
            }

            if (!mSharedReferenceModule.WaitForModuleResourceLock(LOCK_TIMEOUT_MILLIS, out _))
            {
                throw new ResourceLockingException(string.Format("Failed to acquire reference lock.  InstanceId = {0}, Lock={1}", mSharedReferenceModule.GetInstanceId, mSharedReferenceModule.ModuleResourceLock));
            }

            try
            {
                return base.ReadABusNode(adcSamplePeriod, averages, samples, out min, out max, out units);
            }
            finally
            {
                mSharedReferenceModule.UnlockModule();
            }
        }
    }
}
