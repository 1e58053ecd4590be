/*
 * Builds the static game state the plugin tests read. Load clears the scene, time, map view,
 * bodies, active vessel, sun, cameras, render hooks and fog, so no test sees another test's
 * leftovers. Body, Vessel, Module and Addon then add objects on top of that state. Body must
 * follow Load because it appends to the list Load creates, and Vessel and Module build on the
 * bodies and parts made before them.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

// The tests share the stand-in's static game state, so they must not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PluginTests
{
    // Sets up the game state that KSP would hand the plugins: scene, bodies, vessels, time.
    internal static class Game
    {
        /// <summary>
        /// Each test class constructor calls this first. The render callbacks are nulled so an
        /// addon hooked in an earlier test cannot fire in this one.
        /// </summary>
        public static void Load(GameScenes scene)
        {
            HighLogic.LoadedScene = scene;
            Time.time = 0f;
            MapView.MapIsEnabled = false;
            FlightGlobals.Bodies = new List<CelestialBody>();
            FlightGlobals.ActiveVessel = null;
            Sun.Instance = null;
            PlanetariumCamera.fetch = null;
            ScaledSpace.Instance = null;
            Camera.onPreCull = null;
            Camera.onPostRender = null;
            RenderSettings.fog = false;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogDensity = 0f;
        }

        public static CelestialBody Body(string name, bool ocean, bool atmosphere)
        {
            // Every body gets the same 600 km radius and 70 km atmosphere depth. The reentry
            // tests' 80 km case lies above that depth.
            CelestialBody body = new CelestialBody { bodyName = name, Radius = 600000.0, ocean = ocean, atmosphere = atmosphere, atmosphereDepth = 70000.0 };
            FlightGlobals.Bodies.Add(body);
            return body;
        }

        // The active vessel, standing on the body's +y side, its parts with rigidbodies.
        public static Vessel Vessel(CelestialBody body, double altitude, int partCount)
        {
            Vessel vessel = new GameObject("vessel").AddComponent<Vessel>();
            vessel.mainBody = body;
            vessel.altitude = altitude;
            vessel.upAxis = new Vector3d(0.0, 1.0, 0.0);
            // The vessel is placed at radius plus altitude on +y so it matches upAxis; at -10 m
            // altitude that is 599990 m from the origin.
            vessel.transform.position = new Vector3(0f, (float)(body.Radius + altitude), 0f);
            for (int i = 0; i < partCount; i++)
            {
                Part part = new GameObject("part" + i).AddComponent<Part>();
                part.rb = part.gameObject.AddComponent<Rigidbody>();
                part.vessel = vessel;
                vessel.parts.Add(part);
            }
            FlightGlobals.ActiveVessel = vessel;
            return vessel;
        }

        public static T Module<T>(Part part) where T : PartModule
        {
            T module = part.gameObject.AddComponent<T>();
            module.part = part;
            // Starts the module in the Flying state, so it sets itself up as for a flying vessel
            // before the test calls it.
            module.OnStart(PartModule.StartState.Flying);
            return module;
        }

        public static T Addon<T>() where T : MonoBehaviour
        {
            return new GameObject(typeof(T).Name).AddComponent<T>();
        }
    }
}
