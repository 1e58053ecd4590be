/*
 * Exercises the KerbolReimagined addons and part modules one by one. Each test builds bodies, a
 * vessel and any cameras or lights it needs through Game, calls the Unity callbacks directly, then
 * checks the values the plugin wrote back. Bodies are told apart by name, so the names chosen
 * decide which path runs. Objects are destroyed at the end so the OnDestroy paths run and no addon
 * stays hooked.
 */
using System;
using System.IO;
using System.Reflection;
using KerbolReimagined;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace PluginTests
{
    public class KerbolReimaginedTests
    {
        public KerbolReimaginedTests()
        {
            Game.Load(GameScenes.FLIGHT);
        }

        [Fact]
        public void K1_KestoraGetsAnAtmosphereWithOxygenOnce()
        {
            KerbolReimaginedKestoraSafetyController addon = Game.Addon<KerbolReimaginedKestoraSafetyController>();
            // This first Update runs before any body exists. The controller must cope with an
            // empty list and still act on bodies added later.
            addon.Update();
            CelestialBody kestora = Game.Body("KESTORA", false, false);
            // Both names match Kestora when case is ignored, but the assertions show that only the
            // first one in the list, KESTORA, is changed.
            CelestialBody second = Game.Body("Kestora", false, false);

            addon.Update();
            Assert.True(kestora.atmosphere);
            Assert.True(kestora.atmosphereContainsOxygen);
            Assert.False(second.atmosphere);

            kestora.atmosphere = false;
            addon.Update();
            Assert.False(kestora.atmosphere);
            Object.Destroy(addon.gameObject);
        }

        // Skin flux put into the first part of a fast vessel in Kronus's air, after change.
        private static double ReentrySkinFlux(Action<Vessel> change)
        {
            // The vessel is at 40 km over Kronus, inside the 70 km atmosphere that Game.Body gives
            // every body, with speed, Mach and dynamic pressure set for the heated case.
            Vessel vessel = Game.Vessel(Game.Body("Kronus", false, true), 40000.0, 2);
            vessel.srfSpeed = 1300.0;
            vessel.mach = 4.0;
            vessel.dynamicPressurekPa = 10.05;
            vessel.parts[0].skinMaxTemp = 2400.0;
            // The shielded second part must get no flux in every case; the assert below checks
            // that on each call.
            vessel.parts[1].ShieldedFromAirstream = true;
            // The caller's change runs after the heating inputs are set and before FixedUpdate, so
            // it can override any of them.
            change(vessel);
            KerbolReimaginedReentryHeatingController addon = Game.Addon<KerbolReimaginedReentryHeatingController>();
            addon.FixedUpdate();
            Object.Destroy(addon.gameObject);
            Assert.Equal(0.0, vessel.parts[1].skinThermalFlux);
            return vessel.parts[0].skinThermalFlux;
        }

        [Fact]
        public void K2_ReentryHeatsExposedPartsOnProfiledBodies()
        {
            Vessel heated = null;
            double skinFlux = ReentrySkinFlux(v => heated = v);
            // About 18400 kW from the profile, times 0.94 for a 2400 K skin.
            Assert.InRange(skinFlux, 17000.0, 18000.0);
            Assert.InRange(heated.convectiveMachFlux, 18.0, 19.0);
            // Internal and convection fluxes are fixed fractions of the skin flux. About 17300 kW
            // of skin flux gives about 2076 kW internal and 11242 kW convective.
            Assert.Equal(skinFlux * 0.12, heated.parts[0].internalThermalFlux, 3);
            Assert.Equal(skinFlux * 0.65, heated.parts[0].thermalConvectionFlux, 3);
        }

        [Fact]
        public void K2_NoReentryHeatWhenSlowHighInMapViewOrOnAnUnlistedBody()
        {
            // Each call builds a fresh vessel and body, so only one input differs from the heated
            // case: 119 m/s, 80 km above the 70 km atmosphere, the map view open, or a body name
            // the controller does not list.
            Assert.Equal(0.0, ReentrySkinFlux(v => v.srfSpeed = 119.0));
            Assert.Equal(0.0, ReentrySkinFlux(v => v.altitude = 80000.0));
            Assert.Equal(0.0, ReentrySkinFlux(v => MapView.MapIsEnabled = true));
            // The map flag is static and Game.Vessel does not reset it, so it is cleared here
            // before the next case.
            MapView.MapIsEnabled = false;
            Assert.Equal(0.0, ReentrySkinFlux(v => v.mainBody.bodyName = "Kerbin"));
        }

        [Fact]
        public void K3_DepthSounderShowsDepthSurfaceOrDry()
        {
            CelestialBody nereion = Game.Body("Nereion", true, true);
            // At -12.34 m the display rounds the depth to one decimal and drops the sign.
            Vessel vessel = Game.Vessel(nereion, -12.34, 1);
            ModuleDepthSounder sounder = Game.Module<ModuleDepthSounder>(vessel.parts[0]);

            sounder.OnUpdate();
            Assert.Equal("12.3 m", sounder.depthDisplay);
            vessel.altitude = 5.0;
            sounder.OnUpdate();
            Assert.Equal("Surface", sounder.depthDisplay);
            nereion.ocean = false;
            sounder.OnUpdate();
            Assert.Equal("Dry", sounder.depthDisplay);
            nereion.ocean = true;
            HighLogic.LoadedScene = GameScenes.MAINMENU;
            sounder.OnUpdate();
            Assert.Equal("Dry", sounder.depthDisplay);
        }

        [Fact]
        public void K4_AbyssLightsBoostUnderwaterAndRestoreOutOfWaterAndOnDestroy()
        {
            Vessel vessel = Game.Vessel(Game.Body("Nereion", true, true), -5.0, 1);
            GameObject lamp = new GameObject("lamp");
            lamp.transform.SetParent(vessel.parts[0].transform, false);
            // The lamp's object is inactive, so the assertions below only hold if the booster also
            // reaches lights on inactive children of the part.
            lamp.SetActive(false);
            Light light = lamp.AddComponent<Light>();
            light.range = 300f;
            light.intensity = 1f;
            light.spotAngle = 30f;
            light.color = Color.white;
            ModuleAbyssLightBooster booster = Game.Module<ModuleAbyssLightBooster>(vessel.parts[0]);

            // Underwater, the intensity, spot angle and tint change while the range stays at 300.
            // The values from before the boost are what come back later.
            booster.Update();
            Assert.Equal(300f, light.range);
            Assert.Equal(8.5f, light.intensity);
            Assert.Equal(78f, light.spotAngle);
            Assert.Equal(0.844f, light.color.r, 3);

            vessel.altitude = 10.0;
            booster.Update();
            Assert.Equal(1f, light.intensity);
            Assert.Equal(30f, light.spotAngle);
            Assert.Equal(1f, light.color.r);

            vessel.altitude = -5.0;
            booster.Update();
            Object.Destroy(booster);
            Assert.Equal(1f, light.intensity);
        }

        [Fact]
        public void K5_UnderwaterViewAppliesDuringRenderAndRestoresAfter()
        {
            // At -90 m the fog density comes out near 0.37, and the sun drops from 1.2 to between
            // 0.15 and 0.25.
            Vessel vessel = Game.Vessel(Game.Body("Nereion", true, true), -90.0, 1);
            Camera camera = new GameObject("FlightCamera").AddComponent<Camera>();
            camera.transform.position = vessel.transform.position;
            Camera uiCamera = new GameObject("UICamera").AddComponent<Camera>();
            Sun sun = Game.Addon<Sun>();
            sun.sunLight = sun.gameObject.AddComponent<Light>();
            sun.sunLight.intensity = 1.2f;
            Sun.Instance = sun;
            ScaledSpace.Instance = Game.Addon<ScaledSpace>();
            GameObject scaledBody = new GameObject("scaled body");
            // The scaled body is put on layer 12 under ScaledSpace. The flight camera's mask
            // checked below drops exactly that bit.
            scaledBody.layer = 12;
            scaledBody.transform.SetParent(ScaledSpace.Instance.transform, false);
            KerbolReimaginedFlightLightingController addon = Game.Addon<KerbolReimaginedFlightLightingController>();

            // The hooks are called by hand in the order a frame uses them: pre-cull applies the
            // underwater settings, and post-render undoes them.
            Camera.onPreCull(camera);
            Assert.True(RenderSettings.fog);
            Assert.Equal(FogMode.ExponentialSquared, RenderSettings.fogMode);
            Assert.Equal(0.37f, RenderSettings.fogDensity, 3);
            Assert.Equal(~(1 << 12), camera.cullingMask);
            Assert.InRange(sun.sunLight.intensity, 0.15f, 0.25f);

            Camera.onPostRender(camera);
            Assert.False(RenderSettings.fog);
            Assert.Equal(FogMode.Linear, RenderSettings.fogMode);
            Assert.Equal(-1, camera.cullingMask);
            Assert.Equal(1.2f, sun.sunLight.intensity);

            // A UI camera renders with the scene's own settings.
            Camera.onPreCull(uiCamera);
            Assert.False(RenderSettings.fog);
            Assert.Equal(-1, uiCamera.cullingMask);

            // Destroyed mid-render, the addon puts everything back and unhooks.
            Camera.onPreCull(camera);
            Object.Destroy(addon.gameObject);
            Assert.False(RenderSettings.fog);
            Assert.Equal(1.2f, sun.sunLight.intensity);
            // onPreCull is null again only because the addon removes its own handler and nothing
            // else was added after Game.Load cleared it.
            Assert.Null(Camera.onPreCull);
            Object.Destroy(camera.gameObject);
            Object.Destroy(uiCamera.gameObject);
            Object.Destroy(sun.gameObject);
            Object.Destroy(ScaledSpace.Instance.gameObject);
        }

        [Fact]
        public void K6_MapLightShinesFromTheSunOntoTheFocusedBody()
        {
            Game.Load(GameScenes.TRACKSTATION);
            // The focused body is on +z and the sun on +x, both 1e9 m from the origin. So
            // sun-to-body is (-1, 0, 1) and body-to-sun is (1, 0, -1) before normalising.
            CelestialBody focused = new CelestialBody { bodyName = "Nereion", position = new Vector3d(0.0, 0.0, 1.0e9) };
            PlanetariumCamera.fetch = new PlanetariumCamera { target = new MapObject { celestialBody = focused } };
            Sun sun = Game.Addon<Sun>();
            sun.sun = new CelestialBody { bodyName = "Sun", position = new Vector3d(1.0e9, 0.0, 0.0) };
            sun.sunLight = new GameObject("sun light").AddComponent<Light>();
            Light scaledSunLight = new GameObject("scaled sun light").AddComponent<Light>();
            typeof(Sun).GetField("scaledSunLight", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(sun, scaledSunLight);
            Sun.Instance = sun;
            AtmosphereFromGround atmosphere = Game.Addon<AtmosphereFromGround>();
            // This atmosphere's planet sits on +y, apart from the focused body. Its expected
            // direction (1e9, -1e9, 0), normalised to (0.707, -0.707, 0), shows each atmosphere is
            // aimed at the sun from its own planet.
            atmosphere.planet = new CelestialBody { position = new Vector3d(0.0, 1.0e9, 0.0) };
            KerbolReimaginedTrackingStationLightingController addon = Game.Addon<KerbolReimaginedTrackingStationLightingController>();

            addon.LateUpdate();
            float half = (float)Math.Sqrt(0.5);
            // Both lights point their forward axis from the sun to the focused body; the shader
            // global holds the opposite, body-to-sun direction.
            AssertDirection(new Vector3(-half, 0f, half), sun.sunLight.transform.rotation * Vector3.forward);
            AssertDirection(new Vector3(-half, 0f, half), scaledSunLight.transform.rotation * Vector3.forward);
            AssertDirection(new Vector3(half, -half, 0f), atmosphere.sunLightDirection);
            Vector4 shaderSun = Shader.GetGlobalVector("_SunDir");
            AssertDirection(new Vector3(half, 0f, -half), new Vector3(shaderSun.x, shaderSun.y, shaderSun.z));

            // In flight the map light is only corrected while the map view is open.
            HighLogic.LoadedScene = GameScenes.FLIGHT;
            sun.sunLight.transform.rotation = Quaternion.identity;
            addon.LateUpdate();
            // A w of 1 means the identity rotation was left in place while the map was closed.
            Assert.Equal(1f, sun.sunLight.transform.rotation.w);
            MapView.MapIsEnabled = true;
            addon.LateUpdate();
            AssertDirection(new Vector3(-half, 0f, half), sun.sunLight.transform.rotation * Vector3.forward);
            Object.Destroy(addon.gameObject);
            Object.Destroy(atmosphere.gameObject);
        }

        private static void AssertDirection(Vector3 expected, Vector3 actual)
        {
            // Compares by distance within 0.001, because rotating and normalising in floats does
            // not give exact components.
            Assert.True(Vector3.Distance(expected, actual) < 0.001f, "expected " + expected + ", got " + actual);
        }

        // A game folder with the menu image's path holding the given bytes, or nothing.
        private static string GameFolder(byte[] image)
        {
            string root = Path.Combine(Path.GetTempPath(), "kr-" + Guid.NewGuid().ToString("N"));
            string pluginData = Path.Combine(root, "GameData", "KerbolReimagined", "PluginData");
            Directory.CreateDirectory(pluginData);
            if (image != null) File.WriteAllBytes(Path.Combine(pluginData, "KronusMenuBackground.png"), image);
            return root;
        }

        [Fact]
        public void K7_MenuBackgroundCoversTheScreenBehindTheMenu()
        {
            Game.Load(GameScenes.MAINMENU);
            // A PNG signature and header chunk for a 2x1 image.
            byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 2, 0, 0, 0, 1 };
            KSPUtil.ApplicationRootPath = GameFolder(png);
            Screen.width = 1920;
            Screen.height = 1080;
            KronusMainMenuBackground addon = Game.Addon<KronusMainMenuBackground>();
            addon.Start();
            addon.LateUpdate();

            RawImage image = Assert.Single(Object.FindObjectsOfType<RawImage>());
            Canvas canvas = image.transform.parent.GetComponent<Canvas>();
            Assert.Equal(short.MinValue, canvas.sortingOrder);
            Assert.Equal(RenderMode.ScreenSpaceOverlay, canvas.renderMode);
            Assert.False(image.raycastTarget);
            Assert.False(canvas.GetComponent<GraphicRaycaster>().enabled);
            // The 2x1 image is cropped to the screen's shape. 1920/1080 is 1.778 against the
            // image's 2, so 0.8889 of the width shows, starting at (1 - 0.8889) / 2 = 0.0556.
            Assert.Equal(0.0556f, image.uvRect.x, 3);
            Assert.Equal(0.8889f, image.uvRect.width, 3);

            Screen.width = 1000;
            Screen.height = 1000;
            // LateUpdate refits the crop to the new size: a square screen shows half the width,
            // starting at 0.25.
            addon.LateUpdate();
            Assert.Equal(0.25f, image.uvRect.x, 3);

            Texture2D texture = image.texture;
            Object.Destroy(addon.gameObject);
            // Unity's overloaded == reports destroyed objects as null, so these checks show the
            // addon destroyed its image, canvas and texture.
            Assert.True(image == null);
            Assert.True(canvas == null);
            Assert.True(texture == null);
        }

        [Fact]
        public void K7_MissingOrUndecodableMenuImageIsLoggedAndNothingShown()
        {
            Game.Load(GameScenes.MAINMENU);
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                // Null gives a folder with no file, and the three bytes give a file that will not
                // decode; each case must log and show nothing.
                foreach (byte[] image in new[] { null, new byte[] { 1, 2, 3 } })
                {
                    KSPUtil.ApplicationRootPath = GameFolder(image);
                    KronusMainMenuBackground addon = Game.Addon<KronusMainMenuBackground>();
                    addon.Start();
                    addon.LateUpdate();
                    Assert.Empty(Object.FindObjectsOfType<RawImage>());
                    Object.Destroy(addon.gameObject);
                }
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Main menu background not found", log.ToString());
            Assert.Contains("Failed to decode main menu background", log.ToString());
        }
    }
}
