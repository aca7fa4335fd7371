// Stand-in for the instrument framework's self-test: a module's tests, run in order, and the test
// records they keep for the host.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Keysight.ModularInstruments.Core.Breckenridge.Module;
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
            Message = message;
        }

        /// <summary>A measured record, passed when the result lies inside the limits.</summary>
        public TestRecord(string name, double result, double low, double high, string message)
            : this(name, result, 0, message, false)
        {
            Passed = result >= low && result <= high;
        }

        public string Name { get; }
        public double Result { get; }
        public string Message { get; }
        /// <summary>Whether a measured record lies inside its limits; null for a record without limits.</summary>
        public bool? Passed { get; }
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
        /// <summary>Measures each row of the module's ABus test table (node,units,?,min,max[,fatal,message])
        /// whose node the module's ABus has; the stand-in device has no carrier ABus.</summary>
        protected virtual void TestModule()
        {
            var module = (CommonModule)TestScope;
            using (var table = new StreamReader(module.AbusTestConfiguration))
            {
                string line;
                while ((line = table.ReadLine()) != null)
                {
                    string[] row = line.Split(',', 7);
                    if (!module.HasABusNode(row[0]))
                        continue;
                    double reading = module.MeasureABus(row[0], 0, 1, 0, 1)[0];
                    mTestResults.Add(new TestRecord(row[0], reading, double.Parse(row[3], CultureInfo.InvariantCulture),
                        double.Parse(row[4], CultureInfo.InvariantCulture), row.Length > 6 ? row[6] : null));
                }
            }
        }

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
