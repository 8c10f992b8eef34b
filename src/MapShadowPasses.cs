/*
 * Temporarily removes hidden bodies' entries from another mod's renderer lists and material lists,
 * then puts them back. UpdateParallax first undoes its previous removal, then strips the
 * index-aligned body, scaled-body and mesh entries of hidden bodies, recording each removed index
 * and the surviving order; ReconcileParallax re-runs it when the published lists or their contents
 * drift. PrepareEve is called per camera: it trims Atmosphere's raymarched cloud queue and hands a
 * reduced cloud-shadow material list to the shadow renderer through an EvePass cached for that
 * camera. Foreign types, fields and methods are reached by reflection, and a missing one makes
 * that step return early. Clear restores the Parallax lists and every camera's shadow materials.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlleTra
{
	// Filters shadow and cloud contributions that the Parallax and Atmosphere add-ons render
	// for whole bodies. Both paths compare exact references and put back only what they removed.
	internal sealed class MapShadowPasses
	{
		// Parallax publishes parallel body, scaled-space body, and mesh renderer lists. Removing
		// all entries derived from the same orbital body preserves the meaning of the remaining
		// local volumetric shadows.
		private readonly List<ShadowEntry> removed = new List<ShadowEntry>();
		/// <summary>
		/// Retained entries in their surviving order; comparing the live lists against them tells
		/// whether the filtered state is still intact.
		/// </summary>
		private readonly List<ShadowEntry> retained = new List<ShadowEntry>();
		/// <summary>
		/// Renderer and list objects captured by the last filter; all four are set together here
		/// and cleared together by RestoreParallax.
		/// </summary>
		private MonoBehaviour parallaxRenderer;
		private IList celestialBodies;
		private IList scaledBodies;
		private IList meshRenderers;
		/// <summary>
		/// Each of these flags lets a message be logged once, so a condition repeating every frame
		/// writes a single line.
		/// </summary>
		private bool loggedParallaxActive;
		private bool loggedParallaxFailure;
		private bool loggedEveFailure;

		public void UpdateParallax(HashSet<CelestialBody> hidden)
		{
			// Undoing the previous removal first means every call filters from the full lists, so
			// a body that is no longer hidden comes back, and an empty set just restores.
			RestoreParallax();
			if (hidden.Count == 0)
				return;

			MonoBehaviour renderer = GetParallaxRenderer();
			// Nothing is filtered unless the renderer is active and has built its shadow command
			// buffer.
			if (renderer == null || !renderer.isActiveAndEnabled ||
				VisualModApi.Read(renderer, "shadowCommandBuffer") as CommandBuffer == null)
			{
				return;
			}

			IList bodies = VisualModApi.Read(renderer, "celestialBodies") as IList;
			IList scaled = VisualModApi.Read(renderer, "scaledBodies") as IList;
			IList meshes = VisualModApi.Read(renderer, "meshRenderers") as IList;
			// All three lists must accept RemoveAt and Insert and stay index-aligned; with
			// differing counts, entry i would not describe one body, so filtering is skipped.
			if (!CanFilter(bodies) || !CanFilter(scaled) || !CanFilter(meshes) ||
				bodies.Count != scaled.Count || bodies.Count != meshes.Count)
			{
				return;
			}

			parallaxRenderer = renderer;
			celestialBodies = bodies;
			scaledBodies = scaled;
			meshRenderers = meshes;
			try
			{
				// Partitions in ascending index order, so both removed and retained end up sorted
				// by original index; a null or non-CelestialBody entry is always retained.
				for (int i = 0; i < bodies.Count; i++)
				{
					CelestialBody body = bodies[i] as CelestialBody;
					ShadowEntry entry = new ShadowEntry(i, body, scaled[i], meshes[i]);
					if (body != null && hidden.Contains(body))
						removed.Add(entry);
					else
						retained.Add(entry);
				}
				// Removes from the highest index down so lower recorded indices stay valid; with
				// removed indices 1 and 3 of five entries, deleting 3 then 1 leaves entries 0, 2
				// and 4.
				for (int i = removed.Count - 1; i >= 0; i--)
				{
					int index = removed[i].Index;
					bodies.RemoveAt(index);
					scaled.RemoveAt(index);
					meshes.RemoveAt(index);
				}
				if (removed.Count != 0 && !loggedParallaxActive)
				{
					Debug.Log("[Out of focus] Parallax scaled shadow filter active.");
					loggedParallaxActive = true;
				}
			}
			catch (Exception ex)
			{
				// RestoreParallax reinserts only if the lists still hold exactly the retained
				// entries; otherwise it just drops the snapshot.
				RestoreParallax();
				if (!loggedParallaxFailure)
				{
					Debug.LogWarning("[Out of focus] Could not filter Parallax scaled shadows: " + ex);
					loggedParallaxFailure = true;
				}
			}
		}

		// Parallax may assign fresh lists or replace its renderer. When the published lists no
		// longer match the filtered snapshot, filter again.
		public void ReconcileParallax(HashSet<CelestialBody> hidden)
		{
			// With nothing hidden this returns without touching any current filter; restoring
			// happens through UpdateParallax or Clear.
			if (hidden.Count == 0)
				return;
			MonoBehaviour renderer = GetParallaxRenderer();
			// && binds tighter than ||, so a change of renderer, including to or from null, always
			// refilters, while list replacement or content drift is checked only for a live
			// renderer; when nothing was filtered parallaxRenderer is null, so any live renderer
			// triggers a new attempt.
			if (renderer != parallaxRenderer || renderer != null &&
				(!ReferenceEquals(celestialBodies, VisualModApi.Read(renderer, "celestialBodies")) ||
				!ReferenceEquals(scaledBodies, VisualModApi.Read(renderer, "scaledBodies")) ||
				!ReferenceEquals(meshRenderers, VisualModApi.Read(renderer, "meshRenderers")) ||
				!RetainedListsMatch()))
			{
				UpdateParallax(hidden);
			}
		}

		private static MonoBehaviour GetParallaxRenderer()
		{
			// Reads the static Instance field of the Parallax shadow renderer; null when the
			// assembly, type, field or instance is absent.
			Type type = VisualModApi.FindType(
				"ParallaxContinued", "Parallax.Scaled_System.RaymarchedShadowsRenderer");
			FieldInfo field = type == null ? null : type.GetField("Instance",
				VisualModApi.Static);
			return field == null ? null : field.GetValue(null) as MonoBehaviour;
		}

		private static bool CanFilter(IList list)
		{
			// Arrays report IsFixedSize and read-only lists reject edits; either would make
			// RemoveAt or Insert throw.
			return list != null && !list.IsReadOnly && !list.IsFixedSize;
		}

		private void RestoreParallax()
		{
			// Entries go back only while the renderer, enabled or not, still publishes the same list
			// objects holding exactly the retained entries; otherwise the recorded indices would land
			// in the wrong place.
			if (removed.Count != 0 && parallaxRenderer != null &&
				ReferenceEquals(celestialBodies, VisualModApi.Read(parallaxRenderer, "celestialBodies")) &&
				ReferenceEquals(scaledBodies, VisualModApi.Read(parallaxRenderer, "scaledBodies")) &&
				ReferenceEquals(meshRenderers, VisualModApi.Read(parallaxRenderer, "meshRenderers")) &&
				RetainedListsMatch())
			{
				// Ascending order restores each original index.
				foreach (ShadowEntry entry in removed)
				{
					// Inserting at a recorded index shifts later retained entries up: retained 0,
					// 2, 4 becomes 0, 1, 2, 4 after inserting at 1, then 0, 1, 2, 3, 4 after
					// inserting at 3.
					celestialBodies.Insert(entry.Index, entry.Body);
					scaledBodies.Insert(entry.Index, entry.ScaledBody);
					meshRenderers.Insert(entry.Index, entry.MeshRenderer);
				}
			}
			// The snapshot is cleared whether or not the reinsert ran, leaving the instance ready
			// for a fresh filter.
			removed.Clear();
			retained.Clear();
			parallaxRenderer = null;
			celestialBodies = null;
			scaledBodies = null;
			meshRenderers = null;
		}

		private bool RetainedListsMatch()
		{
			// Counts are compared first, so any added or missing entry fails the check before the
			// per-index comparison.
			if (celestialBodies.Count != retained.Count ||
				scaledBodies.Count != retained.Count ||
				meshRenderers.Count != retained.Count)
			{
				return false;
			}
			for (int i = 0; i < retained.Count; i++)
			{
				ShadowEntry entry = retained[i];
				// Reference identity rather than Equals, so an equal-looking replacement object
				// still counts as drift.
				if (!ReferenceEquals(celestialBodies[i], entry.Body) ||
					!ReferenceEquals(scaledBodies[i], entry.ScaledBody) ||
					!ReferenceEquals(meshRenderers[i], entry.MeshRenderer))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// One row across the three aligned lists plus its original index, enough for
		/// RestoreParallax to reinsert it in place.
		/// </summary>
		private struct ShadowEntry
		{
			public readonly int Index;
			public readonly CelestialBody Body;
			public readonly object ScaledBody;
			public readonly object MeshRenderer;

			public ShadowEntry(
				int index, CelestialBody body, object scaledBody, object meshRenderer)
			{
				Index = index;
				Body = body;
				ScaledBody = scaledBody;
				MeshRenderer = meshRenderer;
			}
		}
		/// <summary>
		/// One shadow pass per camera, kept until that camera's hidden material set is empty or
		/// Clear runs.
		/// </summary>
		private readonly Dictionary<Camera, EvePass> evePasses = new Dictionary<Camera, EvePass>();

		// Filters the Atmosphere cloud volumes and cloud shadows for one camera.
		public void PrepareEve(
			Camera camera, MapAtmospheres atmosphere, HashSet<CelestialBody> hiddenBodies)
		{
			try
			{
				// Volume filtering only removes, so it is skipped with no hidden bodies; shadow
				// filtering always runs because an empty material set is what triggers its
				// restore.
				if (hiddenBodies != null && hiddenBodies.Count != 0)
				{
					FilterRaymarchedQueue(camera, atmosphere.RaymarchedVolumes, hiddenBodies);
				}
				FilterEveShadows(camera, atmosphere.CloudShadows);
			}
			catch (Exception ex)
			{
				LogEveFailure(ex);
			}
		}

	static void FilterRaymarchedQueue(
		Camera camera,
		HashSet<object> hidden,
		HashSet<CelestialBody> hiddenBodies)
	{
		// Atmosphere keeps its raymarched clouds renderers in a static dictionary keyed by camera.
		Type managerType = VisualModApi.FindType(
			"Atmosphere", "Atmosphere.DeferredRaymarchedVolumetricCloudsRenderer");
		FieldInfo byCamera = managerType == null ? null :
			managerType.GetField("CameraToDeferredRaymarchedVolumetricCloudsRenderer",
				VisualModApi.Static);
		IDictionary renderers = byCamera == null ? null : byCamera.GetValue(null) as IDictionary;
		if (renderers == null || !renderers.Contains(camera))
			return;

		// Atmosphere's per-camera component owns the volume queue, the renderingEnabled flag
		// and the screen renderer.
		MonoBehaviour raymarched = renderers[camera] as MonoBehaviour;
		if (raymarched == null)
			return;
		IList volumes = VisualModApi.Read(raymarched, "volumesAdded") as IList;
		IList bounds = VisualModApi.Read(raymarched, "volumesBounds") as IList;
		if (!CanFilter(volumes) || !CanFilter(bounds) || volumes.Count == 0)
			return;
		FieldInfo renderingEnabled = raymarched.GetType().GetField(
			"renderingEnabled", VisualModApi.Instance);
		object screenRenderer = VisualModApi.Read(raymarched, "deferredRaymarchedRendererToScreen");
		// The flag and screen renderer are checked before any queue is touched; the Unity null
		// comparison also rejects a destroyed component.
		if (renderingEnabled == null || renderingEnabled.FieldType != typeof(bool) ||
			!(screenRenderer is MonoBehaviour) || (MonoBehaviour)screenRenderer == null)
		{
			return;
		}
		MethodInfo setScreenRendererActive = screenRenderer.GetType().GetMethod(
			"SetActive",
			VisualModApi.Instance,
			null,
			new Type[] { typeof(bool) },
			null);
		// Short-circuiting means the queues are edited only when SetActive(bool) exists, and
		// rendering is switched off only when filtering removed something and left the queue
		// empty; a partly filtered queue keeps rendering its remaining volumes.
		if (setScreenRendererActive == null ||
			!FilterVolumeEntries(volumes, bounds, hidden, hiddenBodies) || volumes.Count != 0)
		{
			return;
		}
		renderingEnabled.SetValue(raymarched, false);
		setScreenRendererActive.Invoke(screenRenderer, new object[] { false });
	}

	static bool FilterVolumeEntries(
		IList queue, IList bounds, HashSet<object> hidden, HashSet<CelestialBody> hiddenBodies)
	{
		bool changed = false;
		// Walks backwards so RemoveAt does not shift entries still to be visited.
		for (int i = queue.Count - 1; i >= 0; i--)
		{
			if (IsHiddenVolume(queue[i], hidden, hiddenBodies))
			{
				queue.RemoveAt(i);
				changed = true;
			}
		}
		// When the queue was unchanged the bounds list is left alone and false tells the caller
		// not to disable rendering.
		if (!changed)
			return false;
		for (int i = bounds.Count - 1; i >= 0; i--)
		{
			// Each bounds entry is matched through its layer field, using the same hidden test as
			// the queue.
			object bounded = VisualModApi.Read(bounds[i], "layer");
			if (IsHiddenVolume(bounded, hidden, hiddenBodies))
				bounds.RemoveAt(i);
		}
		return true;
	}

	static bool IsHiddenVolume(
		object volume, HashSet<object> hidden, HashSet<CelestialBody> hiddenBodies)
	{
		CelestialBody body = VisualModApi.Read(volume, "parentCelestialBody") as CelestialBody;
		// A volume is hidden when listed directly or when its parentCelestialBody is a hidden
		// body; without that field Read yields null and only the direct test applies.
		return hidden.Contains(volume) || body != null && hiddenBodies.Contains(body);
	}

		private void FilterEveShadows(Camera camera, HashSet<Material> hidden)
		{
			EvePass previous;
			evePasses.TryGetValue(camera, out previous);
			// An empty material set undoes this camera's previous pass and forgets it.
			if (hidden.Count == 0)
			{
				if (previous != null)
				{
					previous.Restore();
					evePasses.Remove(camera);
				}
				return;
			}

			Type managerType = VisualModApi.FindType(
				"Atmosphere", "Atmosphere.ScreenSpaceShadowsManager");
			FieldInfo instanceField = managerType == null ? null : managerType.GetField("instance",
				VisualModApi.Static);
			MonoBehaviour manager = instanceField == null ? null : instanceField.GetValue(null) as MonoBehaviour;
			if (manager == null || !manager.isActiveAndEnabled)
				return;

			IDictionary byCamera = VisualModApi.Read(manager, "cameraToShadowsRenderer") as IDictionary;
			if (byCamera == null || !byCamera.Contains(camera))
				return;

			MonoBehaviour shadows = byCamera[camera] as MonoBehaviour;
			List<Material> clouds = VisualModApi.Read(manager, "cloud2DShadowMaterials") as List<Material>;
			List<Material> eclipses = VisualModApi.Read(manager, "eclipseMaterials") as List<Material>;
			CommandBuffer commands = VisualModApi.Read(
				shadows, "renderingCommandBuffer") as CommandBuffer;
			// Read returns null for a null instance, so a missing shadows renderer is caught here
			// together with the missing fields.
			if (shadows == null || clouds == null || eclipses == null || commands == null)
				return;

			// The UpdateCommandBuffer overload is resolved on the renderer's own type and
			// looked up again only when the renderer or its live buffer changes.
			if (previous == null || !previous.Matches(shadows, commands))
			{
				MethodInfo update = shadows.GetType().GetMethod(
					"UpdateCommandBuffer",
					VisualModApi.Instance,
					null,
					new Type[] { typeof(List<Material>), typeof(List<Material>), typeof(Material) },
					null);
				if (update == null)
					return;
				previous = new EvePass(shadows, update, commands);
				evePasses[camera] = previous;
			}
			// Equals on the boxed value is false when the field is missing or not true, and the
			// light volume material is then passed as null.
			bool volumeShadowEnabled = Equals(
				VisualModApi.Read(manager, "lightVolumeShadowEnabled"), true);
			Material volume = volumeShadowEnabled
				? VisualModApi.Read(manager, "lightVolumeShadowMaterial") as Material : null;
			previous.Filter(clouds, eclipses, volume, hidden);
		}

		public void Clear()
		{
			RestoreParallax();
			foreach (EvePass pass in evePasses.Values)
			{
				try
				{
					// Each pass is restored in its own try, so one failure does not stop the
					// remaining passes from being restored.
					pass.Restore();
				}
				catch (Exception ex)
				{
					LogEveFailure(ex);
				}
			}
			evePasses.Clear();
		}

		private void LogEveFailure(Exception ex)
		{
			if (!loggedEveFailure)
			{
				Debug.LogWarning("[Out of focus] Could not filter EVE cloud rendering: " + ex);
				loggedEveFailure = true;
			}
		}

		private sealed class EvePass
		{
			/// <summary>
			/// Scratch list rebuilt by every Filter call; its contents are what UpdateCommandBuffer
			/// receives.
			/// </summary>
			private readonly List<Material> kept = new List<Material>();
			/// <summary>
			/// Copies of the lists used in the last rebuild, compared element by element to detect
			/// changes.
			/// </summary>
			private readonly List<Material> previousKept = new List<Material>();
			private readonly List<Material> previousEclipses = new List<Material>();
			private readonly MonoBehaviour renderer;
			private readonly MethodInfo update;
			private readonly CommandBuffer buffer;
			/// <summary>
			/// Unfiltered inputs from the latest Filter call, kept for Restore; null means no
			/// filtered state is outstanding.
			/// </summary>
			private List<Material> originalClouds;
			private List<Material> originalEclipses;
			private Material lightVolume;
			/// <summary>
			/// Buffer size right after the last rebuild; a different size later means the buffer
			/// was recorded again by other code.
			/// </summary>
			private int recordedSize;

			public EvePass(MonoBehaviour renderer, MethodInfo update, CommandBuffer buffer)
			{
				this.renderer = renderer;
				this.update = update;
				this.buffer = buffer;
			}
			public bool Matches(MonoBehaviour candidate, CommandBuffer commands)
			{
				return renderer == candidate && ReferenceEquals(buffer, commands);
			}
			public void Filter(
				List<Material> clouds, List<Material> eclipses, Material volume,
				HashSet<Material> hidden)
			{
				kept.Clear();
				foreach (Material material in clouds)
					if (!hidden.Contains(material))
						kept.Add(material);

				// first is true before any filter and again after each Restore, which forces the
				// next filtering call to rebuild.
				bool first = originalClouds == null;
				// No cloud material is hidden: a renderer filtered earlier gets the current full
				// lists back through Restore, otherwise nothing happens.
				if (kept.Count == clouds.Count)
				{
					if (!first)
					{
						originalClouds = clouds;
						originalEclipses = eclipses;
						lightVolume = volume;
						Restore();
					}
					return;
				}

				// Rebuild only when the staged lists, the light volume or the recorded buffer
				// size changed since the last rebuild.
				bool changed = first || recordedSize != buffer.sizeInBytes ||
					lightVolume != volume ||
					!SameList(kept, previousKept) || !SameList(eclipses, previousEclipses);
				// The originals are refreshed even when no rebuild follows, so Restore always uses
				// the latest unfiltered lists.
				originalClouds = clouds;
				originalEclipses = eclipses;
				lightVolume = volume;
				if (!changed)
					return;

				// With clouds A, B, C and B hidden this passes A, C; a later frame with the same
				// lists, light volume and buffer size skips the call.
				update.Invoke(renderer, new object[] { kept, eclipses, volume });
				recordedSize = buffer.sizeInBytes;
				previousKept.Clear();
				previousKept.AddRange(kept);
				previousEclipses.Clear();
				previousEclipses.AddRange(eclipses);
			}
			public void Restore()
			{
				// Restores only while the renderer still uses the buffer this pass was built for;
				// the saved lists are cleared either way.
				if (originalClouds != null && renderer != null &&
					ReferenceEquals(buffer, VisualModApi.Read(renderer, "renderingCommandBuffer")))
				{
					update.Invoke(
						renderer, new object[] { originalClouds, originalEclipses, lightVolume });
				}
				originalClouds = null;
				originalEclipses = null;
				lightVolume = null;
			}

			private static bool SameList(List<Material> first, List<Material> second)
			{
				if (first.Count != second.Count) return false;
				for (int i = 0; i < first.Count; i++)
					if (first[i] != second[i]) return false;
				return true;
			}
		}
	}
}
