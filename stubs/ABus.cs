// Stand-in for the instrument framework's analog bus (ABus): selects a node, captures its readings
// from the device (MockSession) and scales them to the node's units.
using System;
using System.Linq;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;

namespace Keysight.ModularInstruments.Core.Breckenridge.ABus
{
    public class NodeInfo
    {
        /// <summary>The node's divider: a reading is the ADC's volts over it.</summary>
        public float Scaling { get; set; } = 1;
        public Func<double, double> Convert { get; set; }
        public string Units { get; set; } = "V";
    }

    public abstract class ABusBase
    {
        public enum PropertyChanged : uint { None = 0, TimebaseSelectCustom = 1 }

        private uint mPending;
        private bool mRegsDirty;

        public bool AnyPropertyChangePending { get { return mPending != 0; } }
        public bool AnyRegSettingsDirty { get { return mRegsDirty; } }

        protected void SetPropertyChangePending(PropertyChanged property) { mPending |= (uint)property; }

        public void UpdateRegValues(bool force)
        {
            mRegsDirty |= force || mPending != 0;
            mPending = 0;
        }

        /// <summary>The ABus registers stand in the module's register sets, which the module applies.</summary>
        public void ApplyRegValuesToHw(bool force) { mRegsDirty = false; }

        public void Reset()
        {
            mPending = 0;
            mRegsDirty = false;
        }

        public abstract bool HasNode(string node);

        public abstract double[] ReadABusNode(string node, ushort adcSamplePeriod, ushort averages, ushort samples, out double min, out double max, out string units);
    }

    /// <summary>The ABus of a module whose node select field sits on the plug-in (slug).</summary>
    public abstract class ABusSlugOnComCarrierT<T> : ABusBase where T : struct, Enum
    {
        private readonly ICoreModule mModule;
        private readonly IBitField mSelect;
        protected NodeInfo[] mNodeInfoArraySlug;

        protected ABusSlugOnComCarrierT(ICoreModule module, IBitField selectField, IRegister selectReg)
        {
            mModule = module;
            mSelect = selectField;
        }

        protected static void CreateAndInitializeNodeInfoArray(Type nodes, out NodeInfo[] nodeInfo)
        {
            nodeInfo = new NodeInfo[Enum.GetValues(nodes).Cast<int>().Max() + 1];
            for (int i = 0; i < nodeInfo.Length; i++)
                nodeInfo[i] = new NodeInfo();
        }

        /// <summary>The stand-in captures as it reads.</summary>
        public virtual void StartCapture() { }

        public double[] ReadABusNode(T node, ushort adcSamplePeriod, ushort averages, ushort samples, out double min, out double max, out string units)
        {
            mSelect.Write(Convert.ToInt32(node));
            return ReadABusNode(adcSamplePeriod, averages, samples, out min, out max, out units);
        }

        public override bool HasNode(string node) { return Enum.TryParse<T>(node, out _); }

        public override double[] ReadABusNode(string node, ushort adcSamplePeriod, ushort averages, ushort samples, out double min, out double max, out string units)
        {
            return ReadABusNode(Enum.Parse<T>(node), adcSamplePeriod, averages, samples, out min, out max, out units);
        }

        protected virtual double ReadABusNode(ushort averages, out string units)
        {
            return ReadABusNode(0, averages, 1, out _, out _, out units)[0];
        }

        /// <summary>Reads the selected node samples times; the device averages each reading.</summary>
        protected virtual double[] ReadABusNode(ushort adcSamplePeriod, ushort averages, ushort samples, out double min, out double max, out string units)
        {
            int node = mSelect.Value;
            NodeInfo info = mNodeInfoArraySlug[node];
            double[] readings = new double[samples];
            for (int i = 0; i < samples; i++)
            {
                double volts = mModule.Session.ReadABusCounts(node) * 10 / 32768 / info.Scaling;
                readings[i] = info.Convert != null ? info.Convert(volts) : volts;
            }
            min = readings.Min();
            max = readings.Max();
            units = info.Units;
            return readings;
        }
    }
}
