// Stand-in for the instrument framework's triggers: the routing interface a reference module
// offers, and trigger lines that keep what they are set to (the stand-in drives no trigger line).
using Keysight.ModularInstruments.Utility;

namespace Keysight.ModularInstruments.Trigger
{
    public enum TriggerRoute
    {
        [Description("front panel in, PXI out")]
        InReferenceOut,
        [Description("PXI in, front panel out")]
        ReferenceOutIn
    }

    public enum TriggerDirection { Input, Output }
    public enum TriggerMode { Trigger }
    public enum TriggerPolarity { NormallyLow }
    public enum TriggerSource { None, ModuleOutput1, ModuleOutput2, ModuleOutput3, ModuleOutput4 }
    public enum LogicalTrigger { Trig1, Trig2, Trig3, Trig4, PxiTrig0, PxiTrig1, PxiTrig2, PxiTrig3, PxiTrig4, PxiTrig5, PxiTrig6, PxiTrig7 }

    public interface ITriggerRouting
    {
        bool Enabled { get; set; }
        TriggerRoute Route { get; set; }
        string Source { get; set; }
        string Destination { get; set; }
        void SetRoute(TriggerRoute route, string source, string destination);
        void GetRoute(out TriggerRoute route, out string source, out string destination);
        void ResetRoute();
    }

    public interface IInputTrigger
    {
        string Name { get; }
    }

    public interface IOutputTrigger
    {
        string Name { get; }
    }

    public interface ICoreTrigger : IInputTrigger, IOutputTrigger
    {
        new string Name { get; }
        string TriggerType { get; }
        LogicalTrigger TriggerId { get; }
        TriggerDirection Direction { get; set; }
        bool Enabled { get; set; }
        TriggerMode Mode { get; set; }
        double Duration { get; set; }
        bool Invert { get; set; }
        TriggerPolarity Polarity { get; set; }
        bool OutputDriveEnabled { get; set; }
        TriggerSource OutputPortSource { get; set; }
        void Apply();
    }

    /// <summary>A trigger line; its type is "PxiTrigger" for the PXI triggers.</summary>
    public class CoreTrigger : ICoreTrigger
    {
        public CoreTrigger(string name, string triggerType, LogicalTrigger triggerId)
        {
            Name = name;
            TriggerType = triggerType;
            TriggerId = triggerId;
        }

        public string Name { get; }
        public string TriggerType { get; }
        public LogicalTrigger TriggerId { get; }
        public TriggerDirection Direction { get; set; }
        public bool Enabled { get; set; }
        public TriggerMode Mode { get; set; }
        public double Duration { get; set; }
        public bool Invert { get; set; }
        public TriggerPolarity Polarity { get; set; }
        public bool OutputDriveEnabled { get; set; }
        public TriggerSource OutputPortSource { get; set; }

        /// <summary>The settings are kept as they are set; there is no trigger line to drive.</summary>
        public void Apply() { }
    }
}
