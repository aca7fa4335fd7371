/*
 * Supplies simulated ABus readings for the reference module. Each node maps to a nominal voltage
 * and an optional scale. It is converted to counts as 32768 × nominal / 10 × scale, and the int
 * cast truncates toward zero. For example, the +13.9 V rail gives 45547.52 × 0.5 = 22773, and
 * Temp's 0.95 gives 3112.
 */
using Agilent.ModularInstruments.M9300;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Core.Breckenridge.Utility;
using RegisterSetType = Agilent.ModularInstruments.M9300.Registers;

namespace Agilent.ModularInstruments.M9300
{
    internal class ReferenceHardwareSimulation : HardwareSimulation
    {
        public ReferenceHardwareSimulation(MockSession session, string modelNumber)
            : base(session, modelNumber)
        { }

        /// <summary>
        /// The node index is cast to ABusNode_Reference; any value without a case, including
        /// undefined ones, falls to the default nominal of 5, which yields 16384 counts.
        /// </summary>
        protected override int GetPluginABusNominal(int node)
        {
            double nominal;
            double scale = 1;

            switch ((ABusNode_Reference)node)
            {
                case ABusNode_Reference.P6VReg:
                    nominal = 6.0; break;
                // The 0.5 scale on both 13.9 V rails matches the 0.5 Scaling that ReferenceABus
                // sets on the same nodes.
                case ABusNode_Reference.P13_9VReg:
                    nominal = 13.9; scale = 0.5; break;
                case ABusNode_Reference.P5VReg:
                    nominal = 5.0; break;
                case ABusNode_Reference.N5VReg:
                    nominal = -5.0; break;
                case ABusNode_Reference.N6VReg:
                    nominal = -6.0; break;
                case ABusNode_Reference.N13_9VReg:
                    nominal = -13.9; scale = 0.5; break;
                case ABusNode_Reference.P6VRef:
                    nominal = 6.0; break;
                case ABusNode_Reference.N6VRef:
                    nominal = -6.0; break;
                case ABusNode_Reference._100MhzOut1Lvl:
                    nominal = 1.47; break;
                case ABusNode_Reference._100MhzOut2Lvl:
                    nominal = 1.34; break;
                case ABusNode_Reference._100MhzOut3Lvl:
                    nominal = 1.69; break;
                case ABusNode_Reference._100MhzOut4Lvl:
                    nominal = 1.66; break;
                case ABusNode_Reference._100MhzOut5Lvl:
                    nominal = 1.74; break;
                case ABusNode_Reference._10MhzOutputLvl:
                    nominal = 1.43; break;
                case ABusNode_Reference.OcxoLvl:
                    nominal = 0.26; break;
                case ABusNode_Reference.GND28:
                    nominal = 0.002; break;
                case ABusNode_Reference.GND21:
                    nominal = 0.002; break;
                // ConversionRoutine_Temp would turn 0.95 into 0.95 × 100 − 50 = 45 C.
                case ABusNode_Reference.Temp:
                    nominal = 0.95; break;
                default:
                    nominal = 5; scale = 1.0; break;
            }

            // Negative nominals give negative counts; for example −13.9 gives −22773.
            return (int)((32768 * nominal / 10) * scale);
        }
    }
}
