// Plays KSP's part for the two plugins through the stand-in in stubs/: loads each scene, creates
// its addons as KSP's loader does, ticks them and the part modules, and prints what they changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using KerbolReimagined;
using UnityEngine;
using UnityEngine.UI;
using VesselSinker;

/// <summary>
/// Runs the three scenes in a fixed order that share state through the stubs' statics. Flight fills
/// FlightGlobals.Bodies and sets Sun.Instance, and TrackingStation reads both, so it must come
/// after Flight.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Seconds per simulated frame. RunFrames sets Time.deltaTime to it but never sets
    /// Time.fixedDeltaTime, which Rigidbody.AddForce reads and which starts at 0.02 on its own, so
    /// changing Step alone would make forces and the altitude step disagree.
    /// </summary>
    private const float Step = 0.02f;

    /// <summary>
    /// The two types only pick out the assemblies; LoadScene scans every type in both for a
    /// KSPAddon attribute.
    /// </summary>
    private static readonly Assembly[] PluginAssemblies = { typeof(ModuleDepthSounder).Assembly, typeof(ModuleVesselSinker).Assembly };

    private static void Main(string[] args)
    {
        // The first argument, if given, is the game folder. The screen size is fixed before the
        // menu runs, so the overlay's crop is worked out against 1920x1080.
        KSPUtil.ApplicationRootPath = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
        Screen.width = 1920;
        Screen.height = 1080;
        MainMenu();
        Flight();
        TrackingStation();
    }

    private static void MainMenu()
    {
        List<GameObject> addons = LoadScene(GameScenes.MAINMENU, KSPAddon.Startup.MainMenu);
        // Three frames pass before the check; then the first live RawImage is reported by its
        // texture size and its uvRect.
        RunFrames(addons, null, 3);
        RawImage image = UnityEngine.Object.FindObjectsOfType<RawImage>().FirstOrDefault();
        Console.WriteLine(image == null
            ? "menu overlay: none"
            : string.Format("menu overlay: {0}x{1} image on {2}x{3}, crop x {4:0.000}+{5:0.000}, y {6:0.000}+{7:0.000}",
                image.texture.width, image.texture.height, Screen.width, Screen.height,
                image.uvRect.x, image.uvRect.width, image.uvRect.y, image.uvRect.height));
        UnloadScene(addons);
    }

    private static void Flight()
    {
        // Nereion goes first in Bodies, and TrackingStation later aims the planetarium camera at
        // Bodies[0]. Nereion has sea and air, Kestora has neither, Kronus has only air.
        CelestialBody nereion = new CelestialBody { bodyName = "Nereion", Radius = 600000.0, ocean = true, atmosphere = true, atmosphereDepth = 70000.0 };
        CelestialBody kestora = new CelestialBody { bodyName = "Kestora", Radius = 200000.0 };
        CelestialBody kronus = new CelestialBody { bodyName = "Kronus", Radius = 6000000.0, atmosphere = true, atmosphereDepth = 600000.0 };
        FlightGlobals.Bodies = new List<CelestialBody> { nereion, kestora, kronus };
        SetUpSun();
        // Names layer 10 so that LayerMask.NameToLayer finds it; an unnamed layer gives -1.
        LayerMask.LayerNames[10] = "Scaled Scenery";

        // A submarine 30 m under Nereion's sea, with the camera just behind it.
        Vessel submarine = MakeVessel("Submarine", nereion, -30.0, 3);
        // part is set only after AddComponent has already run the module's Awake and OnEnable, so
        // only OnStart and later calls see it.
        submarine.parts[0].gameObject.AddComponent<ModuleVesselSinker>().part = submarine.parts[0];
        ModuleDepthSounder sounder = submarine.parts[1].gameObject.AddComponent<ModuleDepthSounder>();
        sounder.part = submarine.parts[1];
        GameObject lamp = new GameObject("Lamp");
        lamp.transform.SetParent(submarine.parts[2].transform, false);
        Light light = lamp.AddComponent<Light>();
        light.range = 40f;
        light.intensity = 1f;
        light.color = Color.white;
        submarine.parts[2].gameObject.AddComponent<ModuleAbyssLightBooster>().part = submarine.parts[2];
        // Created before LoadScene, so the camera exists when the addons start and is in
        // Camera.allCameras on every frame. It sits 2 m above and 10 m behind the submarine.
        Camera camera = new GameObject("FlightCamera").AddComponent<Camera>();
        camera.transform.position = submarine.transform.position + new Vector3(0f, 2f, -10f);

        // FlightGlobals.ActiveVessel is still the menu's null while these addons start; RunFrames
        // then sets it to the submarine.
        List<GameObject> addons = LoadScene(GameScenes.FLIGHT, KSPAddon.Startup.Flight);
        Console.WriteLine("Kestora before: atmosphere {0}, oxygen {1}", kestora.atmosphere, kestora.atmosphereContainsOxygen);
        // 250 frames of 0.02 s are five simulated seconds.
        RunFrames(addons, submarine, 250);
        ModuleVesselSinker sinker = submarine.parts[0].gameObject.GetComponent<ModuleVesselSinker>();
        Console.WriteLine("sinker: {0}, status {1}", sinker.Events["ToggleSinker"].guiName, sinker.sinkStatus);
        foreach (Part vesselPart in submarine.parts)
        {
            Console.WriteLine("  {0}: buoyancy {1}, vertical speed {2:0.00} m/s", vesselPart.name, vesselPart.buoyancy, vesselPart.Rigidbody.velocity.y);
        }
        Console.WriteLine("depth: {0}", sounder.depthDisplay);
        Console.WriteLine("lamp: range {0}, intensity {1}", light.range, light.intensity);
        // Calls the render callbacks by hand and reads the settings between them. This shows what
        // holds while the camera draws and what is left afterwards.
        Camera.onPreCull(camera);
        Console.WriteLine("fog during render: {0} {1}, density {2:0.000}, culling mask {3}", RenderSettings.fog, RenderSettings.fogMode, RenderSettings.fogDensity, camera.cullingMask);
        Camera.onPostRender(camera);
        Console.WriteLine("fog after render: {0} {1}, density {2:0.000}, culling mask {3}", RenderSettings.fog, RenderSettings.fogMode, RenderSettings.fogDensity, camera.cullingMask);
        Console.WriteLine("Kestora after: atmosphere {0}, oxygen {1}", kestora.atmosphere, kestora.atmosphereContainsOxygen);

        // A probe through Kronus's upper air at 1300 m/s.
        Vessel probe = MakeVessel("Probe", kronus, 40000.0, 2);
        probe.srfSpeed = 1300.0;
        probe.mach = 4.0;
        probe.dynamicPressurekPa = 10.05;
        RunFrames(addons, probe, 1);
        Console.WriteLine("Kronus entry: convective flux {0:0.00}", probe.convectiveMachFlux);
        foreach (Part vesselPart in probe.parts)
        {
            Console.WriteLine("  {0}: skin {1:0} kW, internal {2:0} kW", vesselPart.name, vesselPart.skinThermalFlux, vesselPart.internalThermalFlux);
        }
        UnloadScene(addons);
    }

    private static void TrackingStation()
    {
        List<GameObject> addons = LoadScene(GameScenes.TRACKSTATION, KSPAddon.Startup.TrackingStation);
        // Set after LoadScene, so the addons' Start finds fetch still null and only their frame
        // methods can use it.
        PlanetariumCamera.fetch = new PlanetariumCamera { target = new MapObject { celestialBody = FlightGlobals.Bodies[0] } };
        RunFrames(addons, null, 1);
        Vector3 shine = Sun.Instance.sunLight.transform.rotation * Vector3.forward;
        Console.WriteLine("sun light shines along {0} onto {1}", shine, PlanetariumCamera.fetch.target.celestialBody.bodyName);
        UnloadScene(addons);
    }

    // Like KSP's loader: an object for each addon of either plugin whose startup fits the scene.
    private static List<GameObject> LoadScene(GameScenes scene, KSPAddon.Startup startup)
    {
        Console.WriteLine("== " + scene);
        // Set before any addon is created, so Awake already sees the new scene.
        HighLogic.LoadedScene = scene;
        List<GameObject> addons = new List<GameObject>();
        foreach (Type type in PluginAssemblies.SelectMany(assembly => assembly.GetTypes()))
        {
            KSPAddon addon = type.GetCustomAttribute<KSPAddon>();
            // Types without the attribute, or made for another startup, are skipped.
            if (addon == null || addon.startup != startup) continue;
            GameObject addonObject = new GameObject(type.Name);
            addonObject.AddComponent(type);
            addons.Add(addonObject);
        }
        // Start goes to each addon only after all of them exist, so one addon's Start can find
        // another's object.
        foreach (GameObject addon in addons) addon.SendMessage("Start");
        return addons;
    }

    private static void UnloadScene(List<GameObject> addons)
    {
        foreach (GameObject addon in addons) UnityEngine.Object.Destroy(addon);
    }

    // Each frame: one physics step, then the frame's updates, then the camera's render.
    private static void RunFrames(List<GameObject> addons, Vessel vessel, int frames)
    {
        // Null for the menu and the tracking station, where no part module runs.
        FlightGlobals.ActiveVessel = vessel;
        // Modules are gathered from each part and its children, inactive ones too. OnStart runs
        // again every time RunFrames is called for the vessel.
        List<PartModule> modules = vessel == null ? new List<PartModule>() : vessel.parts.SelectMany(p => p.gameObject.GetComponentsInChildren<PartModule>(true)).ToList();
        foreach (PartModule module in modules) module.OnStart(PartModule.StartState.Flying);
        for (int frame = 0; frame < frames; frame++)
        {
            Time.time += Step;
            Time.deltaTime = Step;
            foreach (GameObject addon in addons) addon.SendMessage("FixedUpdate");
            foreach (PartModule module in modules) module.OnFixedUpdate();
            // Only altitude moves, by the root part's vertical speed. At -1 m/s it drops 0.02 m a
            // frame, while the vessel's transform stays where MakeVessel put it.
            if (vessel != null)
            {
                // The game's physics: the vessel moves with its root part.
                vessel.altitude += vessel.GetSrfVelocity().y * Step;
            }
            // Modules get their frame calls before the addons here, while in the physics step
            // above the addons went first.
            foreach (PartModule module in modules)
            {
                module.OnUpdate();
                module.gameObject.SendMessage("Update");
                module.gameObject.SendMessage("LateUpdate");
            }
            foreach (GameObject addon in addons)
            {
                addon.SendMessage("Update");
                addon.SendMessage("LateUpdate");
            }
            foreach (Camera camera in Camera.allCameras)
            {
                // The callbacks are null until some addon hooks them.
                if (Camera.onPreCull != null) Camera.onPreCull(camera);
                if (Camera.onPostRender != null) Camera.onPostRender(camera);
            }
        }
    }

    private static Vessel MakeVessel(string name, CelestialBody body, double altitude, int partCount)
    {
        Vessel vessel = new GameObject(name).AddComponent<Vessel>();
        vessel.mainBody = body;
        vessel.altitude = altitude;
        vessel.upAxis = new Vector3d(0.0, 1.0, 0.0);
        // The vessel stands on the body's y axis. With Nereion at the origin, the submarine at -30
        // m sits at y = 600000 - 30 = 599970.
        vessel.transform.position = new Vector3((float)body.position.x, (float)(body.position.y + body.Radius + altitude), (float)body.position.z);
        for (int i = 0; i < partCount; i++)
        {
            // parts[0] is the root, whose Rigidbody gives the vessel's surface velocity.
            Part vesselPart = new GameObject(name + " part " + i).AddComponent<Part>();
            vesselPart.transform.SetParent(vessel.transform, false);
            vesselPart.rb = vesselPart.gameObject.AddComponent<Rigidbody>();
            vesselPart.vessel = vessel;
            vessel.parts.Add(vesselPart);
        }
        return vessel;
    }

    private static void SetUpSun()
    {
        Sun sun = new GameObject("Sun").AddComponent<Sun>();
        // Sun.Instance is set last, once the light and the flare are in place.
        sun.sun = new CelestialBody { bodyName = "Sun", Radius = 2.6e8, position = new Vector3d(1.3e10, 0.0, 0.0) };
        sun.sunLight = new GameObject("SunLight").AddComponent<Light>();
        sun.sunLight.intensity = 1.2f;
        sun.sunLight.color = Color.white;
        sun.sunFlare = sun.gameObject.AddComponent<LensFlare>();
        sun.sunFlare.brightness = 1f;
        Sun.Instance = sun;
    }
}
