/*
 * Builds objects of other visual mods by hand: the stock atmosphere shell and
 * AtmosphereFromGround, a Scatterer sky, cloud layers and their screen-space shadows, Parallax
 * scaled materials and shadows, and a Kopernicus ring. Each test checks that hiding undiscovered
 * bodies turns their parts off or takes them out of lists, and that discovery brings each back
 * where it was. Arrive makes a discovery, and Host frames let the hiding run.
 */
using System;
using System.Collections.Generic;
using Atmosphere;
using Parallax.Scaled_System;
using Scatterer;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace OutOfFocus.Tests
{
    public class VisualModTests : IDisposable
    {
        // The visual mods keep their registries in statics; each test puts back what it set.
        public void Dispose()
        {
            CloudsManager.ObjectList = new List<CloudsObject>();
            ScreenSpaceShadowsManager.instance = null;
            DeferredRaymarchedVolumetricCloudsRenderer.CameraToDeferredRaymarchedVolumetricCloudsRenderer.Clear();
            RaymarchedShadowsRenderer.Instance = null;
        }

        /// <summary>
        /// Makes a new vessel per call, named after the target, placed at home and moved into the
        /// body's sphere of influence, which discovers that body.
        /// </summary>
        static void Arrive(World world, CelestialBody body)
        {
            World.ChangeSoi(world.Vessel("Probe to " + body.bodyName, world.Home), world.Home, body);
        }

        /// <summary>
        /// Adds a child renderer under parent; an optional shader name gives it a material with
        /// that shader, such as KSP/Atmosphere below.
        /// </summary>
        static Renderer Child(GameObject parent, string name, string shader = null)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            var renderer = child.AddComponent<MeshRenderer>();
            if (shader != null) renderer.sharedMaterials = new[] { new Material(Shader.Find(shader)) };
            return renderer;
        }

        [Fact]
        public void StockAtmosphereShellAndAtmosphereFromGroundStayOffUntilDiscoveryButOneAlreadyOffStaysOff()
        {
            using (var world = new World())
            {
                Renderer shell = Child(world.Moon.scaledBody, "Atmosphere", "KSP/Atmosphere");
                Renderer offShell = Child(world.Moon.scaledBody, "Atmosphere off", "KSP/Atmosphere");
                // This shell is off before the start, and after discovery it must still be off, so
                // its own state is kept rather than everything being switched on.
                offShell.forceRenderingOff = true;
                // Outside the scaled body, so only body.afg leads to it.
                Renderer afg = Child(world.Moon.gameObject, "Atmosphere from ground");
                world.Moon.afg = afg.gameObject.AddComponent<AtmosphereFromGround>();
                world.Start();
                Host.RunFrame();
                // One frame hides both the shell and the renderer reached through afg.
                Assert.True(shell.forceRenderingOff && afg.forceRenderingOff);

                Arrive(world, world.Moon);
                Host.RunFrame();
                Assert.False(shell.forceRenderingOff || afg.forceRenderingOff);
                Assert.True(offShell.forceRenderingOff);
            }
        }

        [Fact]
        public void ScattererSkyAndEveCloudsAreOffAndAGasGiantsCloudColourMapBecomesItsProxyImage()
        {
            using (var world = new World())
            {
                // Jool becomes a gas giant, with an atmosphere and no solid surface, and its proxy
                // image is expected from the cloud colour map.
                world.Far.atmosphere = true;
                world.Far.hasSolidSurface = false;
                // The sky sphere renderer and its screen copy belong to Jool through the
                // ProlandManager's parentCelestialBody.
                Renderer sphere = world.Root("Sky sphere").AddComponent<MeshRenderer>();
                var screenCopy = sphere.gameObject.AddComponent<ScaledScatteringScreenCopy>();
                SkyNode sky = world.Root("Sky").AddComponent<SkyNode>();
                sky.prolandManager = new ProlandManager { parentCelestialBody = world.Far };
                sky.skySphere = new SkySphereContainer { skySphereMR = sphere };

                Texture2D colors = World.Surface(512, 256, new Color(.3f, .6f, .2f));
                colors.name = "Jool clouds";
                Renderer cloudMesh = world.Root("Cloud mesh").AddComponent<MeshRenderer>();
                CloudsObject clouds = world.Root("Clouds").AddComponent<CloudsObject>();
                clouds.celestialBody = world.Far;
                clouds.layer2D = new Clouds2D { CloudMesh = cloudMesh.gameObject };
                // The 2D layer's mesh is expected to be hidden, and the volume's colour map, named
                // Jool clouds, to be the proxy image.
                clouds.layerRaymarchedVolume = new CloudsRaymarchedVolume { cloudColorMap = new TextureWrapper { textureValue = colors } };
                CloudsManager.ObjectList.Add(clouds);

                world.Start();
                // One body sampled per frame, then a frame for the readback and one more pass.
                World.Frames(10);
                // The sky and the cloud mesh are hidden, the screen copy is disabled, and the
                // image is a RenderTexture whose name contains the colour map's name.
                Assert.True(sphere.forceRenderingOff && cloudMesh.forceRenderingOff);
                Assert.False(screenCopy.enabled);
                Texture image = World.Shown(world.Far);
                Assert.IsType<RenderTexture>(image);
                Assert.Contains("Jool clouds", image.name);
            }
        }

        [Fact]
        public void AParallaxScaledColourMapWithItsTilingBecomesTheProxyImageInsteadOfTheOwnSurface()
        {
            using (var world = new World())
            {
                var parallax = new Material(Shader.Find("Parallax/Scaled Planet"));
                Texture2D colors = World.Surface(512, 256, new Color(.5f, .5f, .5f));
                colors.name = "Mun colour map";
                parallax.SetTexture("_ColorMap", colors);
                // Scale (2, 1) and offset (0.5, 0) on the colour map. The proxy's _MainTex_ST is
                // expected in Unity's packing, scale in x and y and offset in z and w, giving (2,
                // 1, 0.5, 0).
                parallax.SetTextureScale("_ColorMap", new Vector2(2, 1));
                parallax.SetTextureOffset("_ColorMap", new Vector2(.5f, 0));
                // The Parallax material is reached through a ScaledOnDemandComponent on the moon's
                // scaled body.
                world.Moon.scaledBody.AddComponent<ScaledOnDemandComponent>().scaledBody = new ScaledBody { scaledMaterial = parallax };
                world.Start();
                World.Frames(8);
                // The image comes from the Parallax colour map, not from the body's own surface
                // texture.
                Assert.Contains("Mun colour map", Assert.IsType<RenderTexture>(World.Shown(world.Moon)).name);
                var block = new MaterialPropertyBlock();
                World.Proxy(world.Moon).GetPropertyBlock(block);
                Assert.Equal(new Vector4(2, 1, .5f, 0), block.GetVector(Shader.PropertyToID("_MainTex_ST")));
            }
        }

        [Fact]
        public void AtmosphereBodiesOfARingedSystemTakeTheRingSurface()
        {
            using (var world = new World())
            {
                // Laythe is a moon of Jool, so Jool and Laythe make up the ringed system and Mun
                // lies outside it.
                CelestialBody laythe = world.Body("Laythe", world.Far, 2.7e7, 5e5, 1.96e12);
                foreach (CelestialBody body in new[] { world.Moon, world.Far, laythe }) body.atmosphere = true;
                var ring = new GameObject("Ring");
                ring.transform.SetParent(world.Far.scaledBody.transform, false);
                // A Ring component under Jool's scaled body marks the system as ringed.
                ring.AddComponent<Kopernicus.Components.Ring>();
                world.Start();
                Host.RunFrame();
                // The ring surface draws in the geometry queue, the late atmosphere surface after it.
                Assert.Equal(new[] { 4010, 2000, 2000 }, Array.ConvertAll(new[] { world.Moon, world.Far, laythe },
                    body => World.Proxy(body).sharedMaterials[0].renderQueue));
            }
        }

        /// <summary>
        /// The three parallel lists must hold exactly these bodies, their scaled bodies and their
        /// renderers, in this order, so entries stay matched by index.
        /// </summary>
        static void AssertShadows(RaymarchedShadowsRenderer shadows, params CelestialBody[] bodies)
        {
            Assert.Equal(bodies, shadows.celestialBodies);
            Assert.Equal(Array.ConvertAll(bodies, body => body.scaledBody), shadows.scaledBodies);
            Assert.Equal(Array.ConvertAll(bodies, body => body.scaledBody.GetComponent<MeshRenderer>()), shadows.meshRenderers);
        }

        [Fact]
        public void ParallaxShadowListsLoseUndiscoveredBodiesAndGetThemBackAtTheirOwnIndices()
        {
            using (var world = new World())
            {
                var shadows = world.Root("Parallax").AddComponent<RaymarchedShadowsRenderer>();
                shadows.shadowCommandBuffer = new CommandBuffer();
                // The order Moon, Home, Far differs from the order of discovery, so entries coming
                // back at their own index can be seen.
                CelestialBody[] order = { world.Moon, world.Home, world.Far };
                foreach (CelestialBody body in order)
                {
                    shadows.celestialBodies.Add(body);
                    shadows.scaledBodies.Add(body.scaledBody);
                    shadows.meshRenderers.Add(body.scaledBody.GetComponent<MeshRenderer>());
                }
                RaymarchedShadowsRenderer.Instance = shadows;
                world.Start();
                Host.RunFrame();
                // Only the homeworld is left after the first frame.
                AssertShadows(shadows, world.Home);

                // A discovery while the renderer is off puts its entries back all the same.
                shadows.enabled = false;
                Arrive(world, world.Moon);
                Host.RunFrame();
                shadows.enabled = true;
                Host.RunFrame();
                // Mun comes back in front of Kerbin, at its old index, rather than being appended.
                AssertShadows(shadows, world.Moon, world.Home);
                Arrive(world, world.Far);
                Host.RunFrame();
                AssertShadows(shadows, order);
            }
        }

        [Fact]
        public void MapCameraLosesHiddenEveCloudShadowsAndVolumesAndGetsTheFullShadowPassBack()
        {
            using (var world = new World())
            {
                Camera camera = world.MapCamera();
                Material homeShadow = new Material(null) { name = "Kerbin clouds" }, farShadow = new Material(null) { name = "Jool clouds" };
                Material eclipse = new Material(null) { name = "Eclipse" }, light = new Material(null) { name = "Light volume" };
                var manager = world.Root("EVE").AddComponent<ScreenSpaceShadowsManager>();
                manager.cloud2DShadowMaterials.AddRange(new[] { homeShadow, farShadow });
                manager.eclipseMaterials.Add(eclipse);
                manager.lightVolumeShadowEnabled = true;
                manager.lightVolumeShadowMaterial = light;
                var shadows = camera.gameObject.AddComponent<ScreenSpaceShadowsRenderer>();
                // Gives the shadow renderer its full pass: both cloud shadows, the eclipse
                // material and the light volume.
                shadows.UpdateCommandBuffer(manager.cloud2DShadowMaterials, manager.eclipseMaterials, light);
                manager.cameraToShadowsRenderer[camera] = shadows;
                ScreenSpaceShadowsManager.instance = manager;

                var volume = new CloudsRaymarchedVolume();
                CloudsObject clouds = world.Root("Clouds").AddComponent<CloudsObject>();
                clouds.celestialBody = world.Far;
                // Only farShadow is tied to a cloud object, the one of Jool.
                clouds.layer2D = new Clouds2D { screenSpaceShadowMaterial = farShadow };
                clouds.layerRaymarchedVolume = volume;
                CloudsManager.ObjectList.Add(clouds);
                var raymarched = camera.gameObject.AddComponent<DeferredRaymarchedVolumetricCloudsRenderer>();
                raymarched.volumesAdded.Add(volume);
                raymarched.volumesBounds.Add(new VolumeBounds { layer = volume });
                // The volume is registered with the camera's raymarched renderer, together with
                // bounds, rendering on and a screen component.
                raymarched.renderingEnabled = true;
                var screen = raymarched.deferredRaymarchedRendererToScreen = camera.gameObject.AddComponent<DeferredRaymarchedRendererToScreen>();
                DeferredRaymarchedVolumetricCloudsRenderer.CameraToDeferredRaymarchedVolumetricCloudsRenderer[camera] = raymarched;

                world.Start();
                Host.RunFrame();
                // Jool's cloud shadow leaves the pass while the others keep their order. Its
                // volume and bounds leave the renderer, and both rendering and the screen
                // component end up off.
                Assert.Equal(new[] { homeShadow, eclipse, light }, shadows.renderingCommandBuffer.materials);
                Assert.Empty(raymarched.volumesAdded);
                Assert.Empty(raymarched.volumesBounds);
                Assert.False(raymarched.renderingEnabled || screen.enabled);

                Arrive(world, world.Far);
                Host.RunFrame();
                // After Jool's discovery the full pass is back, with farShadow again in second
                // place.
                Assert.Equal(new[] { homeShadow, farShadow, eclipse, light }, shadows.renderingCommandBuffer.materials);
            }
        }
    }
}
