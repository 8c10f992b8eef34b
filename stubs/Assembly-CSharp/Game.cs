// Stand-in for the game's scenario, settings, save-node and event types (Kerbal Space Program), which
// these machines lack: only the members the mod calls, doing the work the game does with them.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// The game's GameScenes has more scenes than these four, among them EDITOR and LOADING, and
/// numbers them differently, so a scene stored as a number here does not match the game's value for
/// it.
/// </summary>
public enum GameScenes { MAINMENU, SPACECENTER, FLIGHT, TRACKSTATION }
/// <summary>
/// The game offers further creation options beyond AddToAllGames, such as adding a scenario only to
/// new or only to existing games; here there is just the one.
/// </summary>
public enum ScenarioCreationOptions { AddToAllGames }

/// <summary>Names the scenes in which the game creates a scenario module.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPScenario : Attribute
{
    public readonly ScenarioCreationOptions createOptions;
    public readonly GameScenes[] tgtScenes;
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes)
    {
        this.createOptions = createOptions;
        this.tgtScenes = tgtScenes;
    }
}

/// <summary>Marks a behaviour the game adds to a game object when a scene starts.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup { EveryScene }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

/// <summary>A save-file node: named values, in order.</summary>
public class ConfigNode
{
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    public string name;
    public ConfigNode(string name) { this.name = name; }

    public void AddValue(string name, string value) { values.Add(new KeyValuePair<string, string>(name, value)); }
    public string[] GetValues(string name) { return values.FindAll(v => v.Key == name).ConvertAll(v => v.Value).ToArray(); }
    public void RemoveValues(string name) { values.RemoveAll(v => v.Key == name); }

    public override string ToString()
    {
        var text = new StringBuilder(name).Append("\n{\n");
        foreach (KeyValuePair<string, string> value in values) text.Append('\t').Append(value.Key).Append(" = ").Append(value.Value).Append('\n');
        return text.Append("}\n").ToString();
    }
}

public class Game
{
    public readonly GameParameters Parameters = new GameParameters();
}

public class GameParameters
{
    [Flags]
    public enum GameMode { SANDBOX = 1, CAREER = 2, SCIENCE_MODE = 4, ANY = 7 }

    readonly Dictionary<Type, CustomParameterNode> custom = new Dictionary<Type, CustomParameterNode>();

    /// <summary>One instance of each settings page per game.</summary>
    public T CustomParams<T>() where T : CustomParameterNode
    {
        CustomParameterNode node;
        if (!custom.TryGetValue(typeof(T), out node)) custom[typeof(T)] = node = (CustomParameterNode)Activator.CreateInstance(typeof(T), true);
        return (T)node;
    }

    public abstract class CustomParameterNode
    {
        public abstract string Title { get; }
        public abstract string Section { get; }
        public abstract string DisplaySection { get; }
        public abstract int SectionOrder { get; }
        public abstract GameMode GameMode { get; }
        public abstract bool HasPresets { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class CustomParameterUI : Attribute
    {
        public string title, toolTip;
        public CustomParameterUI(string title) { this.title = title; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class CustomIntParameterUI : CustomParameterUI
    {
        public int minValue, maxValue;
        public CustomIntParameterUI(string title) : base(title) { }
    }
}

public static class HighLogic
{
    public static GameScenes LoadedScene;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static Game CurrentGame;
    public static GUISkin Skin;
}

public static class MapView
{
    public static bool MapIsEnabled;
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire() { foreach (OnEvent handler in handlers.ToArray()) handler(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent evt) { handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire(T data) { foreach (OnEvent handler in handlers.ToArray()) handler(data); }
}

public static class GameEvents
{
    public class HostedFromToAction<A, B>
    {
        public A host;
        public B from, to;
        public HostedFromToAction(A host, B from, B to)
        {
            this.host = host;
            this.from = from;
            this.to = to;
        }
    }

    public static readonly EventData<HostedFromToAction<Vessel, CelestialBody>> onVesselSOIChanged =
        new EventData<HostedFromToAction<Vessel, CelestialBody>>();
    public static readonly EventData<Vessel> onVesselDestroy = new EventData<Vessel>();
    public static readonly EventData<MapObject> OnMapFocusChange = new EventData<MapObject>();
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static readonly EventVoid OnMapEntered = new EventVoid(), OnMapExited = new EventVoid();
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid(),
        onGUIApplicationLauncherDestroyed = new EventVoid(), onHideUI = new EventVoid();
}
