// Stand-in for the framework's calibration library: calibration models and their collection, the
// stored files in the carrier's flash, the alignment manager and the host's calibration manager,
// and the least-squares fit the alignments use, which MathNet.Numerics does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Agilent.ModularInstruments.PXIeRf.Cal;
using Agilent.PXIeRf.Common.CalFileSystem;
using Keysight.ModularInstruments.Core.Breckenridge.Module;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Utility.Log;
using MathNet.Numerics;

namespace Agilent.ModularInstruments.PXIeRf.Cal
{
    public enum CalDataSources { NotSet, Default, Manual, Measurement, Factory, FactoryDefaultCal }

    public enum AlignDoneStatusEnum { Success, Failed, Canceled, Cancelled, Aborted }

    public class AlignDoneStatusEventArgs : EventArgs
    {
        public AlignDoneStatusEnum Status { get; set; } = AlignDoneStatusEnum.Success;
    }

    [Serializable]
    public class AlignmentOptionsBase { }

    [AttributeUsage(AttributeTargets.Method)]
    public class AlignmentMethodAttribute : Attribute
    {
        public AlignmentMethodAttribute(string name, int order = 0) { }
    }

    public delegate void AlignmentMethodDelegate(AlignMgr exec, object[] resources, AlignmentOptionsBase options, AlignDoneStatusEventArgs eventArgs);

    /// <summary>Runs its alignment methods in order on a worker thread and reports to the host.</summary>
    public class AlignMgr
    {
        public AlignmentMethodDelegate AlignmentMethod { get; set; }
        public object[] AlignmentResources { get; set; }
        public AlignmentOptionsBase AlignmentOptions { get; set; }
        public object GraphBox { get; set; }
        public object GraphBoxAddSeriesMethod { get; set; }
        public object GraphBoxRenderMethod { get; set; }
        public object PowerMeasMethod { get; set; }
        public object RcvrPowerMeasMethod { get; set; }
        public object IQCaptureMeasMethod { get; set; }
        public Action<int> ReportProgressMethod { get; set; }
        public Action<string> ReportStatusMethod { get; set; }
        public Action<AlignDoneStatusEventArgs> ReportAlignmentDoneMethod { get; set; }
        public Action<Exception> ReportAlignmentExceptionMethod { get; set; }
        public bool CancellationPending { get; set; }
        /// <summary>The results the alignments report, in order.</summary>
        public List<object[]> Results { get; } = new List<object[]>();

        public void ReportStatus(string status) { ReportStatusMethod?.Invoke(status); }
        public void ReportProgress(int percent) { ReportProgressMethod?.Invoke(percent); }
        public void ReportAlignmentResults(object[] results) { lock (Results) { Results.Add(results); } }

        public void StartAlignment()
        {
            Delegate[] methods = AlignmentMethod?.GetInvocationList() ?? new Delegate[0];
            new Thread(() =>
            {
                var status = new AlignDoneStatusEventArgs();
                try
                {
                    foreach (AlignmentMethodDelegate method in methods.TakeWhile(m => !CancellationPending))
                        method(this, AlignmentResources, AlignmentOptions, status);
                }
                catch (Exception err)
                {
                    status.Status = AlignDoneStatusEnum.Failed;
                    ReportAlignmentExceptionMethod?.Invoke(err);
                }
                ReportAlignmentDoneMethod?.Invoke(status);
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>A calibration model: its identity, data source and state.</summary>
    [Serializable]
    public abstract class BaseCal
    {
        protected static readonly Logger mLogger = new Logger();

        public static AlignMgr AlignMgr { get; } = new AlignMgr();

        public string Name { get; set; }
        public int ID { get; set; }
        public int Version { get; set; }
        public CalDataSources DataSource { get; set; }
        public DateTime TimeStamp { get; set; }
        public int DataSize { get; set; }
        public bool Selected { get; set; }
        [field: NonSerialized]
        public AlignmentOptionsBase AlignOptions { get; set; }

        public abstract List<object> CalData();
        public abstract bool SetState(List<object> calData, CalDataSources location, bool forceWrite);
    }

    /// <summary>A prologue of name, source, version and time, then the values.</summary>
    public static class CalDataListHelper
    {
        public static void CreatePrologue(List<object> list, string name, string source, int version, DateTime timeStamp)
        {
            list.AddRange(new object[] { name, source, version, timeStamp });
        }

        public static void ToList<T>(List<object> list, T value) { list.Add(value); }

        public static int PrologueFromList(List<object> list, int index, BaseCal cal)
        {
            cal.Name = (string)list[index];
            cal.DataSource = Enum.Parse<CalDataSources>((string)list[index + 1]);
            cal.Version = Convert.ToInt32(list[index + 2]);
            cal.TimeStamp = (DateTime)list[index + 3];
            return index + 4;
        }

        public static int FromList<T>(List<object> list, int index, out T value)
        {
            value = (T)Convert.ChangeType(list[index], typeof(T));
            return index + 1;
        }
    }

    /// <summary>A module's calibration models, loaded from the carrier's flash when there is a file.</summary>
    public class CalModelCollection<T> : IEnumerable<BaseCal>
    {
        private readonly CommonModule mModule;
        private readonly FlashBlocks mCalFirstPage;
        private readonly List<BaseCal> mModels = new List<BaseCal>();

        public CalModelCollection(CommonModule module, FlashBlocks productionFirstPage, FlashBlocks calFirstPage, FlashBlocks calPages)
        {
            mModule = module;
            mCalFirstPage = calFirstPage;
        }

        public BaseCal this[int index] { get { return mModels[index]; } }
        public int CalModelCount { get { return mModels.Count; } }
        public int NumFactoryCalFilesPresent { get; private set; }

        public void AddCalModel(BaseCal model) { mModels.Add(model); }

        /// <summary>Each model's file is carrier flash file calFirstPage + its ID, read through the
        /// model type's static Deserialize.</summary>
        public void PowerUpInitCalModels(Assembly assembly)
        {
            for (int i = 0; i < mModels.Count; i++)
            {
                byte[] data;
                try
                {
                    data = mModule.GetBoard(CoreBoardIndex.Carrier).FileSystem.ReadFileAsBinary((int)mCalFirstPage + mModels[i].ID);
                }
                catch (FileNotFoundException)
                {
                    // A model that has no file and no source of its own runs on its default data.
                    if (mModels[i].DataSource == CalDataSources.NotSet)
                        mModels[i].DataSource = CalDataSources.Default;
                    continue;
                }
                MethodInfo deserialize = mModels[i].GetType().GetMethod("Deserialize", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                mModels[i] = (BaseCal)deserialize.Invoke(null, new object[] { data });
                NumFactoryCalFilesPresent++;
            }
        }

        public IEnumerator<BaseCal> GetEnumerator() { return mModels.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Agilent.PXIeRf.Common
{
    /// <summary>The manager of a module's stored calibration data; the driver calls none of it.</summary>
    public class CalDataManager { }

    /// <summary>Finds the types of a stored calibration in the driver's assembly, else where they were.</summary>
    public class CalDeserializationBinder : SerializationBinder
    {
        private readonly Assembly mAssembly;

        public CalDeserializationBinder(Assembly assembly) { mAssembly = assembly; }

        public override Type BindToType(string assemblyName, string typeName)
        {
            return mAssembly.GetType(typeName) ?? Type.GetType(typeName + ", " + assemblyName);
        }
    }
}

namespace Agilent.PXIeRf.Common.CalFileSystem
{
    public enum FlashBlocks { ProductionFirstPage = 0, RefereceCalFirstPage = 16, ReferenceCalPages = 3 }
}

namespace Keysight.ModularInstruments
{
    /// <summary>The host's side of an alignment: the module it aligns and what the alignment reports.</summary>
    public class CalibrationManager
    {
        public CalibrationManager(object resourceReference) { ResourceReference = resourceReference; }

        public object ResourceReference { get; }
        public List<int> Progress { get; } = new List<int>();
        public List<string> Status { get; } = new List<string>();
        public Exception Exception { get; private set; }
        public AlignDoneStatusEventArgs Done { get; private set; }
        public ManualResetEventSlim Completed { get; } = new ManualResetEventSlim();

        public void OnAlignmentProgress(int percent) { lock (Progress) { Progress.Add(percent); } }
        public void OnAlignmentStatus(string status) { lock (Status) { Status.Add(status); } }
        public void OnAlignmentException(Exception err) { Exception = err; }

        public void OnAlignmentCompleted(AlignDoneStatusEventArgs status)
        {
            Done = status;
            Completed.Set();
        }
    }
}

namespace Keysight.ModularInstruments.Core.DspLib
{
    public static class Dsp
    {
        /// <summary>Weighted least squares of n polynomial coefficients of y[i] over x = x0 + i*dx,
        /// from index first on; points of zero weight drop out, null weights count every point.</summary>
        public static double[] PolyFit(double[] y, double x0, double dx, int n, int first, double[] weights)
        {
            var points = Enumerable.Range(first, y.Length - first).ToArray();
            return Fit.PolynomialWeighted(points.Select(i => x0 + i * dx).ToArray(), points.Select(i => y[i]).ToArray(),
                points.Select(i => weights?[i] ?? 1).ToArray(), n - 1);
        }
    }
}
