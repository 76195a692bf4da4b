// Stand-in for the Unity engine: behaviours, coroutines and the frame loop that runs them.
// The host's part (Engine) creates and destroys behaviours and runs frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Coroutine { }

    public class MonoBehaviour
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool started;
        internal bool destroyed;

        public int GetInstanceID() => id;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Engine.routines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(this, routine));
            return new Coroutine();
        }
    }

    /// <summary>The engine's part, as the host drives it.</summary>
    public static class Engine
    {
        public const float FrameSeconds = 0.1f;
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> routines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();

        public static IList<MonoBehaviour> Behaviours => behaviours.AsReadOnly();
        public static int RunningCoroutines => routines.Count;

        public static void Reset()
        {
            foreach (MonoBehaviour b in behaviours.ToArray()) Destroy(b);
            routines.Clear();
            Time.realtimeSinceStartup = 0f;
            GUI.Reset();
        }

        public static MonoBehaviour Create(System.Type type)
        {
            MonoBehaviour b = (MonoBehaviour)Activator.CreateInstance(type);
            behaviours.Add(b);
            return b;
        }

        public static void Destroy(MonoBehaviour b)
        {
            if (!behaviours.Remove(b)) return;
            b.destroyed = true;
            routines.RemoveAll(r => r.Key == b);
            Call(b, "OnDestroy");
        }

        /// <summary>One frame: Start for new behaviours, Update, one step of each coroutine, OnGUI.</summary>
        public static void Frame()
        {
            Time.realtimeSinceStartup += FrameSeconds;
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (!b.started && !b.destroyed) { b.started = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (!b.destroyed) Call(b, "Update");
            foreach (var r in routines.ToArray())
                if (r.Key.destroyed || !r.Value.MoveNext()) routines.Remove(r);
            GUI.BeginFrame();
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (!b.destroyed) Call(b, "OnGUI");
            GUI.EndFrame();
        }

        // The engine finds these messages by name, private ones too, on the class or its bases.
        static void Call(MonoBehaviour b, string name)
        {
            for (System.Type t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, System.Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { Debug.Log("Exception in " + t.Name + "." + name + ": " + e.InnerException); }
                return;
            }
        }

        /// <summary>What the last frame drew, a line a horizontal group.</summary>
        public static IList<string> Lines => GUI.lastLines.AsReadOnly();

        /// <summary>Clicks, on the next frame, the first enabled button with this text (else the first
        /// that starts with it), on a line that shows row when row is given. False when none is drawn.</summary>
        public static bool Click(string text, string row = null)
        {
            List<GUI.Drawn> enabled = GUI.lastButtons.FindAll(d => d.enabled && (row == null || GUI.lastLines[d.line].Contains(row)));
            GUI.Drawn hit = enabled.Find(d => d.text == text) ?? enabled.Find(d => d.text.StartsWith(text, StringComparison.Ordinal));
            if (hit == null) return false;
            GUI.clickText = hit.text;
            GUI.clickNumber = GUI.lastButtons.FindAll(d => d.enabled && d.text == hit.text).IndexOf(hit);
            GUI.focus = "";
            return true;
        }

        /// <summary>Types value into the text field of that control name on the next frame, and focuses it.
        /// False when no such field is drawn.</summary>
        public static bool Type(string controlName, string value)
        {
            if (!GUI.lastFields.Contains(controlName)) return false;
            GUI.typed[controlName] = value;
            GUI.focus = controlName;
            return true;
        }
    }
}
