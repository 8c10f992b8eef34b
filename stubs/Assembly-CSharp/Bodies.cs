// Stand-in for the game's bodies, vessels, flight and map globals, cameras and screen messages (Kerbal
// Space Program), which these machines lack: the fields the mod reads, filled in by the host.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CelestialBody : MonoBehaviour
{
    public string bodyName, bodyDisplayName;
    public bool isHomeWorld, atmosphere, hasSolidSurface = true;
    public double Radius, gravParameter, sphereOfInfluence = double.PositiveInfinity;
    public CelestialBody referenceBody;
    public List<CelestialBody> orbitingBodies = new List<CelestialBody>();
    public OrbitDriver orbitDriver;
    public GameObject scaledBody;
    public AtmosphereFromGround afg;
    public Orbit orbit { get { return orbitDriver != null ? orbitDriver.orbit : null; } }
    /// <summary>The display name with its gender tag, such as "Mun^N".</summary>
    public string GetDisplayName() { return bodyDisplayName; }
}

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag, DroppedPart }

public class Vessel : MonoBehaviour
{
    public enum State { INACTIVE, ACTIVE, DEAD }
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }
    public Guid id = Guid.NewGuid();
    public string vesselName;
    public VesselType vesselType = VesselType.Ship;
    public State state = State.ACTIVE;
    public Situations situation = Situations.ORBITING;
    public bool packed;
    public CelestialBody mainBody;
    public OrbitDriver orbitDriver;
    public Orbit orbit { get { return orbitDriver != null ? orbitDriver.orbit : null; } }
}

public class OrbitDriver
{
    public Orbit orbit;
    public Color orbitColor;
    public OrbitRendererBase Renderer;
}

public class OrbitRendererBase
{
    public Color nodeColor;
}

public class MapObject
{
    public CelestialBody celestialBody;
}

public class AtmosphereFromGround : MonoBehaviour { }

public class FlightGlobals : MonoBehaviour
{
    public static FlightGlobals fetch;
    public readonly List<CelestialBody> bodies = new List<CelestialBody>();
    public readonly List<Vessel> vessels = new List<Vessel>();
    public static List<CelestialBody> Bodies { get { return fetch.bodies; } }
    public static List<Vessel> Vessels { get { return fetch.vessels; } }
    public static CelestialBody GetHomeBody() { return Bodies.Find(body => body.isHomeWorld); }
    void Awake() { fetch = this; }
}

public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch;
    public double time;
    public static double GetUniversalTime() { return fetch.time; }
    void Awake() { fetch = this; }
}

/// <summary>The map view's camera; add it beside a Camera.</summary>
public class PlanetariumCamera : MonoBehaviour
{
    public static PlanetariumCamera fetch;
    public static Camera Camera { get; private set; }
    void Awake() { fetch = this; Camera = GetComponent<Camera>(); }
}

/// <summary>The scaled-space camera; add it beside a Camera.</summary>
public class ScaledCamera : MonoBehaviour
{
    public static ScaledCamera Instance;
    public Camera cam;
    void Awake() { Instance = this; cam = GetComponent<Camera>(); }
}

public static class ScreenMessages
{
    /// <summary>Every message posted, readable by the host.</summary>
    public static readonly List<string> Posted = new List<string>();
    public static void PostScreenMessage(string message, float duration)
    {
        Posted.Add(message);
        Console.WriteLine("[Screen] " + message);
    }
}

public static class LocalizationExtensions
{
    /// <summary>Strips the gender tag: "Mun^N" gives "Mun".</summary>
    public static string LocalizeRemoveGender(this string text)
    {
        int tag = text.IndexOf('^');
        return tag < 0 ? text : text.Substring(0, tag);
    }
}
