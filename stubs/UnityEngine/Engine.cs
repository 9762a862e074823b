// Stand-in for Unity's player loop, which the stand-in game drives one frame at a time: Start
// before a behaviour's first Update, Update, coroutines (null, WaitForSecondsRealtime,
// WaitForEndOfFrame, nested IEnumerator, Coroutine, AsyncOperation), OnGUI once per queued
// input event and once to repaint, then the destroys of the frame. Also Time, Screen, Cursor
// and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly List<Coroutine> Routines = new List<Coroutine>();
        private static readonly List<Action> EndOfFrame = new List<Action>();
        private static readonly Queue<Event> Events = new Queue<Event>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>The text drawn by the last repaint, in draw order, with its place on screen.</summary>
        public static List<(string text, Rect rect)> Drawn { get; private set; } = new List<(string, Rect)>();
        internal static List<(string, Rect)> Drawing;

        /// <summary>Where the mouse is, in GUI coordinates (top left is 0,0).</summary>
        public static Vector2 Mouse = new Vector2(-1, -1);
        public static bool QuitRequested { get; internal set; }
        public static string DataPath = "";

        internal static float Now => (float)Clock.Elapsed.TotalSeconds;

        internal static void Later(Action a) => EndOfFrame.Add(a);

        public static void Queue(Event e) => Events.Enqueue(e);

        /// <summary>A click at a point: mouse down, then mouse up, each as its own GUI event.</summary>
        public static void Click(Vector2 at)
        {
            Mouse = at;
            Queue(new Event { type = EventType.MouseDown, mousePosition = at, button = 0 });
            Queue(new Event { type = EventType.MouseUp, mousePosition = at, button = 0 });
        }

        internal static void Call(object target, string method)
        {
            MethodInfo m = Find(target.GetType(), method);
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) Start(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static MethodInfo Find(Type t, string name)
        {
            if (Methods.TryGetValue((t, name), out MethodInfo m)) return m;
            for (Type x = t; x != null && m == null && x != typeof(MonoBehaviour); x = x.BaseType)
                m = x.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(t, name)] = m;
        }

        /// <summary>
        /// This loop sends only Start, Update and OnGUI, while Unity's player loop also sends
        /// FixedUpdate and LateUpdate, which behaviours here never get.
        /// </summary>
        public static void Frame()
        {
            float now = Now;
            Time.unscaledDeltaTime = Math.Max(0.0001f, now - Time.unscaledTime);
            Time.unscaledTime = now;
            Time.frameCount++;
            InputSystem.InputState.BeginFrame();

            MonoBehaviour[] all = Object.All<MonoBehaviour>();
            foreach (MonoBehaviour b in all)
                if (b && !b.Started && b.isActiveAndEnabled) { b.Started = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in all)
                if (b && b.Started && b.isActiveAndEnabled) Call(b, "Update");

            foreach (Coroutine c in Routines.ToList()) Step(c, false);

            Event[] events = Events.ToArray();
            Events.Clear();
            foreach (Event e in events)
            {
                Gui(new Event { type = EventType.Layout, mousePosition = e.mousePosition });
                Gui(e);
            }
            Drawing = new List<(string, Rect)>();
            Gui(new Event { type = EventType.Layout, mousePosition = Mouse });
            Gui(new Event { type = EventType.Repaint, mousePosition = Mouse });
            Drawn = Drawing;
            Drawing = null;

            foreach (Coroutine c in Routines.ToList()) Step(c, true);
            Action[] later = EndOfFrame.ToArray();
            EndOfFrame.Clear();
            foreach (Action a in later) a();
            InputSystem.InputState.EndFrame();
        }

        private static void Gui(Event e)
        {
            Event.current = e;
            foreach (MonoBehaviour b in Object.All<MonoBehaviour>())
            {
                if (!b || !b.isActiveAndEnabled || Find(b.GetType(), "OnGUI") == null) continue;
                GUI.Reset();
                Call(b, "OnGUI");
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner };
            c.Stack.Push(routine);
            Routines.Add(c);
            Step(c, false);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c == null) return;
            c.Done = true;
            Routines.Remove(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in Routines.Where(r => r.Owner == (object)owner).ToList()) Stop(c);
        }

        private static void Step(Coroutine c, bool endOfFrame)
        {
            if (c.Done) return;
            if (!c.Owner || !c.Owner.gameObject.activeInHierarchy) { Stop(c); return; }
            while (true)
            {
                object w = c.Waiting;
                if (w is WaitForEndOfFrame != endOfFrame) return;
                if (w is Coroutine inner && !inner.Done) return;
                if (w is AsyncOperation op && !op.isDone) return;
                if (w is CustomYieldInstruction y && y.keepWaiting) return;
                if (c.Ran && w == null && c.Frame == Time.frameCount && !endOfFrame) return;
                c.Waiting = null;
                IEnumerator top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(c); return; }
                c.Ran = true;
                c.Frame = Time.frameCount;
                if (!more)
                {
                    c.Stack.Pop();
                    if (c.Stack.Count == 0) { Stop(c); return; }
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator nested) { c.Stack.Push(nested); continue; }
                c.Waiting = cur;
                if (cur == null || cur is WaitForEndOfFrame) return;
                endOfFrame = false;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal bool Done, Ran;
        internal int Frame;
    }

    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>
    /// The wait is timed from construction here, while Unity's starts counting at the first
    /// keepWaiting check and also exposes waitTime.
    /// </summary>
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float Until;
        public WaitForSecondsRealtime(float time) { Until = Engine.Now + time; }
        public override bool keepWaiting => Engine.Now < Until;
    }

    /// <summary>
    /// Unlike Unity's, this CustomYieldInstruction is not an IEnumerator, so it can be yielded but
    /// not stepped by hand.
    /// </summary>
    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    /// <summary>
    /// progress here jumps from 0 to 1, while Unity's passes through values in between during a
    /// load, and this AsyncOperation has no completed event.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
        public virtual float progress => isDone ? 1f : 0f;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup => Engine.Now;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is always 1920 by 1080 here, while Unity reports the actual window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        public static event Action quitting;
        public static string persistentDataPath => Engine.DataPath;

        /// <summary>There is no browser here: the address is printed.</summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);

        public static void Quit()
        {
            if (Engine.QuitRequested) return;
            Engine.QuitRequested = true;
            quitting?.Invoke();
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to the console only, while Unity also writes them to its player log.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }
}
