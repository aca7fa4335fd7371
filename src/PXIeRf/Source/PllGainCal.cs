/*
 * Measures how a reference module's VCXO frequency changes with its tuning voltage and turns that
 * into narrow-band and wide-band PLL gain settings, which it keeps, lists for storage and can
 * restore. Align caches two registers and calls Setup, then steps the ManualTune register through
 * 63 settings, reading a tuning voltage and a frequency offset at each through TuningVoltage and
 * FrequencyOffset. Both of those use m_ref, which Align sets just before the sweep. The points are
 * trimmed to a voltage window, Reflect gives the offsets a sign, and Kv fits a line whose slope
 * sets both gains. CalData writes a flat list that SetState reads back by position.
 */
using System;
using System.Collections.Generic;
using Agilent.PXIeRf.Common;
using Agilent.ModularInstruments.PXIeRf.Cal;
using Agilent.ModularInstruments.M9300;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;

using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Reflection;
using Keysight.ModularInstruments.Core.Utility.Log;
using System.Threading;
using System.Linq;
using Keysight.ModularInstruments.Core.Settings;


namespace Agilent.PXIeRf.Source
{
    /// <summary>
    /// Restored through BinaryFormatter in Deserialize, so fields marked NonSerialized come back
    /// null.
    /// </summary>
    [Serializable]
    internal class PllGainCal : ReferenceCalibration
    {
        /// <summary>
        /// Internal class housing Alignment Options
        /// </summary>
        [Obfuscation(ApplyToMembers = true, Exclude = true)]
        private class AlignmentOptions : AlignmentOptionsBase
        {

            internal AlignmentOptions()
            {
            }

            /// <summary>
            /// Indicates if graphs should be suppressed if possible.
            /// </summary>
            /// <value>
            /// True if suppress graphics, false if not.
            /// </value>
            public bool SuppressGraphics { get; set; }

        }

        #region spec and setting definitions
        /// <summary>
        /// Only recorded in CalData; Align separately clamps its results to 255, the largest value
        /// that fits in this many bits.
        /// </summary>
        private const Int32 pllGainBits = 8;
        /// <summary>
        /// These defaults stand until SetState or Align replaces them, and Setup writes the narrow
        /// default to the PllGain register before measuring.
        /// </summary>
        private const Int32 defaultNarrowPllGainSetting = 0x72;
        private const Int32 defaultWidePllGainSetting = 0x49;
        private PllGain m_pllGain;

        /// <summary>
        /// Passed as the sample period to every ABus read in this class.
        /// </summary>
        private const Int32 samplePeriod = 800;

        /// <summary>
        /// Only voltageRfControlSetting reaches hardware, with 0x100, 0x200 and 0x800 ORed in;
        /// frequencyRfControlSetting is only listed in CalData.
        /// </summary>
        private const UInt32 voltageRfControlSetting = 0x92000025;
        /// <summary>
        /// Voltage reads request 10 samples of 1500 averages and TuningVoltage keeps one of them.
        /// voltageNumberOfSamples also sets the FrequencyOffset retry limit and the number of
        /// entries SetState skips.
        /// </summary>
        private const Int32 voltageAveragesPerSample = 1500;
        private const Int32 voltageNumberOfSamples = 10;

        private const UInt32 frequencyRfControlSetting = 0x88000025;
        /// <summary>
        /// Frequency reads request 1024 samples of 20 averages, handed whole to PhaseDetector.
        /// </summary>
        private const Int32 frequencyAveragesPerSample = 20;
        private const Int32 frequencyNumberOfSamples = 1024;

        #endregion

        #region object creation and serialization

        /// <summary>
        /// Constructor
        /// </summary>
        internal PllGainCal()
        {
            Name = "PllGainCal";
            ID = (int)CalIDs_Reference.PllGainCal;
            Version = 0;
            DataSource = CalDataSources.NotSet;
            TimeStamp = DateTime.Now;
            DataSize = 0; // this is the size of the 'core' data to be saved to EEPROM
            AlignOptions = new AlignmentOptions();

            // Seeding the defaults lets Query return usable gains before any alignment or restore.
            m_pllGain.narrowBandPllGain = PllGainCal.defaultNarrowPllGainSetting;
            m_pllGain.wideBandPllGain = PllGainCal.defaultWidePllGainSetting;
        }

        #endregion

        #region public methods

        internal PllGain Query()
        {
            return m_pllGain;
        }

        public override List<Object> CalData()
        {
            // Order is the prologue, ten fixed settings, then the narrow and wide gains; SetState
            // depends on exactly this layout.
            List<Object> list = new List<Object>();

            CalDataListHelper.CreatePrologue(list, Name, DataSource.ToString(), Version, TimeStamp);
            CalDataListHelper.ToList(list, voltageRfControlSetting);
            CalDataListHelper.ToList(list, frequencyRfControlSetting);
            CalDataListHelper.ToList(list, pllGainBits);
            CalDataListHelper.ToList(list, defaultNarrowPllGainSetting);
            CalDataListHelper.ToList(list, defaultWidePllGainSetting);
            CalDataListHelper.ToList(list, samplePeriod);
            CalDataListHelper.ToList(list, voltageAveragesPerSample);
            CalDataListHelper.ToList(list, voltageNumberOfSamples);
            CalDataListHelper.ToList(list, frequencyAveragesPerSample);
            CalDataListHelper.ToList(list, frequencyNumberOfSamples);
            CalDataListHelper.ToList(list, m_pllGain.narrowBandPllGain);
            CalDataListHelper.ToList(list, m_pllGain.wideBandPllGain);

            return list;
        }

        public override bool SetState(List<object> calData, CalDataSources location, bool forceWrite)
        {
            Int32 index = 0;

            try
            {
                // Pull the base class object from the list.
                // This data is previously created when the list was built.
                index = CalDataListHelper.PrologueFromList(calData, index, this);

                // Skips the ten fixed settings CalData writes after the prologue. The skip uses
                // voltageNumberOfSamples, whose value 10 matches that count, so adding or removing
                // a setting in CalData also means changing this skip.
                index += PllGainCal.voltageNumberOfSamples;

                index = CalDataListHelper.FromList(calData, index, out m_pllGain.narrowBandPllGain);
                index = CalDataListHelper.FromList(calData, index, out m_pllGain.wideBandPllGain);

                return true;
            }
            catch (Exception ex)
            {
                // Rethrows with the list position reached, so a short or mistyped list can be
                // traced to the failing entry.
                throw new Exception(string.Format("An exception caught extracting state from list of objects for {0} near list position {1}.  Message:  {2}",
                                                    this.Name,
                                                    index,
                                                    ex.Message));
            }

        }

        /// <param name="exec">Alignment mgr.</param>
        /// <param name="resources">Typically an FPGA and used for programming</param>
        /// <param name="options">Alignment options.</param>
        [AlignmentMethodAttribute("PLL Gain Calibration", 3)]
        [Obfuscation(Exclude = true)]
        public override void Align(AlignMgr exec, object[] resources, AlignmentOptionsBase options, AlignDoneStatusEventArgs eventArgs)
        {
            // To get a reference to your hardware object, first obtain the required resource.
            ReferenceModule reference = (ReferenceModule)resources[0];
            mLogger.LogAppend(new LoggingEvent(LogLevel.Error, string.Format("PLL Gain Alignment for Plugin {0}", reference.GetBoard(CoreBoardIndex.Zero).BoardInfo.SerialNumber)));

            // Both cached values are written back after the sweep, whether the run finishes or is
            // cancelled.
            Int32 pluginControlCache = reference.Reg.PluginControl.Value;
            Int32 tuneCache = reference.Reg.ManualTune.Value;
            Setup(reference);
            Thread.Sleep(500);

            Double[] frequencyOffsets = new Double[63];
            Double[] ctrlVoltage = new Double[63];

            m_progress = 0;
            m_ref = reference;

            exec.ReportStatus("Measuring frequency versus voltage across ManualTune register settings ...");
            for (Int32 i = 0; i < 63; ++i)
            {
                // Steps from 64 (i = 0) to 4032 (i = 62) in increments of 64.
                Int32 regSetting = 64 + (i * 64);
                ctrlVoltage[i] = TuningVoltage(regSetting);
                frequencyOffsets[i] = FrequencyOffset(regSetting);
                // Progress climbs 1 to 63 during the sweep and jumps to 100 at the end.
                ++m_progress;

                exec.ReportProgress(m_progress);
            }

            exec.ReportStatus("Calculating Kv for the VCXO...");
            // minIndex is the first point at or above -10 V and maxIndex is the point just before
            // the first one above 10 V. For example, with those at 3 and 50, points 3 to 49 (47
            // points) are kept. If no point exceeds 10 V, maxIndex is -2, subCnt is not positive
            // and the arrays stay untrimmed.
            var minIndex = Array.FindIndex(ctrlVoltage, MinimumVoltage);
            var maxIndex = Array.FindIndex(ctrlVoltage, MaximumVoltage) - 1;
            var subCnt = (maxIndex - minIndex) + 1;
            if (subCnt > 0)
            {
                Array.ConstrainedCopy(ctrlVoltage, minIndex, ctrlVoltage, 0, subCnt);
                Array.ConstrainedCopy(frequencyOffsets, minIndex, frequencyOffsets, 0, subCnt);
                Array.Resize(ref ctrlVoltage, subCnt);
                Array.Resize(ref frequencyOffsets, subCnt);
            }
            // Only the offsets are reflected; the voltages keep their measured signs.
            Reflect(ref frequencyOffsets);

            // kv[0] is the fitted intercept and kv[1] the slope in Hz/V that sets both gains.
            Double[] kv = Kv(ctrlVoltage, frequencyOffsets);

            // options must be null or this class's AlignmentOptions, since any other
            // AlignmentOptionsBase makes the cast throw.
            if ((options != null) && !((AlignmentOptions)options).SuppressGraphics && (exec.GraphBox != null))
            {
                Plot(exec, ctrlVoltage, frequencyOffsets, kv);
            }

            exec.ReportAlignmentResults(new object[] { ctrlVoltage, frequencyOffsets, kv });

            // Example: kv[1] = 100 Hz/V gives bw15Hz ≈ 393.75 and bw60Hz ≈ 1500.83.
            Double bw15Hz = 3.9374932920934915 * kv[1];    // narrow band, 15 Hz
            Double bw60Hz = 15.008311133565732 * kv[1];    // wide band, 60 Hz

            Double q15Hz = 300.0 / bw15Hz;
            Double q1200Hz = 1200.0 / bw60Hz;
            // Rounds 256·q/(q+1). Continuing the example, q15Hz ≈ 0.7619 gives 110.7, stored as
            // 111 (0x6F), and q1200Hz ≈ 0.7996 gives 113.7, stored as 114 (0x72).
            Int32 narrowBandSetting = (Int32)(0.5f + 256.0 * q15Hz / (q15Hz + 1.0));
            Int32 wideBandSetting = (Int32)(0.5f + 256.0 * q1200Hz / (q1200Hz + 1.0));
            // Only the upper end is clamped, to 255.
            if (narrowBandSetting > 255) narrowBandSetting = 255;
            if (wideBandSetting > 255) wideBandSetting = 255;

            // report status & save setting
            if (!exec.CancellationPending)
            {
                // Results are kept only when the run is not cancelled. A cancelled run leaves the
                // earlier gains, and the earlier narrow gain is what gets written back below.
                m_pllGain.narrowBandPllGain = narrowBandSetting;
                m_pllGain.wideBandPllGain = wideBandSetting;
                Version = 0;
                DataSource = CalDataSources.Factory;
                TimeStamp = DateTime.Now;

                // This binds how the VCXO is controlled to the D/A and not to the CPU.
                reference.Reg.Control.Write(0x2);

                exec.ReportStatus("Finished.  Kv = " + String.Format("{0:f4}", kv[1]) + " Hz/V"
                               + ", 15 Hz Gain Setting = 0x" + String.Format("{0:X2}", m_pllGain.narrowBandPllGain)
                               + ", 60 Hz Gain Setting = 0x" + String.Format("{0:X2}", m_pllGain.wideBandPllGain)
                               + ".");
            }
            else
            {
                eventArgs.Status = AlignDoneStatusEnum.Aborted;
                exec.ReportStatus("Alignment cancelled.");
            }

            // Runs on both paths: it loads the narrow gain, restores the cached registers and
            // resets the ABus.
            reference.Reg.PllGain.Write(m_pllGain.narrowBandPllGain);
            reference.Reg.PluginControl.Write(pluginControlCache);
            reference.Reg.ManualTune.Write(tuneCache);
            reference.ABus.Reset();
            exec.ReportProgress(100);
        }

        #endregion

        #region internal methods

        internal static PllGainCal Deserialize(byte[] data)
        {
            MemoryStream ms = new MemoryStream(data);
            BinaryFormatter bf = new BinaryFormatter();
            bf.Binder = new CalDeserializationBinder(Assembly.GetExecutingAssembly());
            // If the bytes do not deserialize to a PllGainCal, `as` gives null and the next line
            // throws NullReferenceException. Otherwise the object gets a fresh AlignmentOptions.
            PllGainCal cal = bf.Deserialize(ms) as PllGainCal;
            cal.AlignOptions = new AlignmentOptions();
            return cal;
        }

        #endregion

        #region private methods

        private void Setup(ReferenceModule reference)
        {
            // Outputs are switched off and Apply is called before the raw register writes that
            // follow.
            reference.Reset();
            reference.Enable100MhzOutput1 = false;
            reference.Enable100MhzOutput2 = false;
            reference.Enable100MhzOutput3 = false;
            reference.Enable100MhzOutput4 = false;
            reference.Enable100MhzOutput5 = false;
            reference.OutOcxoEnable = false;
            reference.Apply();

            // ABus sampling configuration, written as is before any ABus read.
            reference.Reg.ABusSmplPer.Write(98239263);
            reference.Reg.ABusCntrl.Write(589833);

            // PLL gain is 0x72
            reference.Reg.PllGain.Write(PllGainCal.defaultNarrowPllGainSetting);
            // Control source is tune DAC
            UInt32 setting = PllGainCal.voltageRfControlSetting;
            // These are the same bits TuningVoltage ORs in, so PluginControl holds one value
            // throughout the sweep.
            setting |= 0x100 | 0x200 | 0x800;
            reference.Reg.PluginControl.Write((Int32)setting);
        }

        /// <summary>
        /// Returns 0 when m_ref is null. Otherwise it sets the DAC, rewrites PluginControl and
        /// returns the tenth value from a ten-sample read.
        /// </summary>
        private Double TuningVoltage(Int32 dacSetting)
        {
            Double result = 0.0F;

            if (m_ref != null)
            {
                m_ref.Reg.ManualTune.Write(dacSetting);
                UInt32 setting = PllGainCal.voltageRfControlSetting;
                setting |= 0x100 | 0x200 | 0x800;
                m_ref.Reg.PluginControl.Write((Int32)setting);

                result = m_ref.ABus.ReadABusNode(ABusNode_Reference._100MhzMuatTuneVoltDiv3,
                                                    PllGainCal.samplePeriod,
                                                    PllGainCal.voltageAveragesPerSample,
                                                    PllGainCal.voltageNumberOfSamples,
                                                    out _,
                                                    out _,
                                                    out _)[9];
            }

            return result;
        }

        private Double FrequencyOffset(Int32 dacSetting)
        {
            Double result = -1.0f;

            if (m_ref != null)
            {
                // Unlike TuningVoltage, this leaves PluginControl as the previous call set it.
                m_ref.Reg.ManualTune.Write(dacSetting);

                PhaseDetector phase = new PhaseDetector();

                // Arbitrarily looping 10X waiting for one real measurement.
                Int32 limit = PllGainCal.voltageNumberOfSamples;
                // A negative result marks a failed measurement. The limit starts at 10 and
                // `--limit >= 0` allows ten tries, stopping at the first non-negative result.
                while ((result < 0.0f) && (--limit >= 0))
                {
                    Double[] raw = m_ref.ABus.ReadABusNode(ABusNode_Reference.FPGA_to_ABus,
                                                            PllGainCal.samplePeriod,
                                                            PllGainCal.frequencyAveragesPerSample,
                                                            PllGainCal.frequencyNumberOfSamples,
                                                            out _,
                                                            out _,
                                                            out _);
                    result = phase.FrequencyOffset(raw, 0.8E-4);
                }
            }
            // Offsets are never negative when returned, which is why Align calls Reflect to give
            // them a sign.
            if (result < 0.0f) result = 0.0f;   // set to dc frequency, this should not get thru error checking

            return result * 10.0f;    // full scale 0 to -10V, vcxo control slope is 100Hz/V
        }

        /// <summary>
        /// Predicates for Array.FindIndex that mark the lower and upper trim points.
        /// </summary>
        private static Boolean MinimumVoltage(Double v)
        {
            return (v >= -10.0); // span is ctrl voltage is -10 to 0 Volts
        }
        private static Boolean MaximumVoltage(Double v)
        {
            return (v > 10.0); // span is ctrl voltage is -10 to 0 Volts
        }

        /// <summary>
        /// Negates every point before a chosen pivot near the smallest value, turning unsigned
        /// offsets into a signed curve. Example: {30,10,2,8,25} has its minimum at index 2. The
        /// right gap (6) is less than the left gap (8), so the pivot moves to 3 and the result is
        /// {-30,-10,-2,8,25}.
        /// </summary>
        private void Reflect(ref Double[] x)
        {
            Int32 i, m;
            Double threshold;

            i = 0;  // look for a local minimum that is reasonably close to zero Volts
            threshold = x[i];
            for (Int32 n = 1; n < x.Length; ++n)
            {
                if (x[n] < threshold)
                {
                    i = n;
                    threshold = x[i];
                }
            }
            // An interior minimum moves right when its right neighbour is closer. A minimum at the
            // last index moves past the end, so every point is negated, and a minimum at index 0
            // negates none.
            if ((i > 0) && (i < x.Length - 1))
            {
                if ((x[i + 1]-x[i]) < (x[i - 1]-x[i]))
                {
                    ++i;
                }
            }
            else if (i > 0)
            {
                ++i;
            }
            for (m = i-1; m >= 0; --m)
            {
                x[m] = -x[m];	// reflect the points below the minimum across that minimum
            }
        }

        /// <summary>
        /// Ordinary least-squares line fit. It returns {0, 0} when the arrays are empty or differ
        /// in length.
        /// </summary>
        private Double[] Kv(Double[] voltage, Double[] frequency)
        {
            Double[] response = new Double[2];

            if ((voltage.Length > 0) && (voltage.Length == frequency.Length))
            {
                // y = mx + b
                Double sum_x = 0.0f;
                Double sum_xx = 0.0f;
                Double sum_y = 0.0f;
                Double sum_xy = 0.0f;
                for (Int32 i = 0; i < voltage.Length; ++i)
                {
                    Double x = voltage[i];
                    Double y = frequency[i];
                    sum_x += x;
                    sum_xx += (x * x);
                    sum_y += y;
                    sum_xy += (x * y);
                }
                // With a single point or all voltages equal, denom is 0 and both results become
                // NaN or infinity.
                Double denom = voltage.Length * sum_xx - sum_x * sum_x;
                response[1] = (voltage.Length * sum_xy - sum_x * sum_y) / denom;
                response[0] = (sum_y * sum_xx - sum_xy * sum_x) / denom;
            }

            return response;
        }

        private void Plot(AlignMgr exec, Double[] voltage, Double[] frequency, Double[] kv)
        {
        }

        private void OutputGraphBoxSetup(Object parameter)
        {
        }


        #endregion

        #region properties 
        /// <summary>
        /// m_graph is NonSerialized, so this returns null on any instance built by Deserialize.
        /// </summary>
        protected Graph InternalGraph
        {
            get
            {
                return this.m_graph;
            }
        }
        #endregion

        #region private fields 

        /// <summary>
        /// NonSerialized and assigned only in Align, so TuningVoltage and FrequencyOffset return
        /// their fallback values on an instance that has not run Align.
        /// </summary>
        [NonSerializedAttribute]
        private ReferenceModule m_ref;

        private Int32 m_progress = 0;
        [NonSerializedAttribute]
        private ReferenceCalibration.Graph m_graph;

        #endregion
    }
}
