/*
 * Checks how undiscovered bodies are hidden on the map. Their own scaled renderer is forced off
 * and a proxy draws a low-resolution image instead, read through World.Shown and World.Proxy,
 * until discovery or leaving the map puts the original back. Two further cases test SmoothGlobe
 * and MapPixelation.IsColorMap on hand-made inputs.
 */
using AlleTra;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace OutOfFocus.Tests
{
    public class MapTests
    {
        /// <summary>
        /// The body's own scaled-space renderer; hiding shows up only as its forceRenderingOff
        /// flag.
        /// </summary>
        static MeshRenderer Original(CelestialBody body) { return body.scaledBody.GetComponent<MeshRenderer>(); }

        [Fact]
        public void AnUndiscoveredBodyIsDrawnByADownsampledProxyUntilAVesselReachesIt()
        {
            using (var world = new World())
            {
                world.Start();
                // Several frames pass because a readback request is handed its pixels only on a
                // frame after the one that made it.
                World.Frames(8);
                Assert.True(Original(world.Moon).forceRenderingOff);
                Assert.False(Original(world.Home).forceRenderingOff);
                var shown = Assert.IsType<RenderTexture>(World.Shown(world.Moon));
                // The image is downsampled: at least 2 pixels wide, and no wider than
                // Settings.TextureWidth gives for these two bodies.
                Assert.InRange(shown.width, 2, world.Settings.TextureWidth(world.Home, world.Moon));
                Assert.Equal(FilterMode.Bilinear, shown.filterMode);

                // With blur off, later passes switch the image to point filtering.
                world.Settings.blur = false;
                World.Frames(8);
                Assert.Equal(FilterMode.Point, World.Shown(world.Moon).filterMode);

                Vessel ship = world.Vessel("Ship", world.Home);
                // Discovery puts the original back and removes the proxy at once, without waiting
                // for a frame, while Jool stays hidden.
                World.ChangeSoi(ship, world.Home, world.Moon);
                Assert.False(Original(world.Moon).forceRenderingOff);
                Assert.Null(World.Proxy(world.Moon));
                Host.RunFrame();
                Assert.Null(World.Proxy(world.Moon));
                Assert.True(Original(world.Far).forceRenderingOff);
            }
        }

        [Fact]
        public void ABodyWhoseSurfaceIsDarkEndsOnItsFallbackColour()
        {
            using (var world = new World())
            {
                Material surface = Original(world.Moon).sharedMaterials[0];
                // A black colour map makes the moon's image a one-pixel Texture2D holding its
                // orbit colour; Jool, with its own surface, still gets a RenderTexture.
                surface.SetTexture("_MainTex", World.Surface(512, 256, Color.black));
                world.Start();
                World.Frames(8);
                var shown = Assert.IsType<Texture2D>(World.Shown(world.Moon));
                Assert.Equal(1, shown.width);
                Assert.Equal(world.Moon.orbitDriver.orbitColor, shown.GetPixel(0, 0));
                Assert.IsType<RenderTexture>(World.Shown(world.Far));
            }
        }

        [Fact]
        public void LeavingTheMapOrTheScenePutsEveryOriginalBack()
        {
            using (var world = new World(GameScenes.FLIGHT))
            {
                CelestialBody[] hidden = { world.Sun, world.Moon, world.Far };
                world.Start();
                MapView.MapIsEnabled = true;
                GameEvents.OnMapEntered.Fire();
                World.Frames(3);
                Assert.All(hidden, body => Assert.True(Original(body).forceRenderingOff));

                // Leaving the map restores the originals at once; the proxies are gone after the
                // next frame.
                MapView.MapIsEnabled = false;
                GameEvents.OnMapExited.Fire();
                Assert.All(hidden, body => Assert.False(Original(body).forceRenderingOff));
                Host.RunFrame();
                Assert.All(hidden, body => Assert.Null(World.Proxy(body)));

                // MapIsEnabled alone, with no OnMapEntered event, hides bodies again within two
                // frames; a scene load request then restores them.
                MapView.MapIsEnabled = true;
                World.Frames(2);
                Assert.True(Original(world.Moon).forceRenderingOff);
                GameEvents.onGameSceneLoadRequested.Fire(GameScenes.SPACECENTER);
                Host.RunFrame();
                Assert.All(hidden, body => Assert.False(Original(body).forceRenderingOff));
            }
        }

        [Fact]
        public void SmoothGlobeProjectsOntoTheUpperMedianRadiusOrFitsASphereToAnUnreadableMesh()
        {
            // Six points on the axes at radii 1, 2, 3, 4, 5 and 100, joined as an octahedron. The
            // upper median of the six sorted radii is the fourth, 4, so every vertex lands at
            // radius 4. The far point (0, 0, -100) keeps only its direction, as normal (0, 0, -1).
            var bumpy = new Mesh
            {
                vertices = new[] { new Vector3(1, 0, 0), new Vector3(-2, 0, 0), new Vector3(0, 3, 0), new Vector3(0, -4, 0), new Vector3(0, 0, 5), new Vector3(0, 0, -100) },
                triangles = new[] { 0, 2, 4, 4, 2, 1, 1, 2, 5, 5, 2, 0, 0, 4, 3, 4, 1, 3, 1, 5, 3, 5, 0, 3 }
            };
            Mesh round = SmoothGlobe.Create(bumpy);
            Assert.All(round.vertices, v => Assert.Equal(4f, v.magnitude, 4));
            Assert.Equal(new Vector3(0, 0, -1), round.normals[5]);

            Mesh locked = World.Octahedron(2f, 2f);
            // UploadMeshData(true) makes the mesh unreadable, so its vertices give no radius; a
            // sphere of 37 × 73 = 2701 vertices at radius 2 is expected instead.
            locked.UploadMeshData(true);
            Mesh sphere = SmoothGlobe.Create(locked);
            Assert.Equal(37 * 73, sphere.vertices.Length);
            Assert.All(sphere.vertices, v => Assert.Equal(2f, v.magnitude, 4));
        }

        [Fact]
        public void IsColorMapRejectsTinyNonTwoDimensionalAndSingleOrTwoChannelTextures()
        {
            // In these cases, 4 wide or 2 high is too small while 5 by 3 passes. A cube map, the
            // single-channel R8 and the two-channel BC5 are rejected.
            Assert.False(MapPixelation.IsColorMap(null));
            Assert.False(MapPixelation.IsColorMap(new Texture2D(4, 64, TextureFormat.RGBA32, false)));
            Assert.False(MapPixelation.IsColorMap(new Texture2D(64, 2, TextureFormat.RGBA32, false)));
            Assert.False(MapPixelation.IsColorMap(new RenderTexture(64, 32, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { dimension = TextureDimension.Cube }));
            Assert.False(MapPixelation.IsColorMap(new Texture2D(64, 32, TextureFormat.R8, false)));
            Assert.False(MapPixelation.IsColorMap(new Texture2D(64, 32, TextureFormat.BC5, false)));
            Assert.True(MapPixelation.IsColorMap(new Texture2D(5, 3, TextureFormat.RGBA32, false)));
            Assert.True(MapPixelation.IsColorMap(new RenderTexture(64, 32, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)));
        }
    }
}
