// Stand-in for the game's application launcher, texture database and input locks (Kerbal Space
// Program), which these machines lack.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public delegate void Callback();

namespace KSP.UI.Screens
{
    /// <summary>The toolbar; adding it to a game object makes it ready.</summary>
    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32 }
        public static ApplicationLauncher Instance { get; private set; }
        public static bool Ready { get; private set; }
        /// <summary>The buttons on the toolbar, readable by the host.</summary>
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        void Awake()
        {
            Instance = this;
            Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }
        void OnDestroy()
        {
            Ready = false;
            GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            Instance = null;
        }

        /// <summary>
        /// Only onTrue, onFalse, the scenes and the texture are kept: onHover, onHoverOut, onEnable
        /// and onDisable are dropped and never run here, where the game calls them as the pointer
        /// enters and leaves the button and as it is shown and hidden.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var button = new ApplicationLauncherButton(onTrue, onFalse, visibleInScenes, texture);
            Buttons.Add(button);
            return button;
        }
        public void RemoveModApplication(ApplicationLauncherButton button) { Buttons.Remove(button); }
    }

    public class ApplicationLauncherButton
    {
        readonly Callback onTrue, onFalse;
        public readonly ApplicationLauncher.AppScenes scenes;
        public readonly Texture texture;
        public bool isOn { get; private set; }

        internal ApplicationLauncherButton(Callback onTrue, Callback onFalse, ApplicationLauncher.AppScenes scenes, Texture texture)
        {
            this.onTrue = onTrue;
            this.onFalse = onFalse;
            this.scenes = scenes;
            this.texture = texture;
        }

        /// <summary>A click toggles the button and calls onTrue or onFalse.</summary>
        public void Click()
        {
            isOn = !isOn;
            Callback call = isOn ? onTrue : onFalse;
            if (call != null) call();
        }
        public void SetFalse(bool makeCall)
        {
            isOn = false;
            if (makeCall && onFalse != null) onFalse();
        }
    }
}

public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();

    /// <summary>The texture GameData/&lt;url&gt;.png beside the program, sized from its PNG header, or null.</summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        // Only the width and height are read, from the big-endian fields of the PNG header at
        // bytes 16 and 20. The pixels are never loaded and asNormalMap is ignored, where the game
        // hands back the texture it loaded at startup.
        string path = Path.Combine(AppContext.BaseDirectory, "GameData", url + ".png");
        if (!File.Exists(path)) return null;
        byte[] header = new byte[24];
        using (FileStream file = File.OpenRead(path)) file.Read(header, 0, header.Length);
        return new Texture2D(BigEndian(header, 16), BigEndian(header, 20), TextureFormat.RGBA32, false) { name = url };
    }
    static int BigEndian(byte[] bytes, int at) { return bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3]; }
}

[Flags]
public enum ControlTypes : ulong { None = 0, TRACKINGSTATION_MAPLOCK = 2, KSC_ALL = 4 }

public static class InputLockManager
{
    /// <summary>The locks set, by id.</summary>
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) { lockStack[lockID] = locks; return locks; }
    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
}
