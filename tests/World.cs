using System;
using System.Collections.Generic;
using System.Reflection;
using AlleTra;
using UnityEngine;
using Xunit;

// The stand-ins keep the engine's and the game's state in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutOfFocus.Tests
{
    /// <summary>
    /// Plays the game's part: a sun, a homeworld with a moon and a far planet, each with a scaled body
    /// drawn by a textured planet material; a game with the mod's settings; the scenario added to a game
    /// object and loaded, as the game does.
    /// </summary>
    sealed class World : IDisposable
    {
        readonly List<GameObject> roots = new List<GameObject>();
        public readonly DiscoverySettings Settings;
        public readonly CelestialBody Sun, Home, Moon, Far;
        public DiscoveryScenario Scenario;

        // The game loads every mod before its scenes; the map code caches a visual mod it did not find.
        static World() { foreach (string name in new[] { "Atmosphere", "Scatterer", "ParallaxContinued", "Kopernicus" }) Assembly.Load(name); }

        public World(GameScenes scene = GameScenes.TRACKSTATION)
        {
            HighLogic.LoadedScene = scene;
            HighLogic.CurrentGame = new Game();
            MapView.MapIsEnabled = false;
            ScreenMessages.Posted.Clear();
            Settings = DiscoverySettings.Current;
            GameObject globals = Root("Globals");
            globals.AddComponent<FlightGlobals>();
            globals.AddComponent<Planetarium>();
            Sun = Body("Sun", null, 0, 2.6e8, 1.17e18);
            Home = Body("Kerbin", Sun, 1.36e10, 6e5, 3.53e12);
            Home.isHomeWorld = true;
            Moon = Body("Mun", Home, 1.2e7, 2e5, 6.51e10);
            Far = Body("Jool", Sun, 6.85e10, 6e6, 2.83e14);
        }

        public GameObject Root(string name)
        {
            var root = new GameObject(name);
            roots.Add(root);
            return root;
        }

        public DiscoveryScenario Start(ConfigNode saved = null)
        {
            Scenario = Root("Scenario").AddComponent<DiscoveryScenario>();
            Scenario.OnLoad(saved ?? new ConfigNode("SCENARIO"));
            return Scenario;
        }

        public CelestialBody Body(string name, CelestialBody parent, double axis, double radius, double mu)
        {
            CelestialBody body = Root(name).AddComponent<CelestialBody>();
            body.bodyName = name;
            body.bodyDisplayName = name + "^N";
            body.Radius = radius;
            body.gravParameter = mu;
            body.referenceBody = parent;
            if (parent != null)
            {
                body.orbitDriver = new OrbitDriver { orbit = new Orbit(0, 0, axis, 0, 0, 0, 0, parent), orbitColor = new Color(.1f, .4f, .8f) };
                body.sphereOfInfluence = axis * Math.Pow(mu / parent.gravParameter, .4);
                parent.orbitingBodies.Add(body);
            }
            body.scaledBody = Root(name + " scaled");
            body.scaledBody.AddComponent<MeshFilter>().sharedMesh = Octahedron(1f, 1.1f);
            var material = new Material(Shader.Find("Terrain/Scaled Planet (RimAerial)"));
            material.SetTexture("_MainTex", Surface(512, 256, new Color(.8f, .5f, .3f)));
            body.scaledBody.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
            FlightGlobals.fetch.bodies.Add(body);
            return body;
        }

        public Vessel Vessel(string name, CelestialBody body, VesselType type = VesselType.Ship)
        {
            Vessel vessel = Root(name).AddComponent<Vessel>();
            vessel.vesselName = name;
            vessel.vesselType = type;
            vessel.mainBody = body;
            vessel.orbitDriver = new OrbitDriver { orbit = new Orbit(0, 0, body.Radius * 1.2, 0, 0, 0, 0, body) };
            FlightGlobals.fetch.vessels.Add(vessel);
            return vessel;
        }

        public static Texture2D Surface(int width, int height, Color color)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    texture.SetPixel(x, y, color * ((x + y) % 7 / 7f * .5f + .5f));
            return texture;
        }

        /// <summary>Six vertices on the axes: radius r on x, y and z, peak on -y.</summary>
        public static Mesh Octahedron(float r, float peak)
        {
            return new Mesh
            {
                vertices = new[] { new Vector3(r, 0, 0), new Vector3(-r, 0, 0), new Vector3(0, r, 0), new Vector3(0, -peak, 0), new Vector3(0, 0, r), new Vector3(0, 0, -r) },
                triangles = new[] { 0, 2, 4, 4, 2, 1, 1, 2, 5, 5, 2, 0, 0, 4, 3, 4, 1, 3, 1, 5, 3, 5, 0, 3 }
            };
        }

        /// <summary>The map view's camera: a Camera with the game's PlanetariumCamera beside it.</summary>
        public Camera MapCamera()
        {
            GameObject camera = Root("Map camera");
            camera.AddComponent<Camera>();
            camera.AddComponent<PlanetariumCamera>();
            return PlanetariumCamera.Camera;
        }

        public static void ChangeSoi(Vessel vessel, CelestialBody from, CelestialBody to)
        {
            GameEvents.onVesselSOIChanged.Fire(new GameEvents.HostedFromToAction<Vessel, CelestialBody>(vessel, from, to));
        }

        /// <summary>The proxy globe the mod draws in a body's place, or null.</summary>
        public static MeshRenderer Proxy(CelestialBody body)
        {
            return Array.Find(body.scaledBody.GetComponentsInChildren<MeshRenderer>(true), r => r.gameObject.name == "Out of focus Map Globe");
        }

        /// <summary>The image the proxy globe draws the body with.</summary>
        public static Texture Shown(CelestialBody body)
        {
            var block = new MaterialPropertyBlock();
            Proxy(body).GetPropertyBlock(block);
            return block.GetTexture(Shader.PropertyToID("_MainTex"));
        }

        public static void Frames(int count) { for (int i = 0; i < count; i++) Host.RunFrame(); }

        public void Dispose()
        {
            foreach (GameObject root in roots) UnityEngine.Object.Destroy(root);
            HighLogic.CurrentGame = null;
        }
    }
}
