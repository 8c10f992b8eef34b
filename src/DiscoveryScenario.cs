/*
 * Keeps the set of discovered celestial body names, saves it with the game and passes it to the
 * map pixelation. Bodies are discovered when a vessel changes SOI, and by a per-frame scan of
 * eligible vessels: their current main body, any body returned by railsEncounters.Observe, and
 * every homeworld. Nothing is discovered and the map stays cleared until OnLoad sets loaded. Event
 * and camera hooks are added in OnEnable and removed in OnDisable. A scene load request sets
 * changingScene, which stops map updates until the next load or enable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlleTra {
	[KSPScenario(ScenarioCreationOptions.AddToAllGames, new[] {
		GameScenes.SPACECENTER,
		GameScenes.FLIGHT,
		GameScenes.TRACKSTATION
	})]
	public sealed class DiscoveryScenario : ScenarioModule {
		const string BodyValue = "discoveredBody";
		// Keyed by bodyName with ordinal comparison; written to the save as discoveredBody values.
		readonly HashSet<string> discovered = new HashSet<string>(StringComparer.Ordinal);
		readonly RailsEncounters railsEncounters = new RailsEncounters();
		readonly MapPixelation mapPixelation = new MapPixelation();
		// Created once in OnEnable, so each frame passes the same delegate to mapPixelation.Update
		// and railsEncounters.Observe.
		Func<CelestialBody, bool> isDiscovered;
		// changingScene is cleared again by OnLoad and OnEnable.
		bool loaded, changingScene;

		public override void OnLoad(ConfigNode node)
		{
			discovered.Clear();
			foreach (string body in node.GetValues(BodyValue))
				if (!string.IsNullOrEmpty(body)) discovered.Add(body);
			railsEncounters.Clear();
			mapPixelation.Clear();
			changingScene = false;
			loaded = true;
		}

		public override void OnSave(ConfigNode node)
		{
			// Scans vessels first, so bodies reached since the last frame are included in the
			// save.
			ObserveVessels();
			node.RemoveValues(BodyValue);
			var bodies = new List<string>(discovered);
			// Ordinal sort gives a stable saved order whatever the hash set order is.
			bodies.Sort(StringComparer.Ordinal);
			foreach (string body in bodies) node.AddValue(BodyValue, body);
		}

		void OnEnable()
		{
			changingScene = false;
			isDiscovered = IsDiscovered;
			GameEvents.onVesselSOIChanged.Add(OnVesselSoiChanged);
			GameEvents.onVesselDestroy.Add(OnVesselDestroyed);
			GameEvents.OnMapEntered.Add(OnMapEntered);
			GameEvents.OnMapExited.Add(mapPixelation.Clear);
			GameEvents.OnMapFocusChange.Add(OnMapFocusChanged);
			GameEvents.onGameSceneLoadRequested.Add(OnSceneLoadRequested);
			Camera.onPreCull += BeforeMapCull;
			Camera.onPreRender += mapPixelation.BeforeDraw;
		}

		void OnDisable()
		{
			GameEvents.onVesselSOIChanged.Remove(OnVesselSoiChanged);
			GameEvents.onVesselDestroy.Remove(OnVesselDestroyed);
			GameEvents.OnMapEntered.Remove(OnMapEntered);
			GameEvents.OnMapExited.Remove(mapPixelation.Clear);
			GameEvents.OnMapFocusChange.Remove(OnMapFocusChanged);
			GameEvents.onGameSceneLoadRequested.Remove(OnSceneLoadRequested);
			Camera.onPreCull -= BeforeMapCull;
			Camera.onPreRender -= mapPixelation.BeforeDraw;
			railsEncounters.Clear();
			mapPixelation.Clear();
		}

		void LateUpdate()
		{
			ObserveVessels();
			UpdateMap();
		}

		void UpdateMap()
		{
			bool trackingStation = HighLogic.LoadedScene == GameScenes.TRACKSTATION;
			bool flightMap = HighLogic.LoadedSceneIsFlight && MapView.MapIsEnabled;
			// Settings are read only in the tracking station or the flight map view, after load
			// and outside a scene change; a null result clears the map.
			DiscoverySettings settings = loaded && (trackingStation || flightMap) && !changingScene ?
				DiscoverySettings.Current : null;
			if (settings != null && settings.pixelation && FlightGlobals.fetch != null)
				mapPixelation.Update(FlightGlobals.Bodies, FlightGlobals.GetHomeBody(), settings, isDiscovered);
			else
				mapPixelation.Clear();
		}

		void OnVesselSoiChanged(GameEvents.HostedFromToAction<Vessel, CelestialBody> change)
		{
			// Unlike the per-frame scan, an SOI change posts an on-screen message.
			if (loaded && IsEligible(change.host)) Discover(change.to, change.host, "SOI change", true);
		}

		void OnVesselDestroyed(Vessel vessel)
		{
			if (vessel != null) railsEncounters.Forget(vessel);
		}

		void OnMapFocusChanged(MapObject target)
		{
			if (target != null) mapPixelation.Prioritize(target.celestialBody);
			UpdateMap();
		}

		void OnMapEntered()
		{
			mapPixelation.Refresh();
			UpdateMap();
		}
		void OnSceneLoadRequested(GameScenes scene) { changingScene = true; mapPixelation.Clear(); }

		void BeforeMapCull(Camera camera)
		{
			// Runs for every camera; only the map camera triggers an update, just before it culls.
			if (!MapPixelation.IsMapCamera(camera)) return;
			UpdateMap();
		}

		void ObserveVessels()
		{
			// Returns with nothing discovered in scenes that lack flight globals or the
			// planetarium.
			if (!loaded || FlightGlobals.fetch == null || Planetarium.fetch == null) return;
			List<CelestialBody> bodies = FlightGlobals.Bodies;
			if (bodies != null)
				foreach (CelestialBody body in bodies)
					if (body != null && body.isHomeWorld) Discover(body, null, "homeworld");

			List<Vessel> vessels = FlightGlobals.Vessels;
			if (vessels == null) return;
			double universalTime = Planetarium.GetUniversalTime();
			foreach (Vessel vessel in vessels) {
				// Dead vessels, debris and dropped parts are passed to Forget and skipped.
				if (!IsEligible(vessel)) { if (vessel != null) railsEncounters.Forget(vessel); continue; }
				if (vessel.orbitDriver == null) continue;
				Discover(vessel.mainBody, vessel, "current SOI");
				CelestialBody elapsedBody = railsEncounters.Observe(vessel, universalTime, isDiscovered);
				if (elapsedBody != null) Discover(elapsedBody, vessel, "elapsed on-rails encounter", true);
			}
		}

		static bool IsEligible(Vessel vessel)
		{
			return vessel != null && vessel.state != Vessel.State.DEAD &&
				vessel.vesselType != VesselType.Debris && vessel.vesselType != VesselType.DroppedPart;
		}

		bool IsDiscovered(CelestialBody body) { return body != null && (body.isHomeWorld || discovered.Contains(body.bodyName)); }

		void Discover(CelestialBody body, Vessel vessel, string reason, bool announce = false)
		{
			// A false result from Add means the body was already known, so logging, Reveal and the
			// message happen only on the first discovery.
			if (body == null || string.IsNullOrEmpty(body.bodyName) || !discovered.Add(body.bodyName)) return;
			mapPixelation.Reveal(body);
			string vesselText = vessel != null ? " by " + vessel.vesselName : string.Empty;
			Debug.Log("[Out of focus] Discovered " + body.bodyName + vesselText + " (" + reason + ").");
			// Homeworlds and unannounced discoveries stop after logging.
			if (!announce || body.isHomeWorld) return;
			DiscoverySettings settings = DiscoverySettings.Current;
			if (settings == null || !settings.discoveryMessages) return;
			string name = body.GetDisplayName();
			if (string.IsNullOrEmpty(name)) name = body.bodyName;
			ScreenMessages.PostScreenMessage(
				"First close-up images of " + name.LocalizeRemoveGender(), 5f);
		}
	}
}
