// Stand-in for Kerbal Space Program's API, not the game itself: only the types and members that
// the plugins, the example and the tests call. The game sets the fields and statics; here the
// example or a test does.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup
    {
        MainMenu,
        Flight,
        TrackingStation
    }

    public readonly Startup startup;

    // once is false for every addon here, so each scene load creates a new one.
    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class KSPEvent : Attribute
{
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class KSPAction : Attribute
{
    public readonly string guiName;

    public KSPAction(string guiName)
    {
        this.guiName = guiName;
    }
}

public sealed class KSPActionParam
{
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class UI_Toggle : Attribute
{
    public string enabledText;
    public string disabledText;
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class UI_FloatRange : Attribute
{
    public float minValue;
    public float maxValue;
    public float stepIncrement;
}

public enum GameScenes
{
    MAINMENU,
    FLIGHT,
    TRACKSTATION
}

public static class HighLogic
{
    public static GameScenes LoadedScene;

    public static bool LoadedSceneIsFlight
    {
        get { return LoadedScene == GameScenes.FLIGHT; }
    }
}

public static class KSPUtil
{
    // The game folder, which holds GameData.
    public static string ApplicationRootPath = string.Empty;
}

public static class TimeWarp
{
    /// <summary>
    /// A fixed 0.02 in this stub. In KSP this value changes with physics time warp.
    /// </summary>
    public static float fixedDeltaTime = 0.02f;
}

public static class MapView
{
    public static bool MapIsEnabled;
}

public static class FlightGlobals
{
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static Vessel ActiveVessel;
    public static CelestialBody currentMainBody;
}

public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3d zero
    {
        get { return new Vector3d(0.0, 0.0, 0.0); }
    }

    public double sqrMagnitude
    {
        get { return x * x + y * y + z * z; }
    }

    public double magnitude
    {
        get { return Math.Sqrt(sqrMagnitude); }
    }

    public static Vector3d operator -(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    }
}

public class CelestialBody
{
    public string bodyName;
    public double Radius;
    public Vector3d position;
    public bool ocean;
    public bool atmosphere;
    public bool atmosphereContainsOxygen;
    public double atmosphereDepth;

    // Height above sea level, which is the body's radius from its centre.
    public double GetAltitude(Vector3d worldPosition)
    {
        return (worldPosition - position).magnitude - Radius;
    }
}

public class Vessel : MonoBehaviour
{
    public List<Part> parts = new List<Part>();
    public CelestialBody mainBody;
    public bool Splashed;
    public double altitude;
    public Vector3d upAxis;
    public double mach;
    public double dynamicPressurekPa;
    public double srfSpeed;
    public double convectiveMachFlux;

    // The vessel moves with its root part.
    public Vector3 GetSrfVelocity()
    {
        Rigidbody root = parts.Count > 0 && parts[0] != null ? parts[0].Rigidbody : null;
        return root == null ? new Vector3(0f, 0f, 0f) : root.velocity;
    }

    public void ChangeWorldVelocity(Vector3d velocityChange)
    {
        Vector3 change = new Vector3((float)velocityChange.x, (float)velocityChange.y, (float)velocityChange.z);
        foreach (Part vesselPart in parts)
        {
            if (vesselPart != null && vesselPart.Rigidbody != null) vesselPart.Rigidbody.velocity += change;
        }
    }
}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public Rigidbody rb;
    public float buoyancy = 1f;
    public bool buoyancyUseSine = true;
    public bool WaterContact;
    public bool Splashed;
    public bool ShieldedFromAirstream;
    public double skinMaxTemp;
    public double thermalConvectionFlux;
    // The heat that this physics step puts into the skin and the interior, in kW.
    public double skinThermalFlux;
    public double internalThermalFlux;

    public Rigidbody Rigidbody
    {
        get { return rb; }
    }

    public void AddSkinThermalFlux(double kilowatts)
    {
        skinThermalFlux += kilowatts;
    }

    public void AddThermalFlux(double kilowatts)
    {
        internalThermalFlux += kilowatts;
    }
}

public class PartModule : MonoBehaviour
{
    public enum StartState
    {
        Flying
    }

    public Part part;

    public PartModule()
    {
        Events = new BaseEventList(this);
    }

    public Vessel vessel
    {
        get { return part == null ? null : part.vessel; }
    }

    // The module's [KSPEvent] methods, by method name.
    public BaseEventList Events { get; private set; }

    public virtual void OnStart(StartState state)
    {
    }

    public virtual void OnUpdate()
    {
    }

    public virtual void OnFixedUpdate()
    {
    }

    public virtual string GetInfo()
    {
        return string.Empty;
    }
}

public sealed class BaseEventList
{
    private readonly Dictionary<string, BaseEvent> events = new Dictionary<string, BaseEvent>();

    public BaseEventList(PartModule module)
    {
        foreach (MethodInfo method in module.GetType().GetMethods())
        {
            KSPEvent attribute = method.GetCustomAttribute<KSPEvent>();
            if (attribute != null) events[method.Name] = new BaseEvent { guiName = attribute.guiName };
        }
    }

    public BaseEvent this[string name]
    {
        get
        {
            BaseEvent e;
            return events.TryGetValue(name, out e) ? e : null;
        }
    }
}

public sealed class BaseEvent
{
    public string guiName;
}

public sealed class MapObject
{
    public CelestialBody celestialBody;
}

public sealed class PlanetariumCamera
{
    public static PlanetariumCamera fetch;
    public MapObject target;
}

public sealed class Sun : MonoBehaviour
{
    public static Sun Instance;
    public CelestialBody sun;
    public Light sunLight;
    public LensFlare sunFlare;
    public Vector3d sunDirection;
    public Vector3d sunRotation;
    // The light of the scaled-space scene, which the game sets up.
    private Light scaledSunLight;
}

public sealed class ScaledSpace : MonoBehaviour
{
    public static ScaledSpace Instance;
}

public sealed class PSystemManager
{
    public static PSystemManager Instance;
    public List<GameObject> scaledBodies = new List<GameObject>();
}

public sealed class AtmosphereFromGround : MonoBehaviour
{
    public CelestialBody planet;
    public Vector3 sunLightDirection;
    public GameObject sunLight;

    // In the game this hands the values to the atmosphere's shader; nothing is drawn here.
    public void UpdateAtmosphere(bool forceUpdate)
    {
    }
}
