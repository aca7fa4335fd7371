/*
 * Internal self test for the reference module, built on the common RF module test. Input
 * validation casts the test scope to ReferenceModule and reports an error through the error log
 * when it is not one. TestModule relies on the field that validation sets, so validation must run
 * first. After the base tests, the analog trigger test runs only while the first PXI session is
 * locked. The calibration check records whether every calibration model holds non-default data.
 */
namespace Agilent.ModularInstruments.M9300.InternalTest
{
    using System;
    using Keysight.ModularInstruments;
    using Keysight.ModularInstruments.Core.Utility;
    using Keysight.ModularInstruments.Core.Module;
    using Keysight.ModularInstruments.Core;
    using Keysight.ModularInstruments.M9xxxSupport.InternalTests;
    using Keysight.ModularInstruments.Core.Breckenridge.Module;

    /// <summary>
    /// Sample Test for Internal Test
    /// </summary>
    public class Test : CommonRfModuleTest
    {
        /// <summary>
        /// Null until ValidateHardware runs, and it stays null there when the scope is some other
        /// module type.
        /// </summary>
        private ReferenceModule mReference;
        private const string REFERENCE_MODEL = "M9300A";
        private const string NAME = "M9300 Test";

        /// <summary>
        /// Initializes a new instance of the <see cref="Test"/> class.
        /// </summary>
        /// <param name="instrument">Instrument</param>
        /// <param name="errorLog">Error Log</param>
        public Test(IInstrument instrument, IErrorLog errorLog)
            : base(instrument, NAME, errorLog)
        {
        }

        #region ValidateInputParameters

        protected override void ValidateInputParameters(object[] resources, object args)
        {
            base.ValidateInputParameters(resources, args);

            // Validate hardware configuration and specify test parameters.
            ValidateHardware();
        }

        private void ValidateHardware()
        {
            // Verify hardware configuration.
            mReference = TestScope as ReferenceModule;
            if (mReference == null)
            {
                ErrorLog.ThrowException(new InternalApplicationException(String.Format("{0} requires an {1} reference.", NAME, REFERENCE_MODEL)));
            }
        }

        #endregion

        #region TestModule

        // Override TestModule so we can test the analog trigger
        protected override void TestModule()
        {
            base.TestModule();
            // Uses the session at index 0 only; when it is not locked, the analog trigger test is
            // skipped and adds no results.
            if (mReference.PxiSessions[0].IsSessionLocked)
                TestAnalogTrigger();
        }

        protected void TestAnalogTrigger()
        {
            new SelfTestAnalogTrigger(mReference).SelfTest(mTestResults);
        }
        #endregion

        protected override void TestCalibrationData()
        {
            // Simulated modules return before any CalibrationData record is added.
            if (mReference.IsSimulated)
                return;
            // Starts at 0 so that a throw during enumeration is still recorded as a failure by the
            // finally block.
            double result = 0;

            // The finally block adds the record whether or not the loop throws, and any exception
            // still propagates afterwards.
            try
            {
                bool validData = false;
                // Stops at the first model whose source is Default. With no models at all,
                // validData stays false and the result is 0.
                foreach (Agilent.ModularInstruments.PXIeRf.Cal.BaseCal calModel in mReference.Cal)
                {
                    validData = (calModel.DataSource != Agilent.ModularInstruments.PXIeRf.Cal.CalDataSources.Default);
                    if (!validData)
                        break;
                }
                result = (validData ? 1 : 0);
            }
            finally
            {
                // If result != 1, calibration data is bad
                this.AddTestRecord("CalibrationData", result, -2147205086, "Invalid calibration data.", false);
            }
        }

    }
}
