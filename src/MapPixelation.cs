/*
 * Masks each undiscovered celestial body on the map by hiding its scaled-space renderer and
 * drawing a proxy sphere in its place. The proxy uses small downsampled copies of the body's own
 * textures, or a flat color when no usable copy exists. Update rebuilds the set of masked bodies
 * whenever the body list, home body or settings change; after that it refreshes one body per frame
 * with texture sampling, in round-robin order unless Prioritize named one. Texture copies are
 * cached by source, width, blur and color space, and where the GPU supports it they are read back
 * asynchronously so nearly black copies are rejected, with at most two checks waiting at once.
 * Reveal drops one body's mask, while Clear undoes every mask and destroys all created meshes,
 * textures and materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;
using UnityEngine.Rendering;

namespace AlleTra
{
    // Each undiscovered body is drawn by a proxy sphere with its own material, textures and layer at the
    // same position. The original renderer is only switched off, so its children and source textures stay untouched.
    internal sealed class MapPixelation
    {
        /// <summary>
        /// Proxy state for one masked body: the hidden child object that draws in place of
        /// Original, plus the color copy, fallback texture and material choice that decide what it
        /// shows. Present and Dispose bracket its use so the original renderer's forceRenderingOff
        /// ends up as it was before masking.
        /// </summary>
        private sealed class Globe
        {
            public readonly MeshRenderer Original, Renderer;
            public readonly MeshFilter Filter;
            /// <summary>
            /// Color copy accepted by TrySurfaceColor; while it is null or not created, UpdateGlobe
            /// treats the globe as needing the fallback color.
            /// </summary>
            public RenderTexture LastColor;
            /// <summary>
            /// Texture last written into the proxy's property block by ApplySimpleSurface, compared
            /// there with AppliedTransform to skip rewriting an unchanged block.
            /// </summary>
            public Texture AppliedColor;
            /// <summary>
            /// One-pixel texture of FallbackColor, rebuilt only when the map color changes and
            /// destroyed by Dispose.
            /// </summary>
            public Texture2D Fallback;
            public Color FallbackColor;
            public Vector4 AppliedTransform;
            /// <summary>
            /// Scale in xy and offset in zw, the layout of a Unity _ST texture transform; the
            /// default is the identity transform.
            /// </summary>
            public Vector4 LastTransform = new Vector4(1, 1, 0, 0);
            /// <summary>
            /// Replacement material currently on the proxy, or null while the proxy uses the
            /// original materials kept in Materials.
            /// </summary>
            public Material Surface;
            public Material[] Materials;
            private readonly GameObject proxy;
            /// <summary>
            /// masking is set by the first Present, so originalForceOff holds the value from before
            /// masking that Dispose restores.
            /// </summary>
            private bool masking, originalForceOff;
            private int childCount;

            /// <summary>
            /// The snapshot in childCount is taken after the proxy is parented, so the proxy itself
            /// never counts as a change; only children added or removed since the last Present make
            /// this true.
            /// </summary>
            public bool ChildrenChanged
            {
                get
                {
                    return Original != null &&
                        Original.transform.childCount != childCount;
                }
            }

            public Globe(MeshRenderer original)
            {
                Original = original;
                // The proxy stays inactive until Present; HideAndDontSave keeps it out of the
                // hierarchy and out of saved scenes, and parenting with worldPositionStays false
                // gives it the original's position, rotation and scale.
                proxy = new GameObject("Out of focus Map Globe");
                proxy.layer = original.gameObject.layer;
                proxy.hideFlags = HideFlags.HideAndDontSave;
                proxy.SetActive(false);
                proxy.transform.SetParent(original.transform, false);
                childCount = original.transform.childCount;
                Filter = proxy.AddComponent<MeshFilter>();
                Renderer = proxy.AddComponent<MeshRenderer>();
                Renderer.shadowCastingMode = ShadowCastingMode.Off;
                Renderer.receiveShadows = false;
                Renderer.lightProbeUsage = LightProbeUsage.Off;
                Renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }

            /// <summary>
            /// Unity's overloaded null check makes a destroyed proxy compare as null, for example
            /// after its parent is destroyed, which forces UpdateGlobe to build a replacement.
            /// </summary>
            public bool Matches(MeshRenderer original)
            {
                return Original == original && proxy != null;
            }

            public void Present()
            {
                // The original's forceRenderingOff is saved only on the first call, since later
                // calls would save the true this method sets. The flag is set again on every call,
                // so an outside reset is undone at the next update.
                if (!masking)
                {
                    originalForceOff = Original.forceRenderingOff;
                    masking = true;
                    proxy.SetActive(true);
                }
                Original.forceRenderingOff = true;
                childCount = Original.transform.childCount;
            }

            /// <summary>
            /// Destroying the proxy first removes the masked copy before the original is allowed to
            /// render again.
            /// </summary>
            public void Dispose()
            {
                if (proxy != null)
                {
                    proxy.SetActive(false);
                    UnityEngine.Object.Destroy(proxy);
                }
                if (Original != null && masking) Original.forceRenderingOff = originalForceOff;
                if (Fallback != null) UnityEngine.Object.Destroy(Fallback);
            }
        }

        /// <summary>
        /// Proxy per masked body; entries leave through Reveal, through Rebuild when a body is no
        /// longer wanted, and through Clear.
        /// </summary>
        private readonly Dictionary<CelestialBody, Globe> globes =
            new Dictionary<CelestialBody, Globe>();
        /// <summary>
        /// Undiscovered bodies that have a scaled body, rebuilt by Rebuild; probes holds the same
        /// bodies in list order for the round-robin, and widths holds each one's copy width from
        /// the settings.
        /// </summary>
        private readonly HashSet<CelestialBody> wanted = new HashSet<CelestialBody>();
        /// <summary>
        /// Bodies whose scaled body carries a ring component; a body or any child of such a body
        /// gets the ring surface instead of the late atmosphere surface.
        /// </summary>
        private readonly HashSet<CelestialBody> ringHosts = new HashSet<CelestialBody>();
        private readonly List<CelestialBody> probes = new List<CelestialBody>();
        private readonly Dictionary<CelestialBody, int> widths =
            new Dictionary<CelestialBody, int>();
        /// <summary>
        /// Scratch list so globes is never modified while it is being enumerated.
        /// </summary>
        private readonly List<CelestialBody> obsolete = new List<CelestialBody>();
        private readonly MapAtmospheres atmospheres = new MapAtmospheres();
        private readonly MapShadowPasses shadowPasses = new MapShadowPasses();
        /// <summary>
        /// Low-poly meshes keyed by the original mesh, so bodies sharing a mesh share one smooth
        /// copy.
        /// </summary>
        private readonly Dictionary<Mesh, Mesh> smoothMeshes =
            new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Downsampled copies keyed by source texture, width, blur and whether the copy holds color
        /// (sRGB) or data (linear).
        /// </summary>
        private readonly Dictionary<Tuple<Texture, int, bool, bool>, RenderTexture>
            textures = new Dictionary<Tuple<Texture, int, bool, bool>, RenderTexture>();
        private enum ColorCheck { Pending, Usable, Unusable }
        private readonly Dictionary<RenderTexture, ColorCheck> colorChecks =
            new Dictionary<RenderTexture, ColorCheck>();
        /// <summary>
        /// Color copies that threw while being made; the key lacks the color flag because
        /// TrySurfaceColor only makes color copies.
        /// </summary>
        private readonly HashSet<Tuple<Texture, int, bool>> failedColorCopies =
            new HashSet<Tuple<Texture, int, bool>>();
        /// <summary>
        /// Counts readbacks whose callback has not run yet; FinishColorCheck decrements it even for
        /// copies that were cleared meanwhile.
        /// </summary>
        private const int MaxPendingColorChecks = 2;
        private int pendingColorChecks;
        /// <summary>
        /// Scratch block shared by all methods. Each use either loads it from the original renderer
        /// or clears it before writing, and ReadTexture reads whatever it currently holds.
        /// </summary>
        private MaterialPropertyBlock block;
        private Material simpleMaterial, flatMaterial, lateAtmosphereSurface, ringSystemSurface;
        private int mainTexture, mainTextureTransform, emissionTexture;
        private int[] colorProperties, detailProperties;
        /// <summary>
        /// lastFrame limits the per-frame refresh to one call per frame; nextProbe indexes probes
        /// and wraps to zero.
        /// </summary>
        private int lastFrame = -1, nextProbe;
        private CelestialBody focus, previousHome;
        /// <summary>
        /// Settings of the last rebuild, compared on each Update and read by BeforeDraw for the
        /// atmosphere flag.
        /// </summary>
        private RenderSettings previousSettings;
        private int previousBodyCount;
        /// <summary>
        /// loggedFailure is never reset, not even by Clear, so only the first preparation failure
        /// of this instance is logged.
        /// </summary>
        private bool rebuild = true, active, loggedFailure;

        /// <summary>
        /// Candidate color properties in search order; the first entry is also the property read
        /// from a Parallax scaled material.
        /// </summary>
        private static readonly string[] ColorNames =
        {
            "_ColorMap", "_MainTex", "_BaseMap", "_BaseColorMap", "_AlbedoMap",
            "_SurfaceTexture", "_SunTex"
        };
        /// <summary>
        /// The first three entries are normal maps, which ApplyOriginalSurface replaces with a flat
        /// normal texture instead of black.
        /// </summary>
        private static readonly string[] DetailNames =
        {
            "_BumpMap", "_NormalMap", "_DetailNormalMap", "_DetailAlbedoMap", "_SpecMap",
            "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap", "_HeightMap",
            "_ParallaxMap", "_DetailMap"
        };

        /// <summary>
        /// Snapshot of the discovery settings that affect masking, so changes can be detected
        /// between Update calls.
        /// </summary>
        private struct RenderSettings
        {
            private readonly bool smooth, blur, distanceScaling, sizeScaling;
            public readonly bool HideAtmospheres;
            private readonly int nearWidth, farWidth, farDistance;

            public RenderSettings(DiscoverySettings settings)
            {
                smooth = settings.simpleSurface;
                HideAtmospheres = settings.hideAtmospheres;
                blur = settings.blur;
                distanceScaling = settings.distanceScaling;
                sizeScaling = settings.sizeScaling;
                nearWidth = settings.nearWidth;
                farWidth = settings.farWidth;
                farDistance = settings.farDistance;
            }

            /// <summary>
            /// Any difference here makes Update rebuild; only differences caught by SameResolution
            /// also discard cached texture copies.
            /// </summary>
            public bool Matches(RenderSettings other)
            {
                return smooth == other.smooth &&
                    HideAtmospheres == other.HideAtmospheres && SameResolution(other);
            }

            /// <summary>
            /// Compares every field that feeds texture width or filtering, so copies made under
            /// other values are not reused.
            /// </summary>
            public bool SameResolution(RenderSettings other)
            {
                return blur == other.blur && sizeScaling == other.sizeScaling &&
                    distanceScaling == other.distanceScaling &&
                    nearWidth == other.nearWidth && farWidth == other.farWidth &&
                    farDistance == other.farDistance;
            }
        }

        /// <summary>
        /// The rebuild happens on the next Update call, not immediately.
        /// </summary>
        public void Refresh()
        {
            rebuild = true;
        }

        public void Reveal(CelestialBody body)
        {
            // Removing this body's proxy returns it to its original renderer while the remaining bodies stay masked.
            Globe globe;
            if (globes.TryGetValue(body, out globe))
            {
                globe.Dispose();
                globes.Remove(body);
            }
            // The next Update rebuilds, and the body stays unmasked only if isDiscovered now
            // reports it discovered; otherwise Rebuild gives it a new proxy.
            Refresh();
        }

        /// <summary>
        /// The focus is used by the next frame's refresh only, and is dropped if the body is not
        /// wanted by then.
        /// </summary>
        public void Prioritize(CelestialBody body)
        {
            if (body != null) focus = body;
        }

        public void Update(List<CelestialBody> bodies, CelestialBody home,
            DiscoverySettings settings, Func<CelestialBody, bool> isDiscovered)
        {
            if (bodies == null) return;

            RenderSettings currentSettings = new RenderSettings(settings);
            // A rebuild is needed before the first use, after Refresh or Clear, or when the body
            // count, home body or any compared setting differs from the last rebuild.
            if (!active || rebuild || previousBodyCount != bodies.Count ||
                previousHome != home || !currentSettings.Matches(previousSettings))
            {
                // Copies are dropped only when already active, since Clear has already emptied the
                // caches otherwise.
                if (active && (previousHome != home || !currentSettings.SameResolution(previousSettings)))
                {
                    ClearTextureCopies();
                }
                Rebuild(bodies, home, settings, isDiscovered);
                previousSettings = currentSettings;
                previousHome = home;
                previousBodyCount = bodies.Count;
                rebuild = false;
            }
            // The cloud registry is updated on every call, even when no rebuild and no per-frame
            // refresh happen.
            atmospheres.UpdateCloudRegistry(bodies, wanted.Contains, settings.hideAtmospheres);

            int frame = Time.frameCount;
            // Update may be called more than once per frame; only the first call refreshes a body.
            if (lastFrame == frame) return;
            lastFrame = frame;

            // One body per frame: the prioritized one, otherwise the next in round-robin order.
            if (probes.Count == 0) return;
            CelestialBody target = focus;
            focus = null;
            // A focus that is not wanted falls through to the round-robin. For example, with three
            // probes the order is 0, 1, 2, and the wrap after index 2 also reconciles parallax
            // once per full cycle.
            if (target == null || !wanted.Contains(target))
            {
                target = probes[nextProbe++];
                if (nextProbe == probes.Count)
                {
                    nextProbe = 0;
                    shadowPasses.ReconcileParallax(wanted);
                }
            }
            if (target == null || target.scaledBody == null) return;
            Globe changedGlobe;
            // Atmosphere state for the scaled body is refreshed only when its child objects
            // changed since the proxy was last presented.
            if (settings.hideAtmospheres && globes.TryGetValue(target, out changedGlobe) && changedGlobe.ChildrenChanged)
                atmospheres.UpdateScaledBody(target);
            // Only these per-frame refreshes sample textures; Rebuild prepares every globe without
            // sampling.
            PrepareGlobe(target, widths[target], settings, true);
        }

        /// <summary>
        /// Recomputes which bodies are masked, disposes proxies of bodies no longer wanted,
        /// prepares atmospheres and shadow passes for the new set, and then prepares every wanted
        /// body without texture sampling.
        /// </summary>
        private void Rebuild(List<CelestialBody> bodies, CelestialBody home,
            DiscoverySettings settings, Func<CelestialBody, bool> isDiscovered)
        {
            // Shader property IDs are resolved once, on the first rebuild, and kept across Clear.
            if (block == null)
            {
                block = new MaterialPropertyBlock();
                mainTexture = Shader.PropertyToID("_MainTex");
                mainTextureTransform = Shader.PropertyToID("_MainTex_ST");
                colorProperties = Array.ConvertAll(ColorNames, Shader.PropertyToID);
                detailProperties = Array.ConvertAll(DetailNames, Shader.PropertyToID);
            }
            // Materials are created once per activation; Clear destroys them and resets active, so
            // the next rebuild creates them again.
            if (!active)
            {
                simpleMaterial = CreateSimpleMaterial();
                flatMaterial = TryMaterial("Unlit/Texture") ?? TryMaterial("KSP/Unlit");
                if (flatMaterial != null) flatMaterial.SetOverrideTag("IgnoreProjector", "True");
                if (VisualModApi.FindType("Scatterer", "Scatterer.SkyNode") != null ||
                    VisualModApi.FindType("Atmosphere",
                        "Atmosphere.DeferredRaymarchedVolumetricCloudsRenderer") != null)
                    lateAtmosphereSurface = CreateAtmosphereSurface(4010);
            }
            // Must follow the material setup above, because UpdateRingHosts returns early while
            // lateAtmosphereSurface is null.
            UpdateRingHosts(bodies, settings.hideAtmospheres);
            active = true;
            wanted.Clear();
            probes.Clear();
            widths.Clear();
            nextProbe = 0;

            foreach (CelestialBody body in bodies)
            {
                // Discovered bodies and bodies without a scaled body are left alone and end up
                // unmasked.
                if (body == null || body.scaledBody == null || isDiscovered(body)) continue;
                wanted.Add(body);
                probes.Add(body);
                widths.Add(body, settings.TextureWidth(home, body));
            }

            obsolete.Clear();
            foreach (KeyValuePair<CelestialBody, Globe> pair in globes)
            {
                if (!wanted.Contains(pair.Key)) obsolete.Add(pair.Key);
            }
            foreach (CelestialBody body in obsolete)
            {
                globes[body].Dispose();
                globes.Remove(body);
            }
            atmospheres.Prepare(bodies, wanted.Contains, settings.hideAtmospheres);
            shadowPasses.UpdateParallax(wanted);

            // Without sampling, new globes start with the fallback color unless a copy from an
            // earlier globe was carried over; the per-frame probes sample textures later.
            foreach (CelestialBody body in probes)
            {
                PrepareGlobe(body, widths[body], settings, false);
            }
        }

        /// <summary>
        /// Finds bodies carrying a ring component of the optional ring type, searching inactive
        /// children too. This only happens while atmospheres are hidden and a late atmosphere
        /// surface exists.
        /// </summary>
        private void UpdateRingHosts(List<CelestialBody> bodies, bool hideAtmospheres)
        {
            ringHosts.Clear();
            if (!hideAtmospheres || lateAtmosphereSurface == null) return;

            Type ring = VisualModApi.FindType("Kopernicus", "Kopernicus.Components.Ring");
            if (ring == null || !typeof(Component).IsAssignableFrom(ring)) return;
            foreach (CelestialBody body in bodies)
            {
                if (body != null && body.scaledBody != null &&
                    body.scaledBody.GetComponentInChildren(ring, true) != null)
                    ringHosts.Add(body);
            }
            // The ring surface uses queue 2000, Unity's Geometry queue, and is created once, only
            // when some body carries a ring.
            if (ringHosts.Count > 0 && ringSystemSurface == null)
                ringSystemSurface = CreateAtmosphereSurface(2000);
        }

        /// <summary>
        /// Catches any failure in preparing one body so that the other bodies and the rest of
        /// Update still run.
        /// </summary>
        private void PrepareGlobe(CelestialBody body, int width, DiscoverySettings settings,
            bool sampleTexture)
        {
            try
            {
                UpdateGlobe(body, width, settings, sampleTexture);
            }
            catch (Exception e)
            {
                if (!loggedFailure)
                {
                    Debug.LogWarning("[Out of focus] Could not prepare " + body.bodyName + ": " + e);
                    loggedFailure = true;
                }
            }
        }

        /// <summary>
        /// Undoes all masking and frees everything created here; a second call does nothing until a
        /// rebuild has made the instance active again.
        /// </summary>
        public void Clear()
        {
            if (!active) return;
            active = false;
            rebuild = true;
            lastFrame = -1;
            focus = null;
            previousHome = null;
            shadowPasses.Clear();
            atmospheres.Clear();
            foreach (Globe globe in globes.Values) globe.Dispose();
            globes.Clear();
            wanted.Clear();
            ringHosts.Clear();
            obsolete.Clear();
            probes.Clear();
            widths.Clear();
            foreach (Mesh mesh in smoothMeshes.Values) if (mesh != null) UnityEngine.Object.Destroy(mesh);
            smoothMeshes.Clear();
            ClearTextureCopies();
            if (simpleMaterial != null) UnityEngine.Object.Destroy(simpleMaterial);
            simpleMaterial = null;
            if (flatMaterial != null) UnityEngine.Object.Destroy(flatMaterial);
            flatMaterial = null;
            if (lateAtmosphereSurface != null) UnityEngine.Object.Destroy(lateAtmosphereSurface);
            lateAtmosphereSurface = null;
            if (ringSystemSurface != null) UnityEngine.Object.Destroy(ringSystemSurface);
            ringSystemSurface = null;
        }

        /// <summary>
        /// pendingColorChecks is left unchanged because outstanding readback callbacks still
        /// decrement it and destroy their removed copies.
        /// </summary>
        private void ClearTextureCopies()
        {
            foreach (Globe globe in globes.Values) globe.LastColor = null;
            foreach (RenderTexture copy in textures.Values) ReleaseCopy(copy);
            textures.Clear();
            colorChecks.Clear();
            failedColorCopies.Clear();
        }

        /// <summary>
        /// Shadow passes receive the masked set only while atmospheres are hidden, and null
        /// otherwise.
        /// </summary>
        public void BeforeDraw(Camera camera)
        {
            if (active && IsMapCamera(camera))
                shadowPasses.PrepareEve(camera, atmospheres, previousSettings.HideAtmospheres ? wanted : null);
        }

        /// <summary>
        /// Only the planetarium and scaled cameras count, and only in the tracking station or in
        /// flight with the map open.
        /// </summary>
        public static bool IsMapCamera(Camera camera)
        {
            if (HighLogic.LoadedScene != GameScenes.TRACKSTATION &&
                !(HighLogic.LoadedSceneIsFlight && MapView.MapIsEnabled)) return false;
            if (PlanetariumCamera.fetch != null && camera == PlanetariumCamera.Camera) return true;
            ScaledCamera scaled = ScaledCamera.Instance;
            return scaled != null && camera == scaled.cam;
        }

        /// <summary>
        /// Ensures a proxy exists for the body's current renderer, chooses between a replacement
        /// surface and the original materials, picks a display mesh, and presents the proxy.
        /// Returning early before Present leaves a new proxy inactive and the original visible.
        /// </summary>
        private void UpdateGlobe(CelestialBody body, int width, DiscoverySettings settings, bool sampleTexture)
        {
            MeshRenderer original = body.scaledBody.GetComponent<MeshRenderer>();
            MeshFilter originalFilter = body.scaledBody.GetComponent<MeshFilter>();
            if (original == null || originalFilter == null || originalFilter.sharedMesh == null) return;

            Globe globe;
            // A proxy is rebuilt when none exists, when the scaled body's renderer was replaced,
            // or when the proxy was destroyed.
            if (!globes.TryGetValue(body, out globe) || !globe.Matches(original))
            {
                Globe replacement = new Globe(original);
                if (globe != null)
                {
                    // A replacement proxy keeps the previous color copy and its transform.
                    replacement.LastColor = globe.LastColor;
                    replacement.LastTransform = globe.LastTransform;
                    globe.Dispose();
                }
                globes[body] = globe = replacement;
            }

            Material[] materials = sampleTexture ? original.sharedMaterials : null;
            if (materials != null)
                SelectSurfaceColor(globe, body, materials, width, settings.blur);

            // Without a created color copy the body is shown with its flat map color instead.
            bool needsFallback = globe.LastColor == null || !globe.LastColor.IsCreated();
            Material replacementSurface = null;
            // Atmospheric bodies with hidden atmospheres take the ring or late surface, which can
            // be null if no such surface was created.
            if (settings.hideAtmospheres && body.atmosphere)
            {
                bool ring = ringHosts.Contains(body) || ringHosts.Contains(body.referenceBody);
                replacementSurface = ring ? ringSystemSurface : lateAtmosphereSurface;
            }
            // Fallback colors need a replacement surface, preferring the unlit flat material over
            // the emissive simple one.
            if (replacementSurface == null && needsFallback) replacementSurface = flatMaterial ?? simpleMaterial;
            if (replacementSurface == null && (settings.simpleSurface || settings.hideAtmospheres))
                replacementSurface = simpleMaterial;
            // Without a color copy and without a replacement surface the body stays unmasked.
            if (needsFallback && replacementSurface == null) return;

            // Keep the original mesh; use the reusable low-poly grid only for flat modes.
            Mesh displayMesh = originalFilter.sharedMesh;
            // The smooth mesh is cached per original mesh; a null entry means it was destroyed, so
            // it is created again.
            if (settings.simpleSurface || needsFallback)
            {
                Mesh smooth;
                if (!smoothMeshes.TryGetValue(displayMesh, out smooth) || smooth == null)
                {
                    smooth = SmoothGlobe.Create(displayMesh);
                    smoothMeshes[displayMesh] = smooth;
                }
                displayMesh = smooth;
            }
            // Assigned only on change to avoid touching the filter every frame.
            if (globe.Filter.sharedMesh != displayMesh) globe.Filter.sharedMesh = displayMesh;

            if (replacementSurface != null)
            {
                ApplySimpleSurface(globe, body, needsFallback, replacementSurface);
            }
            else
            {
                materials = materials ?? original.sharedMaterials;
                if (materials.Length == 0) return;
                // The materials count as changed when a replacement surface was active or the
                // material list differs, and in that case the old property block is cleared before
                // they are assigned.
                bool materialChanged = globe.Surface != null || !SameMaterials(globe.Materials, materials);
                if (materialChanged)
                {
                    globe.Surface = null;
                    globe.Materials = materials;
                    globe.Renderer.SetPropertyBlock(null);
                    globe.Renderer.sharedMaterials = materials;
                }
                // Without sampling, an unchanged material set keeps the block it already has.
                if (sampleTexture || materialChanged)
                    ApplyOriginalSurface(globe, materials, width, settings.blur, sampleTexture);
            }
            globe.Present();
        }

        /// <summary>
        /// Finds a color source in order: the cloud color texture from atmospheres, then the
        /// Parallax scaled material, then each non-overlay material's color properties. The search
        /// stops at the first source TrySurfaceColor does not reject.
        /// </summary>
        private void SelectSurfaceColor(Globe globe, CelestialBody body, Material[] materials, int width, bool blur)
        {
            bool success = TrySurfaceColor(globe, atmospheres.GetCloudColor(body), Vector2.one, Vector2.zero, width, blur);
            // The Parallax material is looked up only when the cloud color was rejected.
            Material parallax = success ? null : GetParallaxSurface(body);
            if (parallax != null && parallax.HasProperty(colorProperties[0]))
            {
                int color = colorProperties[0];
                success = TrySurfaceColor(
                    globe, parallax.GetTexture(color),
                    parallax.GetTextureScale(color), parallax.GetTextureOffset(color),
                    width, blur);
            }
            for (int material = 0; material < materials.Length && !success; material++)
            {
                Material candidate = materials[material];
                if (candidate == null || IsOverlay(candidate)) continue;
                // Read the per-material property block, falling back to the renderer-wide block.
                globe.Original.GetPropertyBlock(block, material);
                if (block.isEmpty) globe.Original.GetPropertyBlock(block);
                foreach (int color in colorProperties)
                {
                    Texture source = ReadTexture(candidate, color);
                    // ReadTexture prefers the texture in the block just loaded from the original
                    // renderer over the material's own texture.
                    if (IsColorMap(source) && TrySurfaceColor(
                        globe, source,
                        candidate.GetTextureScale(color), candidate.GetTextureOffset(color),
                        width, blur))
                    {
                        success = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Puts a single replacement material on the proxy and binds either the accepted color copy
        /// or a one-pixel fallback color to its main texture through the renderer-wide property
        /// block.
        /// </summary>
        private void ApplySimpleSurface(Globe globe, CelestialBody body, bool fallback, Material material)
        {
            if (globe.Surface != material)
            {
                globe.Renderer.sharedMaterials = new[] { material };
                // Clears any per-material block left at index 0 by the original-material path;
                // AppliedColor is reset so the block below is always written after a material
                // switch.
                globe.Renderer.SetPropertyBlock(null, 0);
                globe.Surface = material;
                globe.AppliedColor = null;
            }

            Color mapColor = Color.white;
            if (fallback)
            {
                mapColor = GetBodyMapColor(body);
                if (globe.Fallback == null || globe.FallbackColor != mapColor)
                {
                    if (globe.Fallback != null) UnityEngine.Object.Destroy(globe.Fallback);
                    globe.Fallback = CreateBodyColor(body, mapColor);
                    globe.FallbackColor = mapColor;
                }
            }
            // The fallback texture is one pixel, so it always uses the identity transform.
            Texture color = fallback ? (Texture)globe.Fallback : globe.LastColor;
            Vector4 transform = fallback ? new Vector4(1, 1, 0, 0) : globe.LastTransform;
            if (globe.AppliedColor == color && globe.AppliedTransform == transform) return;

            block.Clear();
            block.SetTexture(mainTexture, color);
            block.SetVector(mainTextureTransform, transform);
            // The simple material also gets the color as its emission map, so the surface stays
            // lit on its night side with the emission color set in CreateSimpleMaterial.
            if (material == simpleMaterial && emissionTexture != 0) block.SetTexture(emissionTexture, color);
            globe.Renderer.SetPropertyBlock(block);
            globe.AppliedColor = color;
            globe.AppliedTransform = transform;
        }

        /// <summary>
        /// Reads the scaled material from the optional Parallax on-demand component by reflection,
        /// returning null when the type or component is absent.
        /// </summary>
        private static Material GetParallaxSurface(CelestialBody body)
        {
            Type component = VisualModApi.FindType(
                "ParallaxContinued", "Parallax.Scaled_System.ScaledOnDemandComponent");
            Component onDemand = component == null ? null : body.scaledBody.GetComponent(component);
            if (onDemand == null) return null;

            return VisualModApi.Read(VisualModApi.Read(onDemand, "scaledBody"), "scaledMaterial") as Material;
        }

        /// <summary>
        /// True means the search can stop: a copy was accepted, its check is still pending, or the
        /// pending limit was reached for a texture not yet copied. False means this source is
        /// rejected and the caller tries the next one.
        /// </summary>
        private bool TrySurfaceColor(Globe globe, Texture source, Vector2 scale, Vector2 offset,
            int width, bool blur)
        {
            if (!IsColorMap(source)) return false;

            Tuple<Texture, int, bool> failureKey = Tuple.Create(source, width, blur);
            // A source that once failed to copy at this width and blur is skipped until
            // ClearTextureCopies empties the set.
            if (failedColorCopies.Contains(failureKey)) return false;

            // Limit how many new copies wait for a readback at the same time.
            if (pendingColorChecks >= MaxPendingColorChecks &&
                !textures.ContainsKey(Tuple.Create(source, width, blur, true)))
                return true;

            RenderTexture copy;
            try { copy = GetCopy(source, width, blur, true); }
            catch (Exception)
            {
                // Remember textures that cannot be copied so they are not retried every frame.
                failedColorCopies.Add(failureKey);
                return false;
            }
            ColorCheck check;
            // A copy without an entry is either new or was made earlier by ReplaceTextures, which
            // uses the same cache key.
            if (!colorChecks.TryGetValue(copy, out check))
            {
                // Without async readback the copy is accepted without checking its brightness.
                if (!SystemInfo.supportsAsyncGPUReadback)
                    check = ColorCheck.Usable;
                else
                {
                    // Checked again here because the first limit lets through copies that already
                    // exist in the cache but were never checked.
                    if (pendingColorChecks >= MaxPendingColorChecks) return true;
                    check = ColorCheck.Pending;
                    colorChecks.Add(copy, check);
                    pendingColorChecks++;
                    try
                    {
                        const int mipIndex = 0;
                        AsyncGPUReadback.Request(copy, mipIndex, TextureFormat.RGBA32,
                            request => FinishColorCheck(copy, request));
                    }
                    catch (Exception)
                    {
                        // Readback can fail on some drivers or graphics APIs.
                        pendingColorChecks--;
                        check = ColorCheck.Unusable;
                    }
                }
                // Overwrites the Pending entry with Unusable when the request threw, and records
                // Usable for the no-readback case.
                colorChecks[copy] = check;
            }
            if (check == ColorCheck.Unusable) return false;
            // A pending check returns true but leaves LastColor unchanged, so the globe keeps its
            // previous copy or fallback until a later frame sees the result.
            if (check == ColorCheck.Usable)
            {
                globe.LastColor = copy;
                globe.LastTransform = new Vector4(scale.x, scale.y, offset.x, offset.y);
            }
            return true;
        }

        /// <summary>
        /// Readback callback. It marks the copy Usable or Unusable, or destroys it when ReleaseCopy
        /// removed its entry while the readback was in flight.
        /// </summary>
        private void FinishColorCheck(RenderTexture copy, AsyncGPUReadbackRequest request)
        {
            pendingColorChecks--;
            if (!colorChecks.ContainsKey(copy))
            {
                // The copy may have been cleared or replaced while readback was
                // pending. Do not resurrect or mutate the cache entry now.
                if (copy != null) UnityEngine.Object.Destroy(copy);
                return;
            }
            if (request.hasError)
            {
                colorChecks[copy] = ColorCheck.Unusable;
                return;
            }

            // A copy is usable when at least 1/32 of its pixels are not nearly black.
            NativeArray<Color32> pixels = request.GetData<Color32>();
            // For example, a 256 by 128 copy has 32768 pixels and needs 1024 of them with some
            // channel at 8 or more; any single-pixel copy needs just one.
            int desired = Math.Max(1, pixels.Length / 32);
            const int dark = 8;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 pixel = pixels[i];
                if ((pixel.r >= dark || pixel.g >= dark || pixel.b >= dark) && --desired == 0)
                {
                    colorChecks[copy] = ColorCheck.Usable;
                    return;
                }
            }
            colorChecks[copy] = ColorCheck.Unusable;
        }

        /// <summary>
        /// Unless its readback is pending, the copy is destroyed as soon as it is released; either
        /// way its check entry is removed so the callback can tell that it was released.
        /// </summary>
        private void ReleaseCopy(RenderTexture copy)
        {
            if (copy == null) return;
            ColorCheck check;
            bool readbackPending = colorChecks.TryGetValue(copy, out check) &&
                check == ColorCheck.Pending;
            colorChecks.Remove(copy);

            // A copy with a pending readback is destroyed by its completion callback instead.
            if (!readbackPending) UnityEngine.Object.Destroy(copy);
        }

        /// <summary>
        /// Vertex-lit surface with black specular and faint emission. Queue 4010 draws after
        /// Unity's Overlay queue (4000), and UpdateRingHosts uses 2000 for the ring variant;
        /// returns null if the shader is unavailable.
        /// </summary>
        private static Material CreateAtmosphereSurface(int renderQueue)
        {
            Material material = TryMaterial("Legacy Shaders/VertexLit");
            if (material != null)
            {
                material.renderQueue = renderQueue;
                material.SetOverrideTag("IgnoreProjector", "True");
                material.SetColor("_SpecColor", Color.black);
                material.SetColor("_Emission", new Color(.035f, .035f, .035f));
            }
            return material;
        }

        /// <summary>
        /// Tries an emissive Standard material, then KSP's emissive diffuse, then unlit or diffuse
        /// shaders. emissionTexture is left as the chosen shader's emission texture ID, or zero
        /// when it has none, which ApplySimpleSurface checks.
        /// </summary>
        private Material CreateSimpleMaterial()
        {
            emissionTexture = 0;
            Color emission = new Color(.2f, .2f, .2f);

            Material standard = TryMaterial("Standard");
            if (standard != null)
            {
                emissionTexture = Shader.PropertyToID("_EmissionMap");
                int emissionColor = Shader.PropertyToID("_EmissionColor");
                if (standard.HasProperty(emissionTexture) && standard.HasProperty(emissionColor))
                {
                    standard.EnableKeyword("_EMISSION");
                    standard.SetColor(emissionColor, emission);
                    standard.SetFloat("_Glossiness", 0f);
                    return standard;
                }
                UnityEngine.Object.Destroy(standard);
                emissionTexture = 0;
            }

            Material emissive = TryMaterial("KSP/Emissive/Diffuse");
            if (emissive != null)
            {
                emissionTexture = Shader.PropertyToID("_Emissive");
                int emissiveColor = Shader.PropertyToID("_EmissiveColor");
                if (emissive.HasProperty(emissionTexture) && emissive.HasProperty(emissiveColor))
                {
                    emissive.SetColor(emissiveColor, emission);
                    return emissive;
                }
                UnityEngine.Object.Destroy(emissive);
                emissionTexture = 0;
            }

            return TryMaterial("KSP/Unlit") ?? TryMaterial("Unlit/Texture") ??
                TryMaterial("Legacy Shaders/Diffuse");
        }

        /// <summary>
        /// Returns null when the shader is missing or unsupported on this GPU; the material is
        /// hidden from saving and tinted white where it has a _Color.
        /// </summary>
        private static Material TryMaterial(string shaderName)
        {
            Shader shader = Shader.Find(shaderName);
            if (shader == null || !shader.isSupported) return null;
            Material material = new Material(shader) { name = "Out of focus Surface" };
            material.hideFlags = HideFlags.HideAndDontSave;
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            return material;
        }

        /// <summary>
        /// Shader names of overlay effects whose textures are not surface color; a material without
        /// a shader counts as not an overlay.
        /// </summary>
        private static bool IsOverlay(Material material)
        {
            string name = material.shader == null ? "" : material.shader.name;
            return name.StartsWith("Scatterer/", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("EVE/", StringComparison.OrdinalIgnoreCase) ||
                name.IndexOf("Eclipse", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Uses the orbit color, or gray without an orbit driver, and prefers the renderer's node
        /// color unless it is entirely zero.
        /// </summary>
        private static Color GetBodyMapColor(CelestialBody body)
        {
            OrbitDriver driver = body.orbitDriver;
            Color color = driver != null ? driver.orbitColor : Color.gray;

            // Prefer the orbit renderer's node color when it is set.
            if (driver != null && driver.Renderer != null)
            {
                Color nodeColor = driver.Renderer.nodeColor;
                if (nodeColor.a != 0 || nodeColor.maxColorComponent != 0) color = nodeColor;
            }
            return ReadableFallbackColor(color);
        }

        private static Color ReadableFallbackColor(Color color)
        {
            // Lighten dark colors so the fallback stays visible on the dark map.
            float luminance = .2126f * color.r + .7152f * color.g + .0722f * color.b;
            // Mixing toward white by t = (0.18 - L) / (1 - L) raises luminance to exactly 0.18.
            // For pure blue, L = 0.0722 and t is about 0.116, giving roughly (0.116, 0.116, 1).
            if (luminance < .18f)
                color = Color.Lerp(color, Color.white, (.18f - luminance) / (1f - luminance));
            color.a = 1f;
            return color;
        }

        private static Texture2D CreateBodyColor(CelestialBody body, Color color)
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.name = "Out of focus " + body.bodyName + " fallback color";
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixel(0, 0, color);
            // Uploads without mipmaps and frees the CPU copy, since the texture is never read
            // back.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Writes a downsampled copy into the shared block for each 2D texture larger than the copy
        /// size. With width 256, only textures wider than 256 or taller than 128 are replaced, and
        /// smaller ones keep the value already in the block.
        /// </summary>
        private void ReplaceTextures(Material material, int[] properties, int width,
            bool blur, bool color)
        {
            foreach (int property in properties)
            {
                Texture source = ReadTexture(material, property);
                if (source != null && source.dimension == TextureDimension.Tex2D &&
                    (source.width > width || source.height > Math.Max(2, width / 2)))
                    block.SetTexture(property, GetCopy(source, width, blur, color));
            }
        }

        /// <summary>
        /// Builds a per-material block for the proxy from the original's block. While sampling,
        /// large textures are swapped for downsampled copies. Otherwise every color property gets
        /// LastColor, normal maps get a flat normal texture and the other detail maps get black.
        /// </summary>
        private void ApplyOriginalSurface(Globe globe, Material[] materials, int width,
            bool blur, bool sampleTexture)
        {
            for (int material = 0; material < materials.Length; material++)
            {
                Material candidate = materials[material];
                if (candidate == null) continue;

                globe.Original.GetPropertyBlock(block, material);
                if (block.isEmpty) globe.Original.GetPropertyBlock(block);
                if (sampleTexture)
                {
                    ReplaceTextures(candidate, colorProperties, width, blur, true);
                    ReplaceTextures(candidate, detailProperties, width, blur, false);
                }
                else
                {
                    foreach (int property in colorProperties)
                        if (candidate.HasProperty(property)) block.SetTexture(property, globe.LastColor);
                    foreach (int property in detailProperties)
                        if (candidate.HasProperty(property)) block.SetTexture(property,
                            property == detailProperties[0] || property == detailProperties[1] ||
                            property == detailProperties[2] ?
                            Texture2D.normalTexture : Texture2D.blackTexture);
                }
                globe.Renderer.SetPropertyBlock(block, material);
            }
        }

        /// <summary>
        /// Compares by reference and element by element; a null first list always counts as
        /// different.
        /// </summary>
        private static bool SameMaterials(Material[] first, Material[] second)
        {
            if (first == null || first.Length != second.Length) return false;
            for (int index = 0; index < first.Length; index++)
                if (first[index] != second[index]) return false;
            return true;
        }

        /// <summary>
        /// Returns null when the material lacks the property, so the block is never read for it.
        /// </summary>
        private Texture ReadTexture(Material material, int property)
        {
            if (!material.HasProperty(property)) return null;
            Texture source = block.GetTexture(property);
            return source != null ? source : material.GetTexture(property);
        }

        /// <summary>
        /// Accepts 2D textures larger than 4 by 2 pixels. Textures that are not Texture2D, such as
        /// render textures, pass without a format check.
        /// </summary>
        internal static bool IsColorMap(Texture source)
        {
            if (source == null) return false;
            if (source.dimension != TextureDimension.Tex2D || source.width <= 4 ||
                source.height <= 2) return false;
            Texture2D texture = source as Texture2D;
            if (texture == null) return true;
            string format = texture.format.ToString();

            // Single-channel and two-channel formats hold non-color data.
            return format != "Alpha8" && format != "R8" && format != "R16" && format != "RHalf" &&
                format != "RFloat" && format != "BC4" && format != "BC5";
        }

        /// <summary>
        /// Reuses a cached copy unless it is missing, destroyed or lost its GPU contents, in which
        /// case the stale one is released and a new copy is made.
        /// </summary>
        private RenderTexture GetCopy(Texture source, int width, bool blur, bool color)
        {
            Tuple<Texture, int, bool, bool> key = Tuple.Create(source, width, blur, color);
            RenderTexture copy;
            if (!textures.TryGetValue(key, out copy) || copy == null || !copy.IsCreated())
            {
                ReleaseCopy(copy);
                copy = Downsample(source, width, blur, color ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
                textures[key] = copy;
            }
            return copy;
        }

        /// <summary>
        /// Copies source into a new render texture of at most width by half width, going through a
        /// temporary intermediate texture. Failures destroy the new texture and rethrow, and the
        /// active render target, the sRGB write state and the temporary are restored on every path.
        /// </summary>
        private static RenderTexture Downsample(Texture source, int width, bool blur,
            RenderTextureReadWrite colorSpace)
        {
            // For example, width 256 on a 2048 by 1024 source gives 256 by 128, while a 128 by 64
            // source keeps its own size.
            RenderTexture texture = new RenderTexture(Math.Min(width, source.width),
                Math.Min(Math.Max(2, width / 2), source.height), 0, RenderTextureFormat.ARGB32, colorSpace);
            texture.name = "Out of focus " + source.name;
            texture.filterMode = blur ? FilterMode.Bilinear : FilterMode.Point;
            texture.wrapModeU = source.wrapModeU;
            texture.wrapModeV = source.wrapModeV;
            texture.hideFlags = HideFlags.HideAndDontSave;

            RenderTexture previous = RenderTexture.active;
            bool previousSrgbWrite = GL.sRGBWrite;
            RenderTexture half = null;
            try
            {
                if (!texture.Create()) throw new InvalidOperationException("Could not create a downsampled texture.");

                // With blur, the intermediate is three quarters of the target, 192 by 96 for a 256
                // by 128 copy, and bilinear upscaling softens it. Without blur it is double size,
                // 512 by 256, and the point filter on the result keeps the pixels sharp on the
                // globe.
                int halfWidth = blur ? Math.Max(2, texture.width * 3 / 4) : texture.width * 2;
                int halfHeight = blur ? Math.Max(2, texture.height * 3 / 4) : texture.height * 2;
                half = RenderTexture.GetTemporary(halfWidth, halfHeight, 0, RenderTextureFormat.ARGB32,
                    colorSpace);
                half.filterMode = FilterMode.Bilinear;
                half.wrapModeU = source.wrapModeU;
                half.wrapModeV = source.wrapModeV;

                // sRGB writes are enabled per blit only for sRGB targets in a linear color space
                // project, so colors are encoded correctly on the way in.
                GL.sRGBWrite = half.sRGB && QualitySettings.activeColorSpace == ColorSpace.Linear;
                Graphics.Blit(source, half);
                GL.sRGBWrite = texture.sRGB && QualitySettings.activeColorSpace == ColorSpace.Linear;
                Graphics.Blit(half, texture);
                return texture;
            }
            catch
            {
                UnityEngine.Object.Destroy(texture);
                throw;
            }
            finally
            {
                GL.sRGBWrite = previousSrgbWrite;
                RenderTexture.active = previous;
                if (half != null) RenderTexture.ReleaseTemporary(half);
            }
        }
    }
}
