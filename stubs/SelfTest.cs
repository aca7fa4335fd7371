// Stand-in for the instrument framework's self-test: a module's tests, run in order, and the test
// records they keep for the host.
using System.Collections.Generic;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.M9xxxSupport.InternalTests;

namespace Keysight.ModularInstruments.M9xxxSupport.InternalTests
{
    public class TestRecord
    {
        public TestRecord(string name, double result, int errorCode, string message, bool warning)
        {
            Name = name;
            Result = result;
        }

        public string Name { get; }
        public double Result { get; }
    }

    /// <summary>Runs ValidateInputParameters, TestModule and TestCalibrationData, keeping the records.</summary>
    public abstract class CommonRfModuleTest
    {
        protected readonly List<TestRecord> mTestResults = new List<TestRecord>();

        protected CommonRfModuleTest(IInstrument instrument, string name, IErrorLog errorLog)
        {
            TestScope = instrument;
            ErrorLog = errorLog;
        }

        public IInstrument TestScope { get; }
        protected IErrorLog ErrorLog { get; }
        public IReadOnlyList<TestRecord> Results { get { return mTestResults; } }

        public void Run(object[] resources, object args)
        {
            mTestResults.Clear();
            ValidateInputParameters(resources, args);
            TestModule();
            TestCalibrationData();
        }

        protected virtual void ValidateInputParameters(object[] resources, object args) { }
        protected virtual void TestModule() { }
        protected virtual void TestCalibrationData() { }

        protected void AddTestRecord(string name, double result, int errorCode, string message, bool warning)
        {
            mTestResults.Add(new TestRecord(name, result, errorCode, message, warning));
        }
    }

    /// <summary>The analog trigger self-test needs the module's analog trigger circuit, which the
    /// stand-in device does not have: it records that it ran, with no result.</summary>
    public class SelfTestAnalogTrigger
    {
        public SelfTestAnalogTrigger(ICoreModule module) { }

        public void SelfTest(List<TestRecord> results)
        {
            results.Add(new TestRecord("AnalogTrigger", double.NaN, 0, "No analog trigger circuit on the stand-in device.", true));
        }
    }
}

namespace Keysight.ModularInstruments.Core.InternalTest
{
    public class InstrumentTestManager
    {
        public InstrumentTestManager(IInstrument instrument, IErrorLog errorLog) { }

        public List<CommonRfModuleTest> Tests { get; } = new List<CommonRfModuleTest>();

        public void Add(CommonRfModuleTest test) { Tests.Add(test); }

        public void RunTests()
        {
            foreach (CommonRfModuleTest test in Tests)
                test.Run(null, null);
        }
    }
}
