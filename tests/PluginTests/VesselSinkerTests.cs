/*
 * Drives ModuleVesselSinker through stepped physics updates and checks the buoyancy, velocity,
 * status text and event labels it writes. Step advances Time.time itself and calls OnFixedUpdate
 * on each sinker, so the soft start and status changes follow the stepped clock. Every test gets a
 * fresh flight scene with one ocean body from the constructor. Vessels are put below or above sea
 * level by altitude alone.
 */
using UnityEngine;
using VesselSinker;
using Xunit;

namespace PluginTests
{
    public class VesselSinkerTests
    {
        private readonly CelestialBody ocean;

        public VesselSinkerTests()
        {
            Game.Load(GameScenes.FLIGHT);
            ocean = Game.Body("Nereion", true, true);
        }

        // Physics steps of 0.02 s, as the game runs them.
        private static void Step(int steps, params ModuleVesselSinker[] sinkers)
        {
            for (int i = 0; i < steps; i++)
            {
                // Time advances before the call, so the first step already sees 0.02 s elapsed;
                // 250 steps make 5 s.
                Time.time += 0.02f;
                foreach (ModuleVesselSinker sinker in sinkers) sinker.OnFixedUpdate();
            }
        }

        [Fact]
        public void S1_DivesEveryPartInOceanWater()
        {
            Vessel vessel = Game.Vessel(ocean, -10.0, 3);
            ModuleVesselSinker sinker = Game.Module<ModuleVesselSinker>(vessel.parts[0]);

            // One step is enough to enable the sinker in water. It sets every part's buoyancy to
            // -18 with the sine variant off, not only the part carrying the module.
            Step(1, sinker);
            Assert.True(sinker.sinkerEnabled);
            Assert.Equal("Flooding ballast", sinker.sinkStatus);
            foreach (Part part in vessel.parts)
            {
                Assert.Equal(-18f, part.buoyancy);
                Assert.False(part.buoyancyUseSine);
            }

            Step(250, sinker);
            Assert.Equal("Diving", sinker.sinkStatus);
            // Sinking, held near the 4 m/s cap: the cap comes before the step's push.
            foreach (Part part in vessel.parts)
            {
                Assert.InRange(part.rb.velocity.y, -4.6f, -1f);
            }

            // LateUpdate pushes the whole rising vessel down again.
            foreach (Part part in vessel.parts) part.rb.velocity = Vector3.up;
            // LateUpdate is called with every part moving up at 1 m/s, and each part must come out
            // slower than that.
            sinker.LateUpdate();
            foreach (Part part in vessel.parts) Assert.True(part.rb.velocity.y < 1f);
        }

        [Fact]
        public void S1_StatusWaitsOutOfWaterAndIsOffOutsideFlight()
        {
            Vessel vessel = Game.Vessel(ocean, 100.0, 1);
            ModuleVesselSinker sinker = Game.Module<ModuleVesselSinker>(vessel.parts[0]);
            // Enabled by hand at 100 m above the sea, the sinker waits and leaves the buoyancy at
            // 1.
            sinker.EnableSinkerAction(null);

            Step(1, sinker);
            Assert.Equal("Waiting for ocean", sinker.sinkStatus);
            Assert.Equal(1f, vessel.parts[0].buoyancy);

            HighLogic.LoadedScene = GameScenes.MAINMENU;
            Step(1, sinker);
            Assert.Equal("Off", sinker.sinkStatus);
        }

        [Fact]
        public void S1_CapsSinkSpeedStopsRisingAndLeavesKinematicPartsAlone()
        {
            Vessel vessel = Game.Vessel(ocean, -10.0, 3);
            ModuleVesselSinker sinker = Game.Module<ModuleVesselSinker>(vessel.parts[0]);
            // A zero soft start gives full strength on the first step, so the cap and the rising
            // check take effect at once.
            sinker.softStartDuration = 0f;
            vessel.parts[0].rb.velocity = new Vector3(0f, -10f, 0f);
            vessel.parts[1].rb.velocity = new Vector3(0f, 3f, 0f);
            vessel.parts[2].rb.isKinematic = true;

            Step(1, sinker);
            // The -10 m/s velocity is cut to the -4 m/s cap. The kinematic part keeps its velocity
            // but still gets the ballast buoyancy.
            Assert.Equal(-4f, vessel.parts[0].rb.velocity.y, 3);
            Assert.True(vessel.parts[1].rb.velocity.y < 0f);
            Assert.Equal(0f, vessel.parts[2].rb.velocity.y);
            Assert.Equal(-18f, vessel.parts[2].buoyancy);
        }

        [Fact]
        public void S2_TheLastSinkerToLetGoRestoresTheOriginalBuoyancy()
        {
            Vessel vessel = Game.Vessel(ocean, -10.0, 3);
            ModuleVesselSinker first = Game.Module<ModuleVesselSinker>(vessel.parts[0]);
            ModuleVesselSinker second = Game.Module<ModuleVesselSinker>(vessel.parts[1]);
            Step(1, first, second);

            // With the second sinker still active, disabling the first leaves the parts flooded.
            first.DisableSinkerAction(null);
            Assert.Equal(-18f, vessel.parts[0].buoyancy);

            Part decoupled = vessel.parts[2];
            // A part removed from the vessel, as after decoupling, gets its original buoyancy back
            // on the remaining sinker's next step.
            vessel.parts.Remove(decoupled);
            Step(1, second);
            Assert.Equal(1f, decoupled.buoyancy);
            Assert.True(decoupled.buoyancyUseSine);

            // Leaving the water restores every part even though the sinker stays on.
            vessel.altitude = 100.0;
            Step(1, second);
            Assert.Equal(1f, vessel.parts[0].buoyancy);

            vessel.altitude = -10.0;
            Step(1, second);
            Assert.Equal(-18f, vessel.parts[1].buoyancy);
            // Destroying the last sinker restores both the buoyancy values and the sine flag.
            Object.Destroy(second);
            Assert.Equal(1f, vessel.parts[0].buoyancy);
            Assert.Equal(1f, vessel.parts[1].buoyancy);
            Assert.True(vessel.parts[1].buoyancyUseSine);
        }

        [Fact]
        public void S3_EventsAndActionsSwitchTheSinkerAndItsLabel()
        {
            Vessel vessel = Game.Vessel(ocean, -10.0, 1);
            ModuleVesselSinker sinker = Game.Module<ModuleVesselSinker>(vessel.parts[0]);
            BaseEvent toggle = sinker.Events["ToggleSinker"];
            Assert.Equal("Enable Sinker", toggle.guiName);

            sinker.ToggleSinker();
            Assert.True(sinker.sinkerEnabled);
            Assert.Equal("Disable Sinker", toggle.guiName);

            // A manual disable stays off in water.
            sinker.ToggleSinker();
            Step(1, sinker);
            Assert.False(sinker.sinkerEnabled);
            Assert.Equal("Off", sinker.sinkStatus);
            Assert.Equal("Enable Sinker", toggle.guiName);

            // The UI toggle sets the field; OnUpdate resyncs the label.
            sinker.sinkerEnabled = true;
            sinker.OnUpdate();
            Assert.Equal("Disable Sinker", toggle.guiName);

            sinker.ToggleSinkerAction(null);
            Assert.False(sinker.sinkerEnabled);
            sinker.EnableSinkerAction(null);
            Assert.True(sinker.sinkerEnabled);
            // Switched off with the UI toggle, it stays off in water too.
            Step(1, sinker);
            sinker.sinkerEnabled = false;
            Step(1, sinker);
            Assert.False(sinker.sinkerEnabled);
            sinker.DisableSinkerAction(null);
            Assert.False(sinker.sinkerEnabled);
            Assert.Equal("Enable Sinker", toggle.guiName);

            // ForceDiveNow enables the sinker and raises the strength to 3, but keeps a strength
            // already set higher, as 4 is here.
            sinker.ForceDiveNow();
            Assert.True(sinker.sinkerEnabled);
            Assert.Equal(3f, sinker.sinkStrength);
            sinker.sinkStrength = 4f;
            sinker.ForceDiveNow();
            Assert.Equal(4f, sinker.sinkStrength);
        }

        [Fact]
        public void S4_PartInfoDescribesTheBallastController()
        {
            // The module is added as a bare addon with no part, so GetInfo must build its text
            // without one.
            ModuleVesselSinker sinker = Game.Addon<ModuleVesselSinker>();
            Assert.Contains("ballast controller", sinker.GetInfo());
        }
    }
}
