using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Reflection;

using Keysight.ModularInstruments;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Breckenridge.Module;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Utility.Log;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.DspLib;
using Keysight.ModularInstruments.Core.Breckenridge.ABus;
using Keysight.ModularInstruments.Core.Flash;


using Agilent.ModularInstruments.PXIeRf.Cal;
using Agilent.ModularInstruments.M9300;
using Agilent.ModularInstruments.M9300.Registers;

using Agilent.PXIeRf.Common.CalFileSystem;
using Agilent.PXIeRf;
using Agilent.PXIeRf.Common;


namespace Agilent.PXIeRf.Source
{
    internal class ReferenceCal : CalModelCollection<CalIDs_Reference>
    {
        #region /* CTOR */
        // This constructor puts all of the reference cal into a nice list
        // it also tells the reference cal how much space it is allowed to take up in the EEPROM
        // when you add a cal to the reference cal, remember to change the flash block constructor parameters
        // to make sure that it fit in the alloted space
        internal ReferenceCal(CommonModule pmb, bool isSimulated)
            : base(pmb, FlashBlocks.ProductionFirstPage, FlashBlocks.RefereceCalFirstPage, FlashBlocks.ReferenceCalPages)
        {
            // Order of adding sets the indexes that the OcxoCal, TankTrimCal and PllGainCal
            // properties read (0, 1, 2).
            AddCalModel(new OcxoCal());
            AddCalModel(new TankTrimCal());
            AddCalModel(new PllGainCal());

            // 11.0.x - M9300, Bug 7144. Check for NULL, which can occur in the M9300
            if (pmb.RegDriver != null)
            {
                base.PowerUpInitCalModels(Assembly.GetExecutingAssembly());

                // Warning only on real hardware when fewer factory files loaded than cal models
                // registered.
                if (base.NumFactoryCalFilesPresent < CalModelCount && !isSimulated)
                {
                    pmb.ErrorLog.AddWarning(pmb.ModuleName + " is missing a factory calibration file. Using default.");
                }
            }
        }

        // If you add a new cal, add a new property of it's type here so that
        // it can grab it's own data from the larger cal table
        #endregion

        #region /* Public properties for each type of cal */

        internal OcxoCal OcxoCal
        {
            get { return this[0] as OcxoCal; }
        }

        internal TankTrimCal TankTrimCal
        {
            get { return this[1] as TankTrimCal; }
        }

        internal PllGainCal PllGainCal
        {
            get { return this[2] as PllGainCal; }
        }

        // Also required, but not used
        private bool IsConnected(int setup)
        {
            return false;
        }
        #endregion

        #region /* RunAlignment */

        [AlignmentMethod("ReferenceCal")]
        [Obfuscation(Exclude = true)]
        public void RunAlignment(CalibrationManager cal, int setup)
        {
            
            OcxoCal.Selected = true;
            TankTrimCal.Selected = true;
            PllGainCal.Selected = true;
           

            // Cleared first so repeated runs do not stack handlers; the three Align methods then
            // run in the order added, which is the order of their AlignmentMethod attributes: the
            // tank trim sets the baseline the OCXO alignment adjusts.
            BaseCal.AlignMgr.AlignmentMethod = null;
            BaseCal.AlignMgr.AlignmentMethod += TankTrimCal.Align;
            BaseCal.AlignMgr.AlignmentMethod += OcxoCal.Align;
            BaseCal.AlignMgr.AlignmentMethod += PllGainCal.Align;

            // initialize alignment manager
            BaseCal.AlignMgr.AlignmentResources = new object[] { cal.ResourceReference };
            BaseCal.AlignMgr.AlignmentOptions = null;

            BaseCal.AlignMgr.GraphBox = null;
            BaseCal.AlignMgr.GraphBoxAddSeriesMethod = null;
            BaseCal.AlignMgr.GraphBoxRenderMethod = null;
            BaseCal.AlignMgr.PowerMeasMethod = null;
            BaseCal.AlignMgr.RcvrPowerMeasMethod = null;
            BaseCal.AlignMgr.IQCaptureMeasMethod = null;
            BaseCal.AlignMgr.ReportProgressMethod = cal.OnAlignmentProgress;
            BaseCal.AlignMgr.ReportStatusMethod = cal.OnAlignmentStatus;
            BaseCal.AlignMgr.ReportAlignmentDoneMethod = cal.OnAlignmentCompleted;
            BaseCal.AlignMgr.ReportAlignmentExceptionMethod = cal.OnAlignmentException;


            // start alignment in another thread
            BaseCal.AlignMgr.StartAlignment();
        }

        #endregion

    }

    [Serializable]
    abstract class ReferenceCalibration : BaseCal
    {
        protected const double MIN_MUAT_LEVEL = 1.0; // Volts (min acceptable level)
        protected const double MAX_MUAT_LEVEL = 1.5; // up to some allowable level, or until Muat > MinLevel

        public abstract void Align(AlignMgr exec, object[] resources, AlignmentOptionsBase options, AlignDoneStatusEventArgs eventArgs);

        internal byte[] Serialize()
        {
            MemoryStream output = new MemoryStream();
            BinaryFormatter formatter = new BinaryFormatter { Binder = new CalDeserializationBinder(Assembly.GetExecutingAssembly()) };
            formatter.Serialize(output, this);
            return output.ToArray();
        }

        // Return the rms error in y[] data from calculated quadratic fit
        // Note : quadratic[0]=c0 (baseline), quadratic[1]=c1 (linear term), quadratic[2]=c2 (quadratic term)
        //                 weight[] optional.  If length(weight[])=0 or weight[n]=0, it is not included in sum.  (bypass)
        //                 If weight[] is null, it is bypassed in calculation.
        //                 start, stop, and step normally 0, ylength, and 1, respectively, but can calc subset or subsample.  eg. 50, 100, 5.
        protected double ComputeRmsError(double[] y, int start, int stop, int step, double xoffset, double xscale, double[] quadratic, double[] weight)
        {
            // Callers must make sure at least one point has non-zero weight; with none, n stays 0
            // and the result is NaN.
            double rms = 0.0;
            int n = 0;

            for (int i = start; i < stop; i += step)
            {
                // A null weight array includes every point; otherwise weight must be at least as
                // long as the highest index visited.
                if (weight == null || weight[i] != 0.0)
                {
                    // x is rebuilt from the sample index so the fit coefficients must have been
                    // computed with the same xoffset and xscale; VerifyOcxoResponse passes start
                    // and step for both.
                    double x = xoffset + i * xscale;
                    double yFit = quadratic[0] + x * quadratic[1] + x * x * quadratic[2];
                    double error = y[i] - yFit;
                    rms += error * error;
                    n++;

                    mLogger.LogAppend(new LoggingEvent(LogLevel.Warning, String.Format("{0},{1},{2}", x, y[i], yFit)));
                }
            }
            return Math.Sqrt(rms / n);
        }

        #region /* Helper Classes for Reference Module */

        /// <summary>
        /// Assumes the evaluation has a single minimum over the range; with several dips it can
        /// settle in a local one. Each call of y may hit hardware, so the number of evaluations
        /// sets the run time.
        /// </summary>
        protected class Minimum
        {
            internal delegate double Evaluate(int x);

            // Binary search
            // N is the resolution of the search with 2^N points
            // Y is the evaluation function to be minimized
            // Returns min X[] argument for Y[X]
            internal static int Search(int n, Evaluate y)
            {
                // Search range is [0, 2^n]; with n=16, xhi is 65536, one past the largest 16-bit
                // DAC code, and xmid starts at 32768.
                int xlo = 0, xhi = (1 << n), xmid = (1 << (n - 1));
                // x3 and x1 are the quarter points between xlo..xmid and xmid..xhi; for n=16 they
                // start at 16384 and 49152.
                int x3 = xlo + (xmid - xlo) / 2, x1 = xhi + (xmid - xhi) / 2;
                double ymid = y(xmid);

                // Each pass either moves the centre to the better quarter point or halves the
                // bracket around it; the loop ends when the lower quarter point collapses onto
                // xlo.
                while (xlo < x3)
                {
                    double y3 = y(x3), y1 = y(x1);

                    if (y3 < ymid)
                    {
                        xhi = xmid;
                        xmid = x3;
                        ymid = y3;
                    }
                    else if (y1 < ymid)
                    {
                        xlo = xmid;
                        xmid = x1;
                        ymid = y1;
                    }
                    else
                    {
                        // Neither quarter point beats the centre, so the bracket shrinks to the
                        // quarter points, keeping xmid in the middle.
                        xlo = x3;
                        xhi = x1;
                    }

                    // Quarter points are only recomputed while they are still apart; this stops
                    // them crossing once the bracket is a few codes wide.
                    if (x3 < x1)
                    {
                        x3 = xlo + (xmid - xlo) / 2;
                        x1 = xhi + (xmid - xhi) / 2;
                    }
                }

                // Final check of the lower neighbour, which the loop condition skips once x3
                // reaches xlo.
                if (xlo == x3 && y(x3) < ymid)
                {
                    xmid = x3;
                }

                return xmid;
            }
        }

        // Frequency offset measurement based on scope.cs class.
        protected class PhaseDetector
        {
            // Return the peak-to-peak frequency variation for a sample array.
            // dt is the sample time in seconds
            // samples[] in Volts (nominally 0v to 3v square wave)
            // For square wave input, find most negative region.
            internal double FrequencyOffset(double[] samples, double dt)
            {
                // Returns -1 when no usable fit was made; callers treat any negative result as a
                // failed measurement. low and high are volt thresholds on the nominal 0 to 3 V
                // square wave.
                double frequencyOffset = -1.0, low = 0.4, high = 2.9;
                int[] I = new int[] { -1, -1 };
                int i0 = -1;

                // Scans until both the last-seen-low index and the last-seen-high index are set,
                // so I[0] and I[1] are the first low and first high crossings found, and i0 is
                // whichever came first.
                for (int i = 0; i < samples.Length && (I[0] < 0 || I[1] < 0); ++i)
                {
                    if (samples[i] < low)
                    {
                        I[0] = i;
                        if (i0 < 0)
                        {
                            i0 = i;
                        }
                    }
                    else if (high < samples[i])
                    {
                        I[1] = i;
                        if (i0 < 0)
                        {
                            i0 = i;
                        }
                    }
                }

                // No sample passed either threshold, so the whole record is fitted.
                if (I[0] < 0 && I[1] < 0)
                {
                    I[0] = 0;
                    I[1] = samples.Length - 1;
                }
                else if (I[0] < 0)
                {
                    // Only high samples found: if the high region sits in the first half, fit from
                    // it to the end; if the first edge lies in the second half, fit from the start
                    // to it. Otherwise I[0] stays -1 and no fit is made.
                    if (I[1] < (samples.Length / 2 - 1))
                    {
                        I[0] = samples.Length - 1;
                    }
                    else if ((samples.Length / 2 - 1) < i0)
                    {
                        I[0] = 0;
                        I[1] = i0;
                    }
                }
                else if (I[1] < 0)
                {
                    // Mirror of the case above for a record with only low samples.
                    if (I[0] < (samples.Length / 2 - 1))
                    {
                        I[1] = samples.Length - 1;
                    }
                    else if ((samples.Length / 2 - 1) < i0)
                    {
                        I[1] = 0;
                        I[0] = i0;
                    }
                }

                if (0 <= I[0] && 0 <= I[1])
                {
                    // Swap if in wrong order
                    if (I[1] < I[0])
                    {
                        int swap = I[0];
                        I[0] = I[1];
                        I[1] = swap;
                    }

                    // Prepae ans fit for local minimum
                    int n = I[1] - I[0] + 1;
                    double[] y = new double[n];
                    Array.Copy(samples, I[0], y, 0, n);

                    // Second-order fit over the chosen stretch with x starting at I[0] in steps of
                    // dt; p[1] is then treated as an angular rate.
                    double[] p = Dsp.PolyFit(y, I[0], dt, 2, 0, null);

                    // Magnitude only, so the sign of the frequency error is lost; the result is
                    // always zero or positive after a fit.
                    frequencyOffset = Math.Abs(p[1]) / (2 * Math.PI);
                }

                return frequencyOffset;
            }
        }

        protected class Graph
        {
            internal Graph(double[] data, double resolution, double x0, double xStep)
            {
                Axes(data, resolution, x0, xStep);
                title = "";
            }

            internal Graph(double[] data, double resolution, double x0, double xStep, string graphTitle)
            {
                Axes(data, resolution, x0, xStep);
                title = graphTitle;
            }

            internal Graph(double[] data, double x0, double xStep)
            {
                Axes(data, 1.0, x0, xStep);
                title = "";
            }

            internal Graph(double[] data, double x0, double xStep, string graphTitle)
            {
                Axes(data, 1.0, x0, xStep);
                title = graphTitle;
            }

            internal double[] Min
            {
                get;
                set;
            }

            internal double[] Max
            {
                get;
                set;
            }

            private string title;
            internal string Title
            {
                get { return this.title; }
                set { this.title = value; }
            }

            // 'data' may be the only argument needed if it's a class object (as an output parameter)
            // the rest are to set it up for the graphing properties
            // 'resolution' is how many pixels we want to have for this data set
            private void Axes(double[] data, double resolution, double x0, double xStep)
            {
            }
        }
        #endregion
    }

    [Serializable]
    class OcxoCal : ReferenceCalibration
    {
        // Alignment adjustmnet order
        // #1 - Adjust the baseline frequency using tank cap trimmer (done by TankTrimCal class)
        // #2 - Adjust the OCXO RefAdj DAC to achieve the default OCXO frequency


        #region /* Constants */

        // These are for the scope that is doing the frequency measurements
        private const int averagesPerSample = 20;
        private const int samplePeriod = 800;
        private const int numberOfSamples = 1024;

        // our samples will be held in a 16-bit DAC (DCO)
        // there is no one starting default setting, but we want one to keep it to within a certain bounds
        // across all of our machines - they should all be slightly off to one side
        // 
        // once we do our alignment, we'll have a hopefully small number to try to match to the frequency of our M9300 ext ref's source.
        // since the external reference source could have a different fequency than our OCXO (19.995 MHz vs 20.000 MHz say), 
        // then we'd never get it to lock.  Therefore, you'd have to run alignment every time.
        // instead, we only allow a displayed frequency change of up to +/- 100% of one digit at the lowest displayable frequency (1 KHz)
        // That means that those modules that are running off an external source will be able to lock.
        // Our OCXO is accurate to within 0.5ppm, per the OCXO data sheet.
        // tweaking our OCXO DAC to 0.2 Hz less than default will get us to -1 parts per billion if the machine thinks its at 20 MHz
        // but since our M9300 tells the other modules that our frequency is 19.995 Mhz, that means that the M9300s own OCXO will
        // oscillate about 5 ppm less than the external reference, meaning that the M9300 will be well within the range of
        // external modules locking to it.
        // No module except maybe the M9300 (which wants its own external reference) would use our OCXO as a reference.
        private const int refAdjBits = 16;
        private const int defaultRefAdjSetting = 32767; // should be approx 20 MHz
        private const int nAlignCheck = 32; 
        #endregion

        #region /* Member Variables */
        uint m_refDiv = 0;
        [NonSerialized]
        ReferenceModule m_ref = null;
        [NonSerialized]
        AlignMgr m_exec = null;
        int m_progress = 0;
        int m_progressPerIteration = 0;

        private int  m_refAdj  = defaultRefAdjSetting;  // OcxoCal parameter

        #endregion

        #region /* Constructor */
        internal OcxoCal()
        {
            base.Name = "OcxoCal";
            base.ID = (int)CalIDs_Reference.OcxoCal;
            base.Version = 0;
            base.DataSource = CalDataSources.NotSet;
            base.TimeStamp = DateTime.Now;
            base.DataSize = 0;

            base.AlignOptions = new AlignmentOptions();

            m_refAdj = defaultRefAdjSetting;
        }
        #endregion

        internal int Query()
        {
            return m_refAdj;  // Expect int register value.
        }
       
        #region /* Abstract Methods */
        /// <summary>
        /// The order of entries is the stored format that SetState reads back; adding or moving
        /// entries changes where SetState must look.
        /// </summary>
        public override List<object> CalData()
        {
            List<object> data = new List<object>();

            CalDataListHelper.CreatePrologue(data, Name, DataSource.ToString(), Version, TimeStamp);

            CalDataListHelper.ToList(data, averagesPerSample);
            CalDataListHelper.ToList(data, samplePeriod);
            CalDataListHelper.ToList(data, numberOfSamples);

            CalDataListHelper.ToList(data, refAdjBits);
            CalDataListHelper.ToList(data, defaultRefAdjSetting);
            CalDataListHelper.ToList(data, m_refAdj);

            CalDataListHelper.ToList(data, m_refDiv);

            return data;
        }

        // returns whether or not this state was the current one 
        // if it's false, this cal object is now the current state
        // if it's true, this cal state was already the active state
        public override bool SetState(List<object> calData, CalDataSources location, bool forceWrite)
        {
            int i = 0;

            try
            {
                i = CalDataListHelper.PrologueFromList(calData, i, this);

                // Fixed information
                i += 5; 

                i = CalDataListHelper.FromList(calData, i, out m_refAdj);

                i = CalDataListHelper.FromList(calData, i, out m_refDiv);

                // Always returns true once parsing succeeds.
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("An exception caught extracting state from list of objects for {0} near list position {1}.  Message:  {2}", Name, i, ex.Message));
            }
        }
        #endregion

        #region /* Alignment */

        // Requires M9300 ABus loop connection.
        [AlignmentMethod("OCXO Alignment", 2)]
        [Obfuscation(Exclude = true)]
        public override void Align(AlignMgr exec, object[] resources, AlignmentOptionsBase options, AlignDoneStatusEventArgs eventArgs)
        {
            // Must manually align first, or we can't get anywhere close
            ApogeeOcxoAlign(exec, resources, options, eventArgs);
            
        }

        private void ApogeeOcxoAlign(AlignMgr exec, object[] resources, AlignmentOptionsBase options, AlignDoneStatusEventArgs eventArgs)
        {
            const uint defaultDiv = 10;

            ReferenceModule reference = (ReferenceModule)resources[0];
            mLogger.LogAppend(new LoggingEvent(LogLevel.Warning, String.Format("OCXO Alignment for Plugin {0}", reference.GetBoard(CoreBoardIndex.Board0).BoardInfo.SerialNumber)));

            if (reference.ExtRefPresent == false)
            {
                throw new Exception("Missing external reference at Reference module 'Ref In'.");
            }

            // There is also an option to settle for 10 MHz rather than 100 MHz.
            uint refDiv = (options != null && ((AlignmentOptions)options).RefIn100MHz) ? 100U : defaultDiv;

            // Values of the ppm divisor actually used by M9300 code
            m_refDiv = (refDiv / defaultDiv) - 1U & 0x1fU;

            // Saved before Setup changes it and written back at the end, whether the alignment was
            // committed, canceled or failed.
            int save_PluginControl = reference.Reg.PluginControl.Value;

            try
            {
                // Setup data acquisition with ABus test loop and sufficient Ref In sensitivity
                Setup(reference);
                Thread.Sleep(500);

                // Reg defaults are being used, which is just fine here
                m_ref = reference;
                m_exec = exec;
                m_progress = 0;
                m_progressPerIteration = 1;

                // Check that we're connected (ExtRef puts power into OCXO's MUAT locking input)
                VerifyMuatLevel();

                // Verify that the OCXO DAC indeed tunes fractions off when varied over 15 bits.
                // try to start the sweep in the middle
                // will help if we're not too off of the set goal of 20 Mhz  (when our register is at the default of 32767)
                int quadraticFitRefAdj = VerifyOcxoResponse(4096, 61440);
            

                exec.ReportStatus("Searching for best RefAdj register setting...");
            
                int refAdj = 0;
                double refDaqError = 0;
            
                // Eleven attempts (10 down to 0); an exception is swallowed except on the last
                // attempt, where it is rethrown.
                for (int retry = 10; retry >= 0; --retry)
                {
                    try
                    {
                        m_progress = 50;
                        m_progressPerIteration = 1;  // Progress will span 50..100% depending on # iterations
                        refAdj = Minimum.Search(refAdjBits, ApogeeFrequencyDifference);

                        refDaqError = ApogeeFrequencyDifference(refAdj);
                        mLogger.LogAppend(new LoggingEvent(LogLevel.Warning, String.Format("OCXO Align: Search: {0}, QuadFit: {1}", refAdj, quadraticFitRefAdj)));

                        // A result is accepted only when the searched minimum is within 1.0 of zero
                        // error and within 2500 codes of the quadratic-fit estimate; both are checked
                        // again after the loop because the loop can end without meeting them.
                        if (refDaqError <= 1.0 && Math.Abs(quadraticFitRefAdj - refAdj) <= 2500)
                        {
                            break;
                        }
                    }
                    catch
                    {
                        if (retry == 0)
                        {
                            throw;
                        }
                    }
                    exec.ReportStatus("Retry search for best RefAdj register setting...");
                }

                if (refDaqError > 1.0)
                {
                    throw new Exception(String.Format("OCXO Alignment failed. Frequency error at refAcj={0} too large ({1:g} > {2}).", refAdj, refDaqError, 1.0));
                }

                if (Math.Abs(quadraticFitRefAdj - refAdj) > 2500)
                {
                    throw new Exception(String.Format("OCXO Alignment failed. Search ({0}) and Fit ({1}) are too different ({2} > {3}).", refAdj, quadraticFitRefAdj, Math.Abs(quadraticFitRefAdj - refAdj), 2500));
                }

                if (!exec.CancellationPending)
                {
                    // DAC searching is stopped when cal is committed
                    m_refAdj = refAdj;
                    m_exec.ReportAlignmentResults(new object[] { refAdj });
                    base.Version = 0;
                    base.DataSource = CalDataSources.FactoryDefaultCal;
                    base.TimeStamp = DateTime.Now;

                    reference.Reg.Control.Write(2);  // Restop ABus feed 
                    exec.ReportStatus("Finished. Calibrated RefAdj register setting is 0x" + String.Format("{0:X4}", m_refAdj) + ".");
                }
                else
                {
                    eventArgs.Status = AlignDoneStatusEnum.Canceled;
                    exec.ReportStatus("Alignment canceled.");
                }
            }
            finally
            {
                // Set ref adj to cal value, ignore m_exec operations
                reference.Reg.RefAdj.Write(m_refAdj);

                // Restore -- ignore m_exec operations
                reference.Reg.PluginControl.Write(save_PluginControl);
                reference.ABus.Reset();
            }

            exec.ReportProgress(100);
        }


        // Simple checks that treat hardware as an atomic operation.
        void VerifyMuatLevel()
        {
            m_exec.ReportStatus("Verify MUAT level");

            double level = 0.0;
            // Up to 10 reads, 100 ms apart; a level below the minimum re-applies the external
            // reference at 10 MHz before the next read.
            for (int i = 0; i < 10; i++)
            {
                double[] fg = m_ref.ABus.ReadABusNode(ABusNode_Reference._100MhzMuatOutputLvl,
                    samplePeriod, averagesPerSample, numberOfSamples, out _, out _, out _);
                // Only the last sample of the capture is taken as the level.
                level = fg[numberOfSamples - 1];
                mLogger.LogAppend(new LoggingEvent(LogLevel.Warning, String.Format("VerifyMuatLevel() MUAT Tank Trim DAC: {0:f3} V at DAC {1}", level, m_ref.Reg.TankTrim.Read())));

                //MUAT has to be within a range
                //if the level is too low, push the max level lower for the external reference to offset

                if (MIN_MUAT_LEVEL <= level && level < MAX_MUAT_LEVEL)
                {
                    break;
                }

                if (level < MIN_MUAT_LEVEL)
                {
                    m_ref.SetExternalReference(m_ref.UsingExtRef, 10E6);
                }
                Thread.Sleep(100);
            }

            // Only a low level fails; a level at or above the maximum after all retries is
            // accepted.
            if (level < MIN_MUAT_LEVEL)
            {
                throw new Exception(String.Format("OCXO Alignment failed. MUAT level too low ({0:f3} < {1:f3}) at MUAT Tank Trim DAC {2}", level, MIN_MUAT_LEVEL, m_ref.Reg.TankTrim.Read()));
            }
        }

        //-Varies the OCXO DAC setting (control feedback for OCXO frequency) over 16 bits resolution,
        //-Checks to make sure the queried values are within a good 16 bits resolution
        //-Returns the value closest to the middle value
        int VerifyOcxoResponse(int start, int stop)
        {
            m_exec.ReportStatus("Verify OCXO response");

            // With 4096..61440 and 32 points the step is 1792, so the sweep covers 4096 to 59648.
            int step = (stop - start) / nAlignCheck;
            double[] rmsq = new double[nAlignCheck];
            double rms = double.MaxValue;

            for (int retry = 1; retry <= 5; ++retry)
            {
                mLogger.LogAppend(new LoggingEvent(LogLevel.Warning, String.Format("Starting OCXO DAC 'sweep' for confidence check. Retry {0}", retry)));

                double[] wt = new double[nAlignCheck];
                
                for (int n = 0, i = start; n < nAlignCheck; ++n, i += step)
                {
                    try
                    {
                        double fError = ApogeeFrequencyDifference(i);
                        rmsq[n] = fError * fError;
                        wt[n] = 1.0;
                    }
                    catch
                    {
                        // A failed measurement gets zero weight so it drops out of both the fit
                        // and the RMS check.
                        rmsq[n] = 0.0;
                        wt[n] = 0.0;
                    }
                } // End of sweep

                // Do a quadratic fit
                double[] q = Dsp.PolyFit(rmsq, start, step, 3, 0, wt);

                // Calc min (optimum trim) = - c1 / (2 * c2)
                // The min is somewhere between start and stop.
                int refAdj = (int)(-q[1] / (2 * q[2])  + 0.5);

                rms = ComputeRmsError(rmsq, 0, nAlignCheck, 1, start, step, q, wt);
                mLogger.LogAppend(new LoggingEvent(LogLevel.Warning, String.Format("OCXO Quad Fit RMS Error: {0}", rms)));

                // The fit residual is in squared frequency-error units, so the 10.0 limit applies
                // to the squared error, not the error itself.
                if (rms <= 10.0)
                {
                    return refAdj;
                }

                // Try again
                m_ref.SetExternalReference(m_ref.UsingExtRef, 10E6);
                Thread.Sleep(100);
            }
            
            throw new Exception(String.Format("OCXO Cal failed: OCXO DAC vs. Freq Error (rmserror = {0} > {1}) not well behaved", rms, 10.0));
            
        }
        #endregion

        #region /* Misc Helper Methods */

        static internal OcxoCal Deserialize(Byte[] data)
        {
            var input = new MemoryStream(data);
            var formatter = new BinaryFormatter { Binder = new CalDeserializationBinder(Assembly.GetExecutingAssembly()) };
            var cal = formatter.Deserialize(input) as OcxoCal;
            // Added post serioalization
            cal.AlignOptions = new AlignmentOptions();
            return cal;
        }

        // Set run mode for ref cal & align (ocxo)
        // Default reg values are OK, no need to read individually.
        private void Setup(ReferenceModule reference)
        {
            // Reset comes first so the register writes below start from known defaults, as the
            // comment above the method relies on.
            reference.Reset();

            reference.Enable100MhzOutput1 = false;
            reference.Enable100MhzOutput2 = false;
            reference.Enable100MhzOutput3 = false;
            reference.Enable100MhzOutput4 = false;
            reference.Enable100MhzOutput5 = false;

            reference.OutOcxoEnable = true;

            reference.FrontPanelLed(LedColors.Uncommitted);
            reference.Apply();  // Enables ext 100MHz only

            // RefAdj starts each alignment from the default code, not from any previously
            // calibrated value.
            reference.Reg.RefAdj.Write(defaultRefAdjSetting);  // Reset ref adj to default

            //  Set ABus Test Loop 
            reference.Reg.PluginControl.Field(PluginCntrlBF.FreqDetOff).Value = 1;
            reference.Reg.PluginControl.Field(PluginCntrlBF.En10MhzToBP).Value = 0;
            reference.Reg.PluginControl.Field(PluginCntrlBF.En10MhzToFP).Value = 0;
            reference.Reg.PluginControl.Field(PluginCntrlBF.En100MhzOutAll).Value = 0;
            reference.Reg.PluginControl.Field(PluginCntrlBF.LedStatus).Value = 0;
            reference.Reg.PluginControl.Field(PluginCntrlBF.RefDiv).Value = (int)m_refDiv;     // Ref In Divider n-1
            reference.Reg.PluginControl.Field(PluginCntrlBF.PllMode).Value = (int)ReferencePllModes.NormalOperation;
            reference.Reg.PluginControl.Field(PluginCntrlBF.RefSelect).Value = 2;
            reference.Reg.PluginControl.Field(PluginCntrlBF.PllEnable).Value = 1;
            reference.Reg.PluginControl.Field(PluginCntrlBF.OcxoOutOff).Value = 0;
            reference.Reg.PluginControl.Field(PluginCntrlBF.RefTuneFilt).Value = 0;
            reference.Reg.PluginControl.Field(PluginCntrlBF.OcxoEnable).Value = 1;  // Bit[19] Ioscs power always enabled.

            // Field values above are staged and take effect only when applied here.
            reference.Reg.PluginControl.Apply(true);
            
        }

        // Measure amount this OCXO should be adjusted in ppm from nominal frequency for given dac setting
        // Weird bugs when this comes up too far off; Therefore, retry with a slightly different dac setting
        // 
        // This algorithm won't work for the remaining configurations if the dacSetting is sufficiently off

        private double ApogeeFrequencyDifference(int dacSetting)
        {
            double diff = -1.0;

            if (m_ref != null)
            {
                // Every evaluation leaves RefAdj at dacSetting; callers rely on the last written
                // value, and ApogeeOcxoAlign rewrites RefAdj with m_refAdj at the end.
                m_ref.Reg.RefAdj.Write(dacSetting);
                Thread.Sleep(50);
                var ph = new PhaseDetector();

                // Up to 10 captures; the loop ends as soon as FrequencyOffset returns a
                // non-negative value, which is its only success signal.
                for (int retry = 10; diff < 0.0 && 0 < retry--; /* loop thru code again until freq diff measured */)
                {
                    double min = 0.0, max = 0.0;
                    double[] t = m_ref.ABus.ReadABusNode(ABusNode_Reference.FPGA_to_ABus,
                         samplePeriod, averagesPerSample, numberOfSamples, out min, out max, out _);
                    // 80E-6 is the sample spacing in seconds handed to the phase fit, so the
                    // linear coefficient comes out in radians per second before the 2*pi division.
                    diff = ph.FrequencyOffset(t, 80E-6);

                    mLogger.LogAppend(new LoggingEvent(LogLevel.Warning, String.Format("PhaseDetector.FrequencyOffset()={0:f3} FPGA_toABus:  min={1:f3}, max={2:f3}", diff, min, max)));
                    if (diff < 0.0)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (var ti in t)
                        {
                            sb.Append(String.Format("{0:f2},", ti));
                        }

                        mLogger.LogAppend(new LoggingEvent(LogLevel.Warning, "PhaseDetector.FrequencyOffset() failed ... FPGA_toABus[]=..."));
                        mLogger.LogAppend(new LoggingEvent(LogLevel.Warning, sb.ToString()));

                        // Failed to extract sufficient information out of time record to calculate frequency offset.
                        // Force change in refadj dac and try again
                        m_ref.Reg.RefAdj.Write((dacSetting > 36278) ? (dacSetting - 1 * (1 << 12)) : (dacSetting + 1 * (1 << 12)));
                        Thread.Sleep(50);
                        m_ref.Reg.RefAdj.Write(dacSetting);
                        Thread.Sleep(50);
                    }
                }
            }

            if (diff < 0.0)
            {
                throw new Exception(string.Format("OCXO Alignment failed.  Failed to measure valid frequency difference {0:g}.", diff));
            }

            // Progress report
            m_progress += m_progressPerIteration;
            // Progress is capped at 99 here so that 100 is reported only by ApogeeOcxoAlign after
            // restoring registers.
            if (99 < m_progress) m_progress = 99;
            m_exec.ReportProgress(m_progress);


            // Apparently the ppm divisor is a divisor whereas the scope reports parts per divided (higher) frequency.
            double fppm = diff * (m_refDiv + 1);
            mLogger.LogAppend(new LoggingEvent(LogLevel.Warning, String.Format("OCXO DAC (vs dF): {0}, {1}", dacSetting, fppm)));

            return fppm;
        }

        #endregion

        #region helper class
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        private class AlignmentOptions : AlignmentOptionsBase
        {
            internal AlignmentOptions()
            {
                
            }
            public bool RefIn100MHz { get; set; }
        }
        #endregion
    }
}
