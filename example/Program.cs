// Plays the game's part for the mod, on the stand-ins in stubs/: builds a small solar system and a
// game in the Tracking Station, creates the mod's scenario and addon as the game does (found by their
// attributes), runs frames, flies a vessel into the moon's sphere of influence and saves the scenario.
using System;
using System.Linq;
using System.Reflection;
using AlleTra;
using KSP.UI.Screens;
using UnityEngine;

var globals = new GameObject("Globals");
FlightGlobals flight = globals.AddComponent<FlightGlobals>();
Planetarium planetarium = globals.AddComponent<Planetarium>();

// name, parent, semi-major axis (m), radius (m), gravitational parameter, atmosphere, solid surface, colour
CelestialBody sun = Body("Kerbol", null, 0, 2.6e8, 1.17e18, false, true, new Color(1f, .85f, .4f));
CelestialBody home = Body("Kerbin", sun, 1.36e10, 6e5, 3.53e12, true, true, new Color(.3f, .5f, .8f));
home.isHomeWorld = true;
CelestialBody moon = Body("Mun", home, 1.2e7, 2e5, 6.51e10, false, true, new Color(.6f, .6f, .6f));
CelestialBody duna = Body("Duna", sun, 2.07e10, 3.2e5, 3.01e11, true, true, new Color(.8f, .4f, .25f));
CelestialBody jool = Body("Jool", sun, 6.85e10, 6e6, 2.83e14, true, false, new Color(.4f, .8f, .3f));

// The game: its difficulty settings hold the mod's page; the Tracking Station is loaded.
var game = new Game();
HighLogic.CurrentGame = game;
HighLogic.LoadedScene = GameScenes.TRACKSTATION;
DiscoverySettings settings = game.Parameters.CustomParams<DiscoverySettings>();
Console.WriteLine($"Scene {HighLogic.LoadedScene}; settings: pixelation {settings.pixelation}, blur {settings.blur}, " +
    $"smooth globes {settings.simpleSurface}, near {settings.nearWidth} px, far {settings.farWidth} px");

var ship = new GameObject("Explorer 1").AddComponent<Vessel>();
ship.vesselName = "Explorer 1";
ship.mainBody = home;
ship.orbitDriver = new OrbitDriver { orbit = new Orbit(0, 0, 7e5, 0, 0, 0, 0, home) };
flight.vessels.Add(ship);

// The mod, as the game loads it: scenarios named for this scene, loaded from the save, and addons.
Assembly mod = typeof(DiscoverySettings).Assembly;
var save = new ConfigNode("SCENARIO");
save.AddValue("discoveredBody", jool.bodyName); // seen up close earlier in this save
foreach (Type type in mod.GetTypes())
{
    var scenario = type.GetCustomAttribute<KSPScenario>();
    if (scenario == null || !scenario.tgtScenes.Contains(HighLogic.LoadedScene)) continue;
    var module = (ScenarioModule)new GameObject(type.Name).AddComponent(type);
    module.OnLoad(save);
    Console.WriteLine("Scenario " + type.Name + " loaded from\n" + save);
}
foreach (Type type in mod.GetTypes())
{
    var addon = type.GetCustomAttribute<KSPAddon>();
    if (addon == null || addon.startup != KSPAddon.Startup.EveryScene) continue;
    new GameObject(type.Name).AddComponent(type);
    Console.WriteLine("Addon " + type.Name + " started");
}
// The scene's toolbar becomes ready after the addons have started.
ApplicationLauncher launcher = new GameObject("ApplicationLauncher").AddComponent<ApplicationLauncher>();
foreach (ApplicationLauncherButton button in launcher.Buttons)
    Console.WriteLine($"Toolbar button, icon {button.texture.width}x{button.texture.height}");

Frames(12);
Show("Before the arrival");

ship.mainBody = moon;
ship.orbitDriver.orbit = new Orbit(0, 0, 3e5, 0, 0, 0, planetarium.time, moon);
Console.WriteLine($"\n{ship.vesselName} enters the sphere of influence of {moon.bodyName}");
GameEvents.onVesselSOIChanged.Fire(new GameEvents.HostedFromToAction<Vessel, CelestialBody>(ship, home, moon));

Frames(6);
Show("After the arrival");

var saved = new ConfigNode("SCENARIO");
foreach (ScenarioModule module in UnityEngine.Object.FindObjectsOfType(typeof(ScenarioModule))) module.OnSave(saved);
Console.Write("\nSaved:\n" + saved);

void Frames(int count)
{
    for (int i = 0; i < count; i++) { planetarium.time += 0.02; Host.RunFrame(); }
}

// What the map shows for each body: its own globe, or the mod's proxy globe and the image on it.
void Show(string title)
{
    Console.WriteLine("\n" + title + ":");
    int mainTex = Shader.PropertyToID("_MainTex");
    foreach (CelestialBody body in flight.bodies)
    {
        var original = body.scaledBody.GetComponent<MeshRenderer>();
        GameObject proxy = null;
        for (int i = 0; i < body.scaledBody.transform.childCount; i++)
        {
            GameObject child = body.scaledBody.transform.GetChild(i).gameObject;
            if (child.name == "Out of focus Map Globe" && child.activeInHierarchy) proxy = child;
        }
        string state = "shown";
        if (original.forceRenderingOff && proxy != null)
        {
            var renderer = proxy.GetComponent<MeshRenderer>();
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            if (block.GetTexture(mainTex) == null) renderer.GetPropertyBlock(block, 0);
            Texture image = block.GetTexture(mainTex);
            state = "masked, " + (image == null ? "no image" : image.width == 1 && image.height == 1 ? "fallback colour" :
                $"image {image.width}x{image.height} {image.filterMode}");
        }
        else if (original.forceRenderingOff) state = "hidden, no proxy";
        Console.WriteLine($"  {body.bodyName,-7} {state}");
    }
}

CelestialBody Body(string name, CelestialBody parent, double axis, double radius, double mu,
    bool atmosphere, bool solid, Color colour)
{
    var body = new GameObject(name).AddComponent<CelestialBody>();
    body.bodyName = name;
    body.bodyDisplayName = name + "^N";
    body.Radius = radius;
    body.gravParameter = mu;
    body.atmosphere = atmosphere;
    body.hasSolidSurface = solid;
    body.referenceBody = parent;
    if (parent != null)
    {
        body.orbitDriver = new OrbitDriver { orbit = new Orbit(1, .01, axis, 0, 0, 0, 0, parent), orbitColor = colour };
        body.sphereOfInfluence = axis * Math.Pow(mu / parent.gravParameter, .4);
        parent.orbitingBodies.Add(body);
    }
    body.scaledBody = new GameObject(name + " scaled");
    body.scaledBody.AddComponent<MeshFilter>().sharedMesh = new Mesh
    {
        // An octahedron with a raised peak, as a stand-in for the game's scaled-space mesh.
        vertices = new[] { new Vector3(1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 1, 0),
            new Vector3(0, -1.1f, 0), new Vector3(0, 0, 1), new Vector3(0, 0, -1) },
        uv = new[] { new Vector2(0, .5f), new Vector2(.5f, .5f), new Vector2(.25f, 1), new Vector2(.25f, 0),
            new Vector2(.25f, .5f), new Vector2(.75f, .5f) },
        triangles = new[] { 0, 2, 4, 4, 2, 1, 1, 2, 5, 5, 2, 0, 0, 4, 3, 4, 1, 3, 1, 5, 3, 5, 0, 3 }
    };
    // A 512x256 surface: bands of latitude crossed by a checker of darker patches.
    var surface = new Texture2D(512, 256, TextureFormat.RGBA32, false) { name = name + " surface" };
    for (int y = 0; y < 256; y++)
        for (int x = 0; x < 512; x++)
            surface.SetPixel(x, y, colour * (.55f + .25f * (y / 16 % 2) + .2f * ((x / 32 + y / 32) % 2)));
    surface.Apply(false, false);
    var material = new Material(Shader.Find("Terrain/Scaled Planet (RimAerial)"));
    material.SetTexture("_MainTex", surface);
    body.scaledBody.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
    flight.bodies.Add(body);
    return body;
}
