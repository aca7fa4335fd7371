/*
 * Wraps one of the reference module's 100 MHz outputs as a port. Its name and frequency are fixed
 * when it is built, and its enable state is kept outside the object. Reading or writing
 * OutputEnabled passes the stored output id to the getter or setter delegate that the creator
 * supplied, and Dispose drops both delegates.
 */
using System;
using Keysight.ModularInstruments;

namespace Agilent.ModularInstruments.M9300
{
    public class ClockOutputPort : IClockOutputPort, IDisposable
    {
        /// <summary>
        /// Identifies the output that every enable call addresses; it is set once in the
        /// constructor.
        /// </summary>
        private readonly ReferenceModule._100MhzOutput mId;

        internal ClockOutputPort(
            ReferenceModule._100MhzOutput id, 
            String name, 
            Double frequency, 
            GetClockOutputPortEnableDelegate getDelegate, 
            SetClockOutputPortEnableDelegate setDelegate)
        {
            mId = id;
            Name = name;
            Frequency = frequency;
            mGetEnable = getDelegate;
            mSetEnable = setDelegate;
        }

        #region Public Properties

        public String Name { get; private set; }
        public Double Frequency { get; private set; }
        /// <summary>
        /// Nothing is cached: each get calls the getter delegate again and each set goes straight
        /// to the setter delegate, so after Dispose has nulled them either accessor throws
        /// NullReferenceException.
        /// </summary>
        public Boolean OutputEnabled
        {
            get
            {                
                return mGetEnable(mId);
            }
            set
            {
                mSetEnable(mId, value);                
            }
        }

        #endregion

        #region Private Properties

        private GetClockOutputPortEnableDelegate mGetEnable;
        private SetClockOutputPortEnableDelegate mSetEnable;

        #endregion

        #region Interior Classes

        internal delegate Boolean GetClockOutputPortEnableDelegate(ReferenceModule._100MhzOutput select);
        internal delegate void SetClockOutputPortEnableDelegate(ReferenceModule._100MhzOutput select, Boolean enable);

        #endregion


        #region IDisposable Members

        public void Dispose()
        {
            mGetEnable = null;
            mSetEnable = null;
        }

        #endregion
    }
}
