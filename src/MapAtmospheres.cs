/*
 * Finds the atmosphere, scattering and cloud renderers that belong to hidden celestial bodies,
 * hides them, and can undo exactly what it changed. Prepare rebuilds the target sets from the
 * stock scaled-space atmospheres and from visual-mod types read by reflection through
 * VisualModApi. Hide then turns renderers off and disables hook behaviours, recording only those
 * it actually switched. UpdateCloudRegistry and UpdateScaledBody extend the same sets between full
 * rebuilds, and Restore or Clear undo the recorded changes. Cloud shadow materials, raymarched
 * volumes and per-body cloud colour textures are gathered during the same scans and handed to
 * callers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AlleTra {
    internal sealed class MapAtmospheres {
        /// <summary>
        /// These are live sets that Prepare and UpdateCloudRegistry empty and refill, not
        /// snapshots.
        /// </summary>
        public HashSet<Material> CloudShadows { get { return cloudShadows; } }
        public HashSet<object> RaymarchedVolumes { get { return raymarchedVolumes; } }

        /// <summary>
        /// Renderers to switch off on the next Hide. Prepare rebuilds this set, while
        /// UpdateCloudRegistry only drops destroyed entries from it.
        /// </summary>
        readonly HashSet<Renderer> renderers = new HashSet<Renderer>();
        /// <summary>
        /// Holds the scaled-space globe object of every prepared body. AddRenderer rejects any
        /// renderer sitting on one, so the planet itself stays visible even when a search walks its
        /// children.
        /// </summary>
        readonly HashSet<GameObject> globeRoots = new HashSet<GameObject>();
        readonly HashSet<Behaviour> renderHooks = new HashSet<Behaviour>();
        /// <summary>
        /// Holds only what Hide itself switched off, so Restore never turns on something that was
        /// already off beforehand.
        /// </summary>
        readonly HashSet<Renderer> changedRenderers = new HashSet<Renderer>();
        readonly HashSet<Behaviour> changedHooks = new HashSet<Behaviour>();
        readonly HashSet<Material> cloudShadows = new HashSet<Material>();
        readonly HashSet<object> raymarchedVolumes = new HashSet<object>();
        /// <summary>
        /// Maps each body to its cloud colour texture. A body listed in explicitCloudColors got its
        /// entry from a volume colour map, and a fallback main texture must not overwrite it.
        /// </summary>
        readonly Dictionary<CelestialBody, Texture> cloudColors = new Dictionary<CelestialBody, Texture>();
        readonly HashSet<CelestialBody> explicitCloudColors = new HashSet<CelestialBody>();
        /// <summary>
        /// CloudCount resolves this static list field once. It stays null when the manager type or
        /// field is absent, which turns off every registry-based lookup.
        /// </summary>
        FieldInfo cloudRegistry;
        bool checkedRegistry;
        /// <summary>
        /// Registry size at the last scan, which UpdateCloudRegistry compares against.
        /// </summary>
        int cloudCount;
        /// <summary>
        /// Limits warnings to one per instance and is never reset, so later failures are silent.
        /// </summary>
        bool loggedFailure;

        public Texture GetCloudColor(CelestialBody body) {
            Texture found;
            // The Unity null check makes a destroyed cached texture fall through to a rescan, which
            // may replace it once it is forgotten.
            if (cloudColors.TryGetValue(body, out found) && found) return found;
            cloudColors.Remove(body);
            explicitCloudColors.Remove(body);
            // Only bodies with an atmosphere and no solid surface get a cloud colour. Without the
            // registry there is nothing to scan.
            if (!body.atmosphere || body.hasSolidSurface || cloudRegistry == null) return null;
            IEnumerable clouds = cloudRegistry.GetValue(null) as IEnumerable;
            if (clouds != null) foreach (Component layer in clouds) {
                if (!layer || (VisualModApi.Read(layer, "celestialBody") as CelestialBody) != body)
                    continue;
                object raymarched = VisualModApi.Read(layer, "layerRaymarchedVolumeV5")
                    ?? VisualModApi.Read(layer, "layerRaymarchedVolume");
                CollectCloudColor(body, layer, raymarched);
                // An explicit colour map ends the scan at once, while a fallback main texture
                // keeps the loop looking through later layers for an explicit map.
                if (explicitCloudColors.Contains(body) && cloudColors.TryGetValue(body, out found)) return found;
            }
            // The result is either a fallback texture from some layer or null when no layer gave a
            // usable colour.
            cloudColors.TryGetValue(body, out found);
            return found;
        }

        public void Prepare(List<CelestialBody> bodies, Func<CelestialBody, bool> hidden, bool hideAtmosphere) {
            renderers.Clear();
            renderHooks.Clear();
            cloudShadows.Clear();
            raymarchedVolumes.Clear();
            cloudColors.Clear();
            explicitCloudColors.Clear();
            // Sets a fresh baseline, so UpdateCloudRegistry rescans only after the registry count
            // moves away from this value.
            cloudCount = CloudCount();
            globeRoots.Clear();
            // The globe roots must be filled before any collection step, because AddRenderer
            // checks them.
            foreach (CelestialBody body in bodies)
                if (body && body.scaledBody) globeRoots.Add(body.scaledBody);

            // Stock atmospheres are gathered only when hiding is on, but CollectEve below still
            // gathers cloud colours either way.
            if (hideAtmosphere)
                foreach (CelestialBody body in bodies)
                    if (body && body.scaledBody && hidden(body)) CollectScaledBody(body);
            // Reflection reads may throw when a mod's layout differs. The catch keeps whatever was
            // gathered before the failure, and Hide still runs on it.
            try {
                if (hideAtmosphere) CollectScatterer(hidden);
                CollectEve(hidden, bodies, hideAtmosphere);
            } catch (Exception ex) {
                if (!loggedFailure) {
                    Debug.LogWarning("[Out of focus] Could not read some visual-mod atmospheres: " + ex);
                    loggedFailure = true;
                }
            }

            // Anything hidden last time but not chosen now is switched back on and dropped from
            // the record, and destroyed entries are simply dropped. Targets chosen again stay
            // recorded, so Hide skips them as already off and Restore still covers them.
            changedRenderers.RemoveWhere(renderer => {
                if (renderer && renderers.Contains(renderer)) return false;
                if (renderer) renderer.forceRenderingOff = false;
                return true;
            });
            changedHooks.RemoveWhere(hook => {
                if (hook && renderHooks.Contains(hook)) return false;
                if (hook) hook.enabled = true;
                return true;
            });
            Hide();
        }

        /// <summary>
        /// Meant for polling: it returns at once unless the registry's layer count differs from the
        /// last scan, so only a change in count triggers a rescan.
        /// </summary>
        public void UpdateCloudRegistry(List<CelestialBody> bodies, Func<CelestialBody, bool> hidden, bool hideAtmosphere) {
            int count = CloudCount();
            if (count == cloudCount) return;
            cloudCount = count;
            // Previous targets are kept rather than rebuilt, so stock and Scatterer targets stay
            // hidden. Only destroyed objects, which compare equal to null under Unity's operator,
            // are removed.
            renderers.RemoveWhere(renderer => renderer == null);
            renderHooks.RemoveWhere(hook => hook == null);
            changedRenderers.RemoveWhere(renderer => renderer == null);
            changedHooks.RemoveWhere(hook => hook == null);
            // CollectEve refills these sets wholesale, so clearing them first drops entries left
            // from removed layers.
            cloudShadows.Clear();
            raymarchedVolumes.Clear();
            cloudColors.Clear();
            explicitCloudColors.Clear();
            try {
                CollectEve(hidden, bodies, hideAtmosphere);
                Hide();
            } catch (Exception ex) {
                if (!loggedFailure) {
                    Debug.LogWarning("[Out of focus] Could not refresh EVE cloud layers: " + ex);
                    loggedFailure = true;
                }
            }
        }

        /// <summary>
        /// Adds one body's stock atmosphere renderers without clearing anything. It does not check
        /// the hidden predicate, so that choice rests with the caller.
        /// </summary>
        public void UpdateScaledBody(CelestialBody body) {
            CollectScaledBody(body);
            Hide();
        }

        void CollectScaledBody(CelestialBody body) {
            // The afg renderer is skipped when it sits on the globe object itself.
            if (body.afg && body.afg.gameObject != body.scaledBody)
                AddRenderer(body.afg.GetComponent<Renderer>());
            foreach (AtmosphereFromGround atmosphere in body.scaledBody.GetComponentsInChildren<AtmosphereFromGround>(true))
                if (atmosphere.gameObject != body.scaledBody)
                    AddRenderer(atmosphere.GetComponent<Renderer>());
            // Catches shells not tied to an AtmosphereFromGround by their shader name. One
            // matching material is enough to take the whole renderer.
            foreach (Renderer shell in body.scaledBody.GetComponentsInChildren<Renderer>(true)) {
                if (shell.gameObject == body.scaledBody) continue;
                foreach (Material material in shell.sharedMaterials)
                    if (material && material.shader && IsAtmosphereShader(material.shader.name)) {
                        AddRenderer(shell);
                        break;
                    }
            }
        }

        /// <summary>
        /// Renderers already off and hooks already disabled are left unrecorded, so repeated calls
        /// are harmless and Restore leaves those objects in their own state.
        /// </summary>
        void Hide() {
            foreach (Renderer renderer in renderers)
                if (renderer && !renderer.forceRenderingOff) {
                    changedRenderers.Add(renderer);
                    renderer.forceRenderingOff = true;
                }
            foreach (Behaviour hook in renderHooks)
                if (hook && hook.enabled) {
                    changedHooks.Add(hook);
                    hook.enabled = false;
                }
        }

        /// <summary>
        /// Undoes only the recorded changes and skips destroyed entries. The records are then
        /// emptied, so a second call does nothing.
        /// </summary>
        public void Restore() {
            foreach (Behaviour hook in changedHooks)
                if (hook) hook.enabled = true;
            foreach (Renderer renderer in changedRenderers)
                if (renderer) renderer.forceRenderingOff = false;
            changedHooks.Clear();
            changedRenderers.Clear();
        }

        /// <summary>
        /// The registry field, the lookup flag and cloudCount survive this reset, so the field
        /// search in CloudCount is not repeated.
        /// </summary>
        public void Clear() {
            if (changedRenderers.Count > 0 || changedHooks.Count > 0) Restore();
            renderers.Clear();
            globeRoots.Clear();
            renderHooks.Clear();
            cloudShadows.Clear();
            raymarchedVolumes.Clear();
            cloudColors.Clear();
            explicitCloudColors.Clear();
        }

        int CloudCount() {
            // The type and field are looked up once per instance, even when nothing is found.
            // Walking BaseType with DeclaredOnly takes the field from the first class in the chain
            // that declares it.
            if (!checkedRegistry) {
                checkedRegistry = true;
                Type type = VisualModApi.FindType("Atmosphere", "Atmosphere.CloudsManager");
                for (Type current = type; current != null && cloudRegistry == null; current = current.BaseType)
                    cloudRegistry = current.GetField("ObjectList",
                        VisualModApi.Static | BindingFlags.DeclaredOnly);
            }
            // A field value that is not an IList counts as zero layers.
            IList clouds = cloudRegistry == null ? null : cloudRegistry.GetValue(null) as IList;
            return clouds == null ? 0 : clouds.Count;
        }

        void CollectScatterer(Func<CelestialBody, bool> hidden) {
            Type skyType = VisualModApi.FindType("Scatterer", "Scatterer.SkyNode");
            if (skyType == null) return;
            // FindObjectsOfType returns only active objects, so an inactive sky node is not
            // collected.
            foreach (UnityEngine.Object found in FindSceneObjects(skyType)) {
                Component sky = (Component)found;
                object manager = VisualModApi.Read(sky, "prolandManager");
                CelestialBody body = VisualModApi.Read(manager, "parentCelestialBody") as CelestialBody;
                if (body == null || !hidden(body)) continue;
                AddRenderer(VisualModApi.Read(VisualModApi.Read(sky, "skySphere"), "skySphereMR") as Renderer);
                AddRenderer(VisualModApi.Read(VisualModApi.Read(sky, "scaledScatteringContainer"), "scaledScatteringMR") as Renderer);
                AddRenderer(VisualModApi.Read(VisualModApi.Read(sky, "scaledDepthBufferScatteringContainer"), "scaledDepthScatteringMR") as Renderer);
                AddRenderer(VisualModApi.Read(sky, "stockSkyGameObject") as GameObject);
                object localScattering = VisualModApi.Read(sky, "localScatteringContainer");
                AddHook(VisualModApi.Read(localScattering, "projector") as Behaviour);
                // The screen-space controller is disabled as a hook, and the renderer on its own
                // object is also hidden.
                Behaviour screenSpaceController = VisualModApi.Read(localScattering, "screenSpaceScattering") as Behaviour;
                if (screenSpaceController != null) {
                    AddHook(screenSpaceController);
                    AddRenderer(screenSpaceController.GetComponent<Renderer>());
                }
            }
        }

        void CollectEve(Func<CelestialBody, bool> hidden, List<CelestialBody> bodies, bool hideAtmosphere) {
            Type cloudsType = VisualModApi.FindType("Atmosphere", "Atmosphere.CloudsObject");
            if (cloudsType != null) {
                // The registry is preferred. The scene search is only a fallback for when the
                // registry is unavailable.
                IEnumerable clouds = cloudRegistry == null ? null : cloudRegistry.GetValue(null) as IEnumerable;
                if (clouds == null) clouds = FindSceneObjects(cloudsType);
                foreach (Component layer in clouds) {
                    if (layer == null) continue;
                    CelestialBody body = ReadBody(layer, bodies);
                    if (body == null || !hidden(body)) continue;
                    object layer2D = VisualModApi.Read(layer, "layer2D");
                    // When both fields are set, the V5 volume is used in preference to the older
                    // field.
                    object raymarched = VisualModApi.Read(layer, "layerRaymarchedVolumeV5")
                        ?? VisualModApi.Read(layer, "layerRaymarchedVolume");
                    // Cloud colours are gathered for hidden bodies even when hiding is off, which
                    // is why this step runs before the check.
                    CollectCloudColor(body, layer, raymarched);
                    if (!hideAtmosphere) continue;
                    AddRenderer(VisualModApi.Read(layer2D, "CloudMesh") as GameObject);
                    AddHook(VisualModApi.Read(layer2D, "ScaledShadowProjector") as Behaviour);
                    if (VisualModApi.Read(layer2D, "screenSpaceShadowMaterial") is Material layerShadow) cloudShadows.Add(layerShadow);
                    if (raymarched != null) raymarchedVolumes.Add(raymarched);
                    if (VisualModApi.Read(raymarched, "screenspaceShadowMaterial") is Material raymarchedShadow) cloudShadows.Add(raymarchedShadow);
                    AddRenderer(VisualModApi.Read(raymarched, "volumeMeshrenderer") as Renderer);
                    // Volume holders and translators are taken as whole hierarchies, and each
                    // renderer under them goes through AddRenderer.
                    AddLayers(VisualModApi.Read(raymarched, "volumeHolder") as GameObject);
                    AddLayers(VisualModApi.Read(VisualModApi.Read(VisualModApi.Read(layer, "layerVolume"), "volumeManager"), "translator") as GameObject);
                }
            }
            if (!hideAtmosphere) return;
            Type atmosphereType = VisualModApi.FindType("Atmosphere", "Atmosphere.AtmosphereObject");
            if (atmosphereType != null) foreach (UnityEngine.Object found in FindSceneObjects(atmosphereType)) {
                Component atmosphere = (Component)found;
                CelestialBody body = ReadBody(atmosphere, bodies);
                if (body != null && hidden(body))
                    AddRenderer(VisualModApi.Read(VisualModApi.Read(atmosphere, "atmosphere"), "AtmosphereMesh") as GameObject);
            }
            // Notifiers are also searched on their own, so those not beside a collected renderer
            // are still disabled and their volumes still reported as raymarched.
            Type notifierType = VisualModApi.FindType("Atmosphere", "Atmosphere.DeferredRaymarchedRendererNotifier");
            if (notifierType != null) foreach (UnityEngine.Object found in FindSceneObjects(notifierType)) {
                Behaviour notifier = (Behaviour)found;
                object volume = VisualModApi.Read(notifier, "volume");
                CelestialBody body = VisualModApi.Read(volume, "parentCelestialBody") as CelestialBody;
                if (body != null && hidden(body)) {
                    raymarchedVolumes.Add(volume);
                    AddHook(notifier);
                }
            }
        }

        void CollectCloudColor(CelestialBody body, Component layer, object volume) {
            // For example, an explicit colour map on a body's first layer locks that texture, and
            // a later layer's main texture is ignored. If the first layer has only a main texture,
            // that texture is kept unless a later layer supplies a colour map, which replaces it.
            if (!body.atmosphere || body.hasSolidSurface || explicitCloudColors.Contains(body)) return;
            object colorMap = VisualModApi.Read(volume, "cloudColorMap");
            Texture texture = VisualModApi.Read(colorMap, "textureValue") as Texture;
            if (MapPixelation.IsColorMap(texture)) {
                cloudColors[body] = texture;
                explicitCloudColors.Add(body);
            } else if (!cloudColors.ContainsKey(body)) {
                object settings = VisualModApi.Read(VisualModApi.Read(layer, "settings"), "_MainTex");
                texture = VisualModApi.Read(settings, "textureValue") as Texture;
                if (MapPixelation.IsColorMap(texture)) cloudColors.Add(body, texture);
            }
        }

        static UnityEngine.Object[] FindSceneObjects(Type type) { return UnityEngine.Object.FindObjectsOfType(type); }

        /// <summary>
        /// A direct, live reference wins. Otherwise a non-empty name is matched against bodyName in
        /// the given list, and the first match is returned.
        /// </summary>
        static CelestialBody ReadBody(Component layer, List<CelestialBody> bodies) {
            if (VisualModApi.Read(layer, "celestialBody") is CelestialBody direct && direct) return direct;
            if (VisualModApi.Read(layer, "body") is string name && !string.IsNullOrEmpty(name))
                foreach (CelestialBody body in bodies)
                    if (body && body.bodyName == name) return body;
            return null;
        }

        void AddLayers(GameObject root) {
            if (!root) return;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) AddRenderer(renderer);
        }

        void AddRenderer(GameObject root) { if (root) AddRenderer(root.GetComponent<Renderer>()); }

        void AddRenderer(Renderer renderer) {
            // The result of HashSet.Add doubles as the duplicate check, so each renderer's
            // components are scanned once per rebuild.
            if (renderer == null || globeRoots.Contains(renderer.gameObject) || !renderers.Add(renderer)) return;
            foreach (MonoBehaviour behaviour in renderer.GetComponents<MonoBehaviour>()) {
                if (behaviour == null) continue;
                // These behaviours are matched by full type name, so they need no compile-time
                // reference. They are disabled together with the renderer they sit beside.
                switch (behaviour.GetType().FullName) {
                    case "Atmosphere.DeferredRaymarchedRendererNotifier":
                    case "Atmosphere.DeferredRendererNotifier":
                    case "Scatterer.ScaledDepthBufferScatteringScreenCopy":
                    case "Scatterer.ScaledScatteringScreenCopy":
                        AddHook(behaviour);
                        break;
                }
            }
        }

        void AddHook(Behaviour hook) { if (hook) renderHooks.Add(hook); }

        /// <summary>
        /// All tests are case-insensitive prefix checks. Under the Scatterer/ prefix the name must
        /// also contain Scattering or SkySphere, so a Scatterer/ shader with neither word is not
        /// treated as an atmosphere.
        /// </summary>
        static bool IsAtmosphereShader(string name) {
            return name.StartsWith("EVE/Cloud", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("EVE/Atmosphere", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("KSP/Atmosphere", StringComparison.OrdinalIgnoreCase)
                || (name.StartsWith("Scatterer/", StringComparison.OrdinalIgnoreCase)
                    && (name.IndexOf("Scattering", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("SkySphere", StringComparison.OrdinalIgnoreCase) >= 0));
        }
    }
}
