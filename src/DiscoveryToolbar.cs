/*
 * Adds a launcher button in the space center and tracking station that opens a draggable window
 * for editing the current game's DiscoverySettings directly. The button is created when the
 * launcher is ready and forgotten when it is destroyed. While open, OnGUI keeps the window on
 * screen and holds an input lock while the pointer is over it. Hide and Close both release the
 * lock.
 */
using UnityEngine;
using KSP.UI.Screens;

namespace AlleTra {
	[KSPAddon(KSPAddon.Startup.EveryScene, false)]
	public sealed class DiscoveryToolbar : MonoBehaviour {
		const string IconPath = "OutOfFocus/Textures/ToolbarIcon", InputLock = "OutOfFocus.Toolbar";
		const int WindowId = 11251203;
		const float Width = 340f;
		ApplicationLauncherButton button;
		Rect window;
		bool open, locked;

		void OnEnable()
		{
			// In other scenes no events are hooked and no button is made.
			if (HighLogic.LoadedScene != GameScenes.SPACECENTER &&
				HighLogic.LoadedScene != GameScenes.TRACKSTATION) return;
			GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
			GameEvents.onGUIApplicationLauncherDestroyed.Add(LauncherDestroyed);
			GameEvents.onHideUI.Add(Close);
			// Called directly as well, for a launcher that was already ready before the hook was
			// added.
			AddButton();
		}

		void OnDisable()
		{
			GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
			GameEvents.onGUIApplicationLauncherDestroyed.Remove(LauncherDestroyed);
			GameEvents.onHideUI.Remove(Close);
			if (button != null && ApplicationLauncher.Instance != null) ApplicationLauncher.Instance.RemoveModApplication(button);
			// Clears the button reference and releases any input lock.
			LauncherDestroyed();
		}

		void AddButton()
		{
			// Keeps the direct call and the ready event from adding a second button.
			if (button != null || !ApplicationLauncher.Ready || ApplicationLauncher.Instance == null) return;
			Texture icon = GameDatabase.Instance.GetTexture(IconPath, false);
			button = ApplicationLauncher.Instance.AddModApplication(
				Open, Hide, null, null, null, null, ApplicationLauncher.AppScenes.SPACECENTER | ApplicationLauncher.AppScenes.TRACKSTATION,
				icon != null ? icon : Texture2D.whiteTexture);
		}
		void LauncherDestroyed() { button = null; Hide(); }
		void Open()
		{
			// Each open places the window near the top right, at least 4 px from the left edge.
			window = new Rect(Mathf.Max(4f, Screen.width - Width - 60f), 80f, Width, 240f);
			open = true;
		}
		void Hide() { open = false; SetLocked(false); }
		/// <summary>
		/// Also untoggles the launcher button so its state matches the closed window.
		/// </summary>
		void Close() { Hide(); if (button != null) button.SetFalse(false); }

		void OnGUI()
		{
			if (!open) return;
			// Restoring the skin in finally keeps other GUI code on its own skin even if drawing
			// throws.
			GUISkin previous = GUI.skin;
			try {
				GUI.skin = HighLogic.Skin;
				// Clamping keeps the window fully on screen after a drag or a smaller screen.
				window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, Screen.width - window.width));
				window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, Screen.height - window.height));
				window = GUILayout.Window(WindowId, window, DrawWindow, "Out of focus", GUILayout.Width(Width));
				// Locks map input while the pointer is over the window, so clicks and scrolling do
				// not reach the map or the space center.
				SetLocked(open && window.Contains(Event.current.mousePosition));
			} finally {
				GUI.skin = previous;
			}
		}

		void DrawWindow(int id)
		{
			DiscoverySettings settings = DiscoverySettings.Current;
			if (settings != null) {
				settings.pixelation = GUILayout.Toggle(settings.pixelation, "Reduce detail on undiscovered bodies");
				bool enabled = GUI.enabled;
				// Dependent options grey out while pixelation is off; far width and distance also
				// need distance scaling.
				GUI.enabled = settings.pixelation;
				settings.simpleSurface = GUILayout.Toggle(settings.simpleSurface, "Smooth undiscovered globes");
				settings.hideAtmospheres = GUILayout.Toggle(settings.hideAtmospheres, "Hide undiscovered atmospheres and clouds");
				settings.blur = GUILayout.Toolbar(settings.blur ? 0 : 1, new[] { "Blur", "Pixelated" }) == 0;
				settings.distanceScaling = GUILayout.Toggle(settings.distanceScaling, "Reduce resolution with orbital distance");
				settings.sizeScaling = GUILayout.Toggle(settings.sizeScaling, "Reduce resolution for smaller bodies");
				settings.nearWidth = Slider("Near texture width", settings.nearWidth, DiscoverySettings.MinNear, DiscoverySettings.MaxNear, " px");
				GUI.enabled = settings.pixelation && settings.distanceScaling;
				settings.farWidth = Slider("Far texture width", settings.farWidth, DiscoverySettings.MinFar,
					Mathf.Min(DiscoverySettings.MaxFar, settings.nearWidth), " px");
				settings.farDistance = Slider("Distance to far resolution", settings.farDistance,
					DiscoverySettings.MinDistance, DiscoverySettings.MaxDistance, " home orbits");
				// Restored so the messages toggle and Close stay usable.
				GUI.enabled = enabled;
				settings.discoveryMessages = GUILayout.Toggle(settings.discoveryMessages, "Announce new close-up images");
			}
			if (GUILayout.Button("Close")) Close();
			// Only the top 22 px strip drags the window.
			GUI.DragWindow(new Rect(0, 0, Width, 22));
		}

		static int Slider(string label, int value, int minimum, int maximum, string units)
		{
			// An out-of-range stored value is shown and returned within the range.
			value = Mathf.Clamp(value, minimum, maximum);
			GUILayout.Label(label + "  " + value + units);
			return Mathf.RoundToInt(GUILayout.HorizontalSlider(value, minimum, maximum));
		}
		void SetLocked(bool value)
		{
			// Only changes are applied, so the lock is not reset on every GUI event.
			if (value == locked) return;
			locked = value;
			// The tracking station locks map input and the space center locks all its controls,
			// both under one lock id.
			if (value) InputLockManager.SetControlLock(HighLogic.LoadedScene == GameScenes.TRACKSTATION ?
				ControlTypes.TRACKINGSTATION_MAPLOCK : ControlTypes.KSC_ALL, InputLock);
			else InputLockManager.RemoveControlLock(InputLock);
		}
	}
}
