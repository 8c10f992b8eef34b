// Stand-in-only entry points for the host that plays the engine's part: one engine frame, a click on
// the screen, and what the last IMGUI pass drew. Also sends the engine's messages (Awake, OnEnable,
// Update, ...) to behaviours by reflection, as the engine does.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public static class Host
    {
        static readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();
        internal static Vector2? pendingClick;
        /// <summary>The controls the last OnGUI pass drew, in order.</summary>
        public static readonly List<DrawnControl> Drawn = new List<DrawnControl>();

        /// <summary>Runs one frame: Update, LateUpdate, due readbacks, camera callbacks, OnGUI.</summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            Broadcast("Update");
            Broadcast("LateUpdate");
            Rendering.AsyncGPUReadback.Complete();
            foreach (Camera camera in Object.FindObjectsOfType(typeof(Camera)))
            {
                if (!camera.isActiveAndEnabled) continue;
                if (Camera.onPreCull != null) Camera.onPreCull(camera);
                if (Camera.onPreRender != null) Camera.onPreRender(camera);
            }
            Drawn.Clear();
            if (pendingClick.HasValue) Event.current.mousePosition = pendingClick.Value;
            Broadcast("OnGUI");
            pendingClick = null;
        }

        /// <summary>Clicks a screen point: on the next OnGUI the enabled control under it acts.</summary>
        public static void Click(Vector2 point) { pendingClick = point; }

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType(typeof(MonoBehaviour)))
                if (behaviour.isActiveAndEnabled) Send(behaviour, message);
        }

        internal static void Refresh(GameObject root)
        {
            foreach (Component component in root.components.ToArray())
                if (component is Behaviour) Sync((Behaviour)component);
            foreach (Transform child in root.transform.children.ToArray()) Refresh(child.gameObject);
        }

        internal static void Sync(Behaviour behaviour)
        {
            if (!behaviour) return;
            if (!behaviour.awoken && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
            bool live = behaviour.isActiveAndEnabled;
            if (live == behaviour.live) return;
            behaviour.live = live;
            Send(behaviour, live ? "OnEnable" : "OnDisable");
        }

        internal static void Send(Object target, string message)
        {
            Type type = target.GetType();
            string key = type.AssemblyQualifiedName + ":" + message;
            MethodInfo method;
            if (!Methods.TryGetValue(key, out method))
            {
                for (Type current = type; method == null && current != typeof(MonoBehaviour) && current != null; current = current.BaseType)
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    /// <summary>One control as the last IMGUI pass drew it, readable by the host.</summary>
    public sealed class DrawnControl
    {
        public string kind, text;
        public float value;
        public bool enabled;
        public Rect rect;
    }
}
