/*
 * Tests trigger routing through the module's ITriggerRouting interface. A route from a front-panel
 * input to a PXI output must configure both triggers on Apply. Disabling the route must release
 * both triggers while the route itself stays stored. Routes with triggers of the wrong kind are
 * refused at Apply, but unknown trigger names are refused as soon as they are set.
 */
using System.Linq;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Trigger;
using Xunit;
using static ReferenceDriver.Tests.Device;

namespace ReferenceDriver.Tests
{
    public class RoutingTests
    {
        /// <summary>
        /// Single throws unless exactly one input trigger has the name.
        /// </summary>
        private static ICoreTrigger Trigger(Agilent.ModularInstruments.M9300.ReferenceModule module, string name)
            => (ICoreTrigger)module.InputTriggers.Single(t => t.Name == name);

        [Fact]
        public void Route_DrivesTheDestinationFromTheSource_AndIsTornDownWhenDisabled()
        {
            var session = Hardware();
            var first = Open(session);
            first.Initialize();
            // Attached to the initialised module, so no reset set a route.
            var module = Open(session);
            module.Initialize();
            ITriggerRouting routing = module;

            // The route is only stored here; nothing moves until Apply.
            routing.Destination = "PXI-Trig3";
            routing.Source = "Trig2";
            routing.Enabled = true;
            module.Apply();

            ICoreTrigger source = Trigger(module, "Trig2"), destination = Trigger(module, "PXI-Trig3");
            Assert.True(source.Enabled);
            Assert.Equal(TriggerDirection.Input, source.Direction);
            Assert.True(destination.Enabled && destination.OutputDriveEnabled);
            Assert.Equal(TriggerDirection.Output, destination.Direction);
            // Source Trig2 shows up as ModuleOutput2 on the destination.
            Assert.Equal(TriggerSource.ModuleOutput2, destination.OutputPortSource);

            routing.Enabled = false;
            module.Apply();

            // Disabling releases both triggers, but GetRoute below still returns the stored route,
            // so Enabled can toggle the route without losing it.
            Assert.False(source.Enabled || destination.Enabled || destination.OutputDriveEnabled);
            Assert.Equal(TriggerDirection.Input, destination.Direction);
            Assert.Equal(TriggerSource.None, destination.OutputPortSource);
            routing.GetRoute(out TriggerRoute route, out string from, out string to);
            // Setting only Source and Destination leaves the route kind at InReferenceOut.
            Assert.Equal((TriggerRoute.InReferenceOut, "Trig2", "PXI-Trig3"), (route, from, to));
            module.Close();
            first.Close();
        }

        [Fact]
        public void Route_RefusesTriggersOfTheWrongKind_AndUnknownTriggers()
        {
            var module = Open(Hardware());
            module.Initialize();
            ITriggerRouting routing = module;

            // SetRoute and Enabled accept the wrong kind of trigger; the failure only appears when
            // Apply validates, as a ValidateFailedException.
            routing.SetRoute(TriggerRoute.InReferenceOut, "PXI-Trig1", "PXI-Trig0");
            routing.Enabled = true;
            Assert.Contains("PXI-Trig1 for front panel in, PXI out routing needs to be a Front Panel trigger",
                Assert.Throws<ValidateFailedException>(() => module.Apply()).Message);

            // For InReferenceOut the destination must be a PXI trigger, so Trig2 is refused.
            routing.SetRoute(TriggerRoute.InReferenceOut, "Trig1", "Trig2");
            Assert.Contains("destination trigger Trig2", Assert.Throws<ValidateFailedException>(() => module.Apply()).Message);

            // ReferenceOutIn reverses the kinds, so now the front-panel source Trig1 is the one
            // refused.
            routing.SetRoute(TriggerRoute.ReferenceOutIn, "Trig1", "Trig2");
            Assert.Contains("source trigger Trig1", Assert.Throws<ValidateFailedException>(() => module.Apply()).Message);

            // Unknown names fail right in the setter with InvalidParameterException, not later at
            // Apply.
            Assert.Contains("Unknown input trigger Trig9", Assert.Throws<InvalidParameterException>(() => routing.Source = "Trig9").Message);
            Assert.Contains("Unknown output trigger PXI-Trig8", Assert.Throws<InvalidParameterException>(() => routing.Destination = "PXI-Trig8").Message);
            routing.ResetRoute();
            module.Close();
        }
    }
}
