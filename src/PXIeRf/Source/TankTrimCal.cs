/*
 * Finds and stores the tank trim DAC setting (0 to 255) that gives the highest 100 MHz tank output
 * level read over the ABus of a reference module. Align saves the plugin control register, runs
 * Setup, and then runs a coarse search in DetermineFitRange. That search measures every fourth DAC
 * value around a working center and fits parabolas to subranges to narrow the range.
 * MaximumOfQuadFit then sweeps that range one step at a time and takes the vertex of a quadratic
 * fit. The chosen value is kept in m_tankTrim, written through CalData and SetState in a fixed
 * order, and returned by Query unless a manual override file supplies one.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Agilent.PXIeRf.Common;
using Agilent.ModularInstruments.M9300;
using Agilent.ModularInstruments.PXIeRf.Cal;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;
using Keysight.ModularInstruments.Core.Breckenridge.ABus;
using Keysight.ModularInstruments.Core.DspLib;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility.Log;

namespace Agilent.PXIeRf.Source
{
    /// <summary>
    /// For calibration of the Tank Trim register setting, which gets written to the M9300.
    /// </summary>
    [Serializable()]
    internal class TankTrimCal : ReferenceCalibration
    {
        #region Private Fields and Constants

        // Nested class that overrides the base class AlignmentOption options, to add a few more parameters:
        [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
        private class AlignmentOptions : AlignmentOptionsBase
        {
            internal AlignmentOptions() { }

            // If set to true, signals the alignment algorithm to not create and update the graphical display.
            public bool SuppressGraphics { get; set; }
        }

        /// <summary>
        /// The calibrated DAC setting, and the only calibration value that is serialized and saved.
        /// It is written to the register at the end of every Align run, so if a run fails it holds
        /// the previous result.
        /// </summary>
        private int m_tankTrim = 127;

        /// <summary>
        /// These three values are passed to every ABus read in ApogeeOutputVoltage, and CalData
        /// also records them.
        /// </summary>
        const int averagesPerSample = 1500;
        const int samplePeriod = 800;
        const int numberOfSamples = 10;
        /// <summary>
        /// The DAC width: valid settings run from 0 to (1 &lt;&lt; 8) - 1 = 255, and each
        /// per-setting level array has 256 entries.
        /// </summary>
        const int tankTrimBits = 8;
        const int defaultTankTrimSetting = 127;

        /// <summary>
        /// The module and alignment manager are set in Align and used only while it runs.
        /// ApogeeOutputVoltage throws if m_ref has not been set.
        /// </summary>
        [NonSerialized]
        private ReferenceModule m_ref;
        [NonSerialized]
        private AlignMgr m_exec;

        /// <summary>
        /// Progress state shared by all measurement calls. Each ApogeeOutputVoltage call adds
        /// m_progressPerIteration but never goes past m_progressMax, so each phase stays inside its
        /// own share of the progress bar.
        /// </summary>
        [NonSerialized]
        private double m_progress = 0.0;
        [NonSerialized]
        private double m_progressPerIteration;
        [NonSerialized]
        private double m_progressMax;
        [NonSerialized]
        private int m_searchPercentage;

        [NonSerialized]
        private Graph m_graph;
        /// <summary>
        /// Taken from SuppressGraphics in the options before the fine sweep, and read by
        /// MaximumOfQuadFit.
        /// </summary>
        private bool m_plot;

        #endregion

        #region Constructor

        /// <summary>
        /// A new instance counts as manual data with the default trim of 127 until a measurement or
        /// SetState replaces it.
        /// </summary>
        internal TankTrimCal()
            : base()
        {
            Name = "TankTrimCal";
            ID = (int)CalIDs_Reference.TankTrimCal;
            Version = 0;
            DataSource = CalDataSources.Manual;
            TimeStamp = System.DateTime.Now;
            DataSize = 0;
            AlignOptions = new AlignmentOptions();
            m_tankTrim = defaultTankTrimSetting;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A manual calibration may be overridden by the first line of a text file under the common
        /// application data folder. The value is used only if it parses and lies in 0..255: "200"
        /// returns 200, while "300", an empty line, a missing file or any read or parse exception
        /// falls back to m_tankTrim. Measured data ignores the file.
        /// </summary>
        internal int Query()
        {
            if (DataSource == CalDataSources.Manual)
            {
                try
                {
                    System.String path = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Agilent\\M9300A\\MuatTankTrimDefault.txt");
                    if (File.Exists(path))
                    {
                        StreamReader stream = new StreamReader(path);
                        System.String str = stream.ReadLine();
                        stream.Close();
                        if (!String.IsNullOrEmpty(str))
                        {
                            int tankTrim = int.Parse(str);
                            if (0 <= tankTrim && tankTrim < (1 << tankTrimBits))
                            {
                                return tankTrim;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            return m_tankTrim;
        }

        /// <summary>
        /// Entry point called by the alignment framework. resources[0] must be the ReferenceModule
        /// to align.
        /// </summary>
        [AlignmentMethod("MUAT Tank Trim Adjustment", 1)]
        [Obfuscation(Exclude = true)]
        public override void Align(AlignMgr exec, object[] resources, AlignmentOptionsBase options, AlignDoneStatusEventArgs eventArgs) { ApogeeMuatTankTrimAlign(exec, resources, options, eventArgs); }

        /// <summary>
        /// Runs in two phases. DetermineFitRange uses progress 0 to 50 to find a search window, and
        /// MaximumOfQuadFit uses 50 to 99 to find the peak in it. The result is accepted only if
        /// the level at that peak reaches 1.0. The finally block always writes m_tankTrim back to
        /// the trim register, restores the saved plugin control value and resets the ABus. Progress
        /// 100 is reported only when no exception escapes.
        /// </summary>
        private void ApogeeMuatTankTrimAlign(AlignMgr exec, object[] resources, AlignmentOptionsBase options, AlignDoneStatusEventArgs eventArgs)
        {
            ReferenceModule refMod = (ReferenceModule)resources[0];

            mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, String.Format("MUAT Tank Trim Alignment for Plugin {0}", refMod.GetBoard(CoreBoardIndex.Reference).BoardInfo.SerialNumber)));

            // The original PluginControl value is saved, because Setup overwrites it, and it is
            // restored at the end on the success, the cancel and the failure paths.
            int reg = refMod.Reg.PluginControl.Value;

            try
            {
                Setup(refMod);

                // Without a signal at the external reference input the search is not run and the
                // method throws. The finally block still restores the registers.
                if (!refMod.ExtRefPresent)
                {
                    throw new Exception("Missing external reference at Reference module 'Ref In'.");
                }
                refMod.SetExternalReference(true, 1e7);
                // Gives the module time to settle on the external reference before the first ABus
                // reading.
                Thread.Sleep(500);

                m_ref = refMod;
                m_exec = exec;

                // The defaults are always replaced by DetermineFitRange through its ref arguments,
                // because it either sets them or throws.
                const int defaultSearchStart = 32;
                const int defaultSearchStop = 160;
                const int defaultSearchStep = 1;
                int searchStart = defaultSearchStart;
                int searchStop = defaultSearchStop;
                int searchStep = defaultSearchStep;

                m_progress = 0.0;
                m_progressMax = 50.0;
                int tankTrimMaximum = DetermineFitRange(ref searchStart, ref searchStop, ref searchStep);

                if (!exec.CancellationPending)
                {
                    exec.ReportStatus("Searching for the best Tank Trim register setting...");
                    m_progress = 50.0;
                    m_progressMax = 99.0;
                    // Spreads 49 progress points over the sweep. For example, a window of 82..178
                    // at step 1 adds 49/96, about 0.51, per reading.
                    m_progressPerIteration = 49.0 * searchStep / (searchStop - searchStart);

                    // The cast needs options to be this class's own AlignmentOptions whenever
                    // options is not null.
                    m_plot = options != null && !((AlignmentOptions)options).SuppressGraphics;

                    // The coarse peak returned by DetermineFitRange is replaced here by the result
                    // of the finer one-step sweep.
                    tankTrimMaximum = MaximumOfQuadFit(searchStart, searchStop, searchStep);

                    double Mlevel = 0.0;
                    // Checks the level at the chosen setting up to five times, applying the
                    // external reference again between tries. The alignment passes only if one
                    // reading reaches 1.0.
                    for (int numApogeeIterations = 1; numApogeeIterations <= 5; numApogeeIterations++)
                    {
                        Mlevel = ApogeeOutputVoltage(tankTrimMaximum);
                        if (Mlevel >= 1.0)
                            break;
                        m_ref.SetExternalReference(m_ref.UsingExtRef, 1e7);
                        Thread.Sleep(100);
                    }
                    if (Mlevel < 1.0)
                    {
                        // Alignment will fail.
                        throw new Exception(string.Format("MUAT Tank Trim Align failed -- MUAT level {0:f3} too low (<{1:f3}) at DAC {2}", Mlevel, 1.0, tankTrimMaximum));
                    }
                }

                if (!exec.CancellationPending)
                {
                    // On success the result becomes measured data with a new time stamp. On
                    // cancellation m_tankTrim keeps its old value, which the finally block writes
                    // back.
                    m_tankTrim = tankTrimMaximum;
                    Version = 0;
                    DataSource = CalDataSources.Measurement;
                    TimeStamp = System.DateTime.Now;
                    refMod.Reg.Control.Write(2);
                    exec.ReportStatus("Finished. Calibrated Tank Trim register setting is " + m_tankTrim + " (0x" + string.Format("{0:X2}", m_tankTrim) + ").");
                }
                else
                {
                    eventArgs.Status = AlignDoneStatusEnum.Cancelled;
                    exec.ReportStatus("Alignment cancelled.");
                }
            }
            finally
            {
                // On cancel or failure, m_tankTrim keeps its previous value, and that value is
                // written back to the register.
                refMod.Reg.TankTrim.Write(m_tankTrim);
                refMod.Reg.PluginControl.Write(reg);
                refMod.ABus.Reset();
            }
            exec.ReportProgress(100);
        }

        /// <summary>
        /// Coarse search. It first finds a center DAC value where the output is at least 0.8 on
        /// each side over at least 12 readings taken every 4 steps. It then fits parabolas to many
        /// subranges of those readings to choose a narrower window for the fine sweep. The window
        /// is returned through the ref arguments and the coarse peak is returned as the result. It
        /// throws if no center or no acceptable fit is found.
        /// </summary>
        private int DetermineFitRange(ref int searchStart, ref int searchStop, ref int searchStep)
        {
            double[] muatOutputLevel = new double[1 << tankTrimBits];
            int foundTankTrim = 0;
            // Candidate centers are tried from the middle of the DAC range outward. The first
            // center that passes ends the loop.
            foreach (int mid in new int[] { 128, 96, 160, 64, 192, 32, 224 })
            {
                m_exec.ReportStatus(String.Format("Searching for the valid Tank Trim subrange centered at {0}...", mid));
                m_progress = 0.0;
                m_progressPerIteration = 100.0/132.0;

                // Each candidate starts with empty data, so only readings around the current
                // center feed the fit. Unmeasured entries stay 0 and are left out of the fits by
                // the min < 1.0 test.
                muatOutputLevel = new double[1 << tankTrimBits];
                foundTankTrim = 0;

                // Makes two passes, the first walking down from the center in steps of 4 and the
                // second walking up; the loop ends when increment reaches 12.
                for (int increment = -4; increment <= 4; increment += 8)
                {
                    ApogeeOutputVoltage(mid);   // Waste an iteration at the middle DAC setting
                    Thread.Sleep(500);

                    // A low level at the center gets one retry after the external reference is
                    // applied again. If it is still low, or the retry throws, the count is cleared
                    // and the next center is tried.
                    if (ApogeeOutputVoltage(mid) < 0.8)
                    {
                        try
                        {
                            m_ref.SetExternalReference(m_ref.UsingExtRef, 1e7);
                            if (ApogeeOutputVoltage(mid) < 0.8)
                            {
                                foundTankTrim = 0;
                                break;
                            }
                        }
                        catch
                        {
                            foundTankTrim = 0;
                            break;
                        }
                    }

                    // The count is kept across both passes and the center is counted in each. Each
                    // pass stops at the first low reading after a good one, or at either end of
                    // 0..255. For example, good levels from 100 to 156 around 128 give 8 downward
                    // plus 8 upward, which is 16 and passes.
                    for (int dac = mid; dac < (1 << tankTrimBits) && dac >= 0; dac += increment)
                    {
                        muatOutputLevel[dac] = ApogeeOutputVoltage(dac);
                        if (muatOutputLevel[dac] >= 0.8)
                        {
                            foundTankTrim++;
                        }
                        else if (foundTankTrim > 0)
                        {
                            break;
                        }
                    }
                }
                // A candidate is accepted only if the center still reads at least 0.8 after a
                // throw-away read and a pause. Otherwise the count is cleared so the failure check
                // below sees it.
                if (foundTankTrim >= 12)
                {
                    ApogeeOutputVoltage(mid);   // Waste an iteration at the middle DAC setting
                    Thread.Sleep(500);

                    if (ApogeeOutputVoltage(mid) >= 0.8)
                    {
                        break;
                    }
                    foundTankTrim = 0;
                }
            }
            if (foundTankTrim < 12)
            {
                throw new System.Exception(String.Format("MUAT Tank Trim Align failed -- could not find a subrange of the MUAT Tank Trim DAC with at least {0} values resulting in MUAT output level >= {1}.", 12, 0.8));
            }

            // Tries windows of 160, 128 and 80 DAC values, with their ends moving in steps of 4.
            // Because all widths are multiples of 4, each window starts on the same grid of every
            // fourth value that the sweep above measured.
            int[] subRangeWidths = new int[] { 160, 128, 80 };
            double bestScaledError = double.MaxValue;
            double bestRmsError = double.MaxValue;
            int bestMaximum = 128;
            int bestWidth = 64;
            double[] bestFit = new double[3];
            foreach (int width in subRangeWidths)
            {
                for (int subRange = width; subRange < (1 << tankTrimBits); subRange += 4)
                {
                    int subRangeStart = subRange - width;
                    int subRangeStop = subRange;
                    double min = double.MaxValue;
                    double max = double.MinValue;
                    double[] weights = new double[1 << tankTrimBits];
                    // Weight 1 is given only to the measured grid points inside the window, so the
                    // fit ignores every other entry.
                    for (int index4 = subRangeStart; index4 < subRangeStop; index4 += 4)
                    {
                        weights[index4] = 1.0;
                        min = Math.Min(min, muatOutputLevel[index4]);
                        max = Math.Max(max, muatOutputLevel[index4]);
                    }
                    // Windows that include a reading below 1.0, or any unmeasured zero, are
                    // skipped, as are windows that vary by less than 0.005.
                    if (min < 1.0 || max - min < 0.005)
                    {
                        continue;
                    }

                    double[] fit = Dsp.PolyFit(muatOutputLevel, 0.0, 1.0, 3, 0, weights);
                    // Only a parabola that opens downward has a maximum. Its vertex -b/(2a) is
                    // rounded to the nearest DAC value by adding 0.5 and truncating.
                    if (fit[2] < -1e-6)
                    {
                        int maximum = (int)(-fit[1] / (2.0 * fit[2]) + 0.5);
                        double rmsError = ComputeRmsError(muatOutputLevel, subRangeStart, subRangeStop, 4, 0.0, 1.0, fit, weights);
                        // The error is weighted by how far the vertex lies from the window center.
                        // For example, a vertex at 140 in 64..192 multiplies the RMS error by 1 +
                        // 12 = 13, which favors windows centered on their peak.
                        double scaledError = rmsError * (1 + Math.Abs(maximum - (subRangeStop + subRangeStart) / 2));
                        mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, String.Format("QuadFit subrange {0}-{1}, inflection={2:f2}, rmserror={3:g3}, scaled error={4:g3}, quad[]={5:g3},{6:g3},{7:g3}", subRangeStart, subRangeStop, maximum, rmsError, scaledError, fit[0], fit[1], fit[2])));
                        // The vertex must also lie more than an eighth of the width inside the
                        // window, for example 16 values for a width of 128.
                        if (scaledError < bestScaledError && subRangeStart + width / 8 < maximum && subRangeStop - width / 8 > maximum)
                        {
                            bestScaledError = scaledError;
                            bestRmsError = rmsError;
                            bestWidth = width;
                            bestFit = fit;
                            bestMaximum = maximum;
                        }
                    }
                }
            }

            // The window is the best width less 32, centered on the best vertex and clipped to
            // 0..255. For example, a vertex of 130 with width 128 gives start 130 - 48 = 82 and
            // stop min(82 + 97, 256) - 1 = 178. A vertex of 60 with width 160 gives 0 and 128.
            if (bestRmsError < 0.005)
            {
                searchStart = Math.Max(bestMaximum - (bestWidth - 32) / 2, 0);
                searchStop = Math.Min(searchStart + bestWidth + 1 - 32, 1 << tankTrimBits) - 1;
                searchStep = 1;
                m_exec.ReportAlignmentResults(new object[] { muatOutputLevel, 0, muatOutputLevel.Length - 1, 1 });
                m_exec.ReportAlignmentResults(new object[] { bestFit });
                m_exec.ReportAlignmentResults(new object[] { bestMaximum });
                return bestMaximum;
            }
            throw new System.Exception("MUAT Tank Trim Align failed -- could not identify suitable DAC subrange.");
        }

        /// <summary>
        /// Rebuilds a saved instance with BinaryFormatter, with a binder that resolves types
        /// against the executing assembly. The result gets new default options, so SuppressGraphics
        /// starts as false.
        /// </summary>
        internal static TankTrimCal Deserialize(byte[] data)
        {
            MemoryStream ms = new MemoryStream(data);
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Binder = new CalDeserializationBinder(Assembly.GetExecutingAssembly());
            TankTrimCal tankTrimResults = formatter.Deserialize(ms) as TankTrimCal;
            tankTrimResults.AlignOptions = new AlignmentOptions();
            return tankTrimResults;
        }

        /// <summary>
        /// The list order is fixed, and SetState depends on it: the prologue, the five constants,
        /// and then m_tankTrim.
        /// </summary>
        public override List<Object> CalData()
        {
            List<Object> lob = new List<Object>();
            CalDataListHelper.CreatePrologue(lob, Name, DataSource.ToString(), Version, TimeStamp);
            CalDataListHelper.ToList(lob, averagesPerSample);
            CalDataListHelper.ToList(lob, samplePeriod);
            CalDataListHelper.ToList(lob, numberOfSamples);
            CalDataListHelper.ToList(lob, tankTrimBits);
            CalDataListHelper.ToList(lob, defaultTankTrimSetting);
            CalDataListHelper.ToList(lob, m_tankTrim);
            return lob;
        }

        public override bool SetState(List<Object> calData, CalDataSources location, bool forceWrite)
        {
            int index = 0;
            try
            {
                index = CalDataListHelper.PrologueFromList(calData, index, this);
                // Skips the five constants written by CalData without checking them, so only the
                // trim value is restored.
                index += 5; // averagesPerSample, samplePeriod, numberOfSamples, tankTrimBits, defaultTankTrimSetting;  Not checked in this case.

                index = CalDataListHelper.FromList(calData, index, out m_tankTrim);
                return true;
            }
            catch (Exception e)
            {
                // Any failure is wrapped with the list position reached, which shows where the
                // data went out of step.
                throw new Exception(String.Format("An exception caught extracting state from list of objects for {0} near list position {1}.  Message:  {2}", Name, index, e.Message));
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Puts the module into a known state for measuring. It resets the module, turns off all
        /// five 100 MHz outputs and the OCXO output, and applies these settings. It then programs
        /// the ABus sampling and control registers, sets the default trim, and sets plugin control
        /// with the extra 0x800 bit. Align restores the plugin control value afterward.
        /// </summary>
        private void Setup(ReferenceModule reference)
        {
            reference.Reset();

            reference.Enable100MhzOutput1 = false;
            reference.Enable100MhzOutput2 = false;
            reference.Enable100MhzOutput3 = false;
            reference.Enable100MhzOutput4 = false;
            reference.Enable100MhzOutput5 = false;
            reference.OutOcxoEnable = false;

            reference.Apply();

            reference.Reg.ABusSmplPer.Write(0x05DB031F);
            reference.Reg.ABusCntrl.Write(0x90009);
            reference.Reg.TankTrim.Write(defaultTankTrimSetting);

            reference.Reg.PluginControl.Write(0x1300005D | 0x800);
        }

        /// <summary>
        /// Writes the DAC value and reads the tank output level up to four times. It stops as soon
        /// as a reading reaches 1.0, or waits 20 ms and tries again, and returns the last reading.
        /// Each call advances the shared progress by one step.
        /// </summary>
        private double ApogeeOutputVoltage(int dacSetting)
        {
            double muatLevel = 0.0;
            if (m_ref == null)
            {
                throw new System.Exception("Internal error - m_ref not set during MUAT Tank Trim Alignment");
            }
            for (int i = 1; i <= 4; i++)
            {
                m_ref.Reg.TankTrim.Write(dacSetting);

                // Element 9, the tenth of the numberOfSamples values, is the one used.
                muatLevel = m_ref.ABus.ReadABusNode(ABusNode_Reference._100MhzMuatOutputLvl, samplePeriod, averagesPerSample, numberOfSamples, out _, out _, out _)[9];

                mLogger.LogAppend(new LoggingEvent(LogLevel.Debug, String.Format("MUAT DAC (vs. level): {0}, {1:f3}", dacSetting, muatLevel)));
                if (muatLevel >= 1.0)
                {
                    break;
                }
                Thread.Sleep(20);
            }

            m_progress = Math.Min(m_progressMax, m_progress + m_progressPerIteration);
            m_exec.ReportProgress((int)(m_progress + 0.5));

            return muatLevel;
        }

        private int FindMaximum(int dacSetting, int searchInterval, int measSpacing)
        {
            int start = 0;
            int stop = 0;

            if (dacSetting < defaultTankTrimSetting)
            {
                stop = dacSetting + searchInterval * measSpacing;
                start = stop - 2 * searchInterval * measSpacing;
                if (start < 0)
                    start = 0;
            }
            else
            {
                int maxSetting = (1 << tankTrimBits) - 1;
                start = dacSetting - searchInterval * measSpacing;
                stop = start + 2 * searchInterval * measSpacing;
                if (maxSetting < stop)
                    stop = maxSetting;
            }
            return MaximumOfQuadFit(start, stop, measSpacing);
        }

        /// <summary>
        /// Measures every step-th DAC value from start to stop and fits a quadratic to the
        /// readings. It returns the vertex, or the higher end of the range when the vertex is not
        /// strictly inside it. With a step of 1 it throws at the first reading below 1.0. The loop
        /// stops early when cancellation is pending and leaves the rest of the array at zero.
        /// </summary>
        private int MaximumOfQuadFit(int start, int stop, int step)
        {
            // One entry per measured point. For example, 82..178 at step 1 gives 97 entries.
            int size = (stop - start) / step + 1;
            double[] muatOutput = new double[size];
            int i = 0;
            for (int dac = start; dac <= stop && (m_exec == null || !m_exec.CancellationPending); dac += step)
            {
                double outputLevel = ApogeeOutputVoltage(dac);
                muatOutput[i++] = outputLevel;

                // Align will fail
                if (step == 1 && outputLevel < 1.0)
                {
                    throw new Exception(string.Format("MUAT Tank Trim Align failed.  MUAT voltage ({0:f3}) too small ({1:f3}) at DAC={2}", outputLevel, 1.0, dac));
                }
            }
            if (m_plot)
            {
                m_graph = new Graph(muatOutput, 0.001, start, step, "Tank Circuit Output Voltage versus Tank Trim Register Setting");
                Plot(muatOutput, start, step, true);
            }
            m_exec.ReportAlignmentResults(new object[] { muatOutput, start, stop, step });

            // Quadratic fit to find derivative zero
            double[] ca = Dsp.PolyFit(muatOutput, start, step, 3, 0, null);
            if (m_plot)
            {
                // When plotting, the array is refilled with the fitted curve, using the
                // coefficients as ca[0] + ca[1]*x + ca[2]*x². The endpoint choice below then
                // compares fitted values instead of the measured readings.
                muatOutput = new double[size];
                i = 0;
                for (int dac = start; dac <= stop; dac += step)
                {
                    muatOutput[i++] = ca[0] + ca[1] * dac + ca[2] * dac * dac;
                }
                Plot(muatOutput, start, step, "Red");
            }
            m_exec.ReportAlignmentResults(new object[] { ca });

            // Compute zero crossing of derivative (with quadratic fit giving exactly a line)
            int tankTrimMaximum = (int)(-ca[1] / (2.0 * ca[2]) + 0.5);
            // A vertex at or outside either end means the peak was not bracketed. The end with the
            // larger first or last value is used instead.
            if (tankTrimMaximum <= start || stop <= tankTrimMaximum)
            {
                tankTrimMaximum = muatOutput[0] < muatOutput[size - 1] ? stop : start;
            }
            
            if (m_plot)
            {
                double[] temp = new double[2];
                temp[0] = m_graph.Min[1];
                temp[1] = m_graph.Max[1];

                Plot(temp, tankTrimMaximum, 0, "Green");
            }
            m_exec.ReportAlignmentResults(new object[] { tankTrimMaximum });
            
            return tankTrimMaximum;
        }
        
        private void Plot(double[] y, int x0, int xStep)
        {
            Plot(y, x0, xStep, false);
        }

        private void Plot(double[] y, int x0, int xStep, String color)
        {
            Plot(y, x0, xStep, color, false);
        }

        private void Plot(double[] y, int x0, int xStep, bool setupGraphBox)
        {
            Plot(y, x0, xStep, "Yellow", setupGraphBox);
        }

        private void Plot(double[] y, int x0, int xStep, String color, bool setupGraphBox)
        {
        }

        private void OutputGraphBoxSetup(object parameter)
        {
        }

        protected int SearchPercentage 
        { 
            get 
            { 
                return m_searchPercentage;
            } 
            set
            {
                m_searchPercentage = value;
            }
        }
        
        #endregion
    }
}
