// Stand-in for Unity's engine core (UnityEngine.CoreModule): objects with Unity's "== null" for
// destroyed ones, GameObjects with their components and transform hierarchy, Instantiate copying
// a hierarchy, and the lookups FindObjectOfType / Resources.FindObjectsOfTypeAll.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool Destroyed;
        private string _name = "";

        public Object() { lock (Live) Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && Destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Destroyed at the end of the frame, as Unity does.</summary>
        public static void Destroy(Object o)
        {
            if (o) Engine.Later(() => DestroyImmediate(o));
        }

        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.Kill();
            else if (o is Component c) c.Kill();
            else o.Gone();
        }

        internal void Gone()
        {
            Destroyed = true;
            lock (Live) Live.Remove(this);
        }

        /// <summary>
        /// Does nothing in this stub; in Unity it keeps the object, or the root of its hierarchy,
        /// alive when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            lock (Live)
                return Live.OfType<T>().Where(o => o && (!(o is Component c) || c.gameObject.activeInHierarchy)
                                                 && (!(o is GameObject g) || g.activeInHierarchy)).ToArray();
        }

        internal static T[] All<T>() where T : Object { lock (Live) return Live.OfType<T>().Where(o => o).ToArray(); }

        /// <summary>
        /// The worldPositionStays argument is ignored: the clone always takes the original's local
        /// position under the new parent, whereas Unity, given true, keeps the original's world
        /// position. A null original fails here with a NullReferenceException, where Unity throws
        /// an ArgumentException.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<object, object>();
            GameObject copy = src.CloneInto(map, parent);
            copy.name = src.name + "(Clone)";
            copy.transform.localPosition = src.transform.localPosition;
            copy.Remap(map);
            copy.AwakeTree();
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            Components.Add(new Transform { GO = this });
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components)
            {
                if (t == typeof(RectTransform)) Components[0] = new RectTransform { GO = this };
                else AddComponent(t);
            }
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public SceneManagement.Scene scene => new SceneManagement.Scene(this);
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool on)
        {
            if (_active == on) return;
            bool was = activeInHierarchy;
            _active = on;
            if (!was && activeInHierarchy) AwakeTree();
        }

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.GO = this;
            Components.Add(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => Components.Where(c => c).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => Components.FirstOrDefault(c => c && t.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(Components.Where(c => c).OfType<T>());
            foreach (Transform child in transform.Children.ToList()) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Inactive ancestors are searched too, unlike Unity, whose GetComponentInParent without
        /// includeInactive skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in Components.ToList()) c.Wake();
            foreach (Transform child in transform.Children.ToList()) child.gameObject.AwakeTree();
        }

        internal void Kill()
        {
            Transform t = transform;
            foreach (Transform child in t.Children.ToList()) child.gameObject.Kill();
            t.parent?.Children.Remove(t);
            foreach (Component c in Components.ToList()) c.Kill();
            Gone();
        }

        internal GameObject CloneInto(Dictionary<object, object> map, Transform parent)
        {
            var copy = new GameObject(name) { _active = _active };
            copy.Components.Clear();
            map[this] = copy;
            foreach (Component c in Components.Where(c => c))
            {
                Component k = c.Copy();
                k.GO = copy;
                copy.Components.Add(k);
                map[c] = k;
            }
            copy.transform.Children.Clear();
            copy.transform.SetParent(parent, false);
            foreach (Transform child in transform.Children) child.gameObject.CloneInto(map, copy.transform);
            return copy;
        }

        internal void Remap(Dictionary<object, object> map)
        {
            foreach (Component c in Components)
                for (Type t = c.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.Name == "<GO>k__BackingField" || f.Name == "Children" || f.Name == "_parent") continue;
                        object v = f.GetValue(c);
                        if (v != null && map.TryGetValue(v, out object to)) f.SetValue(c, to);
                    }
            foreach (Transform child in transform.Children) child.gameObject.Remap(map);
        }
    }

    public class Component : Object
    {
        internal GameObject GO { get; set; }
        internal bool Awoken;

        public GameObject gameObject => GO;
        public Transform transform => GO.transform;
        public override string name { get => GO?.name ?? ""; set { if (GO != null) GO.name = value; } }
        public T GetComponent<T>() => GO.GetComponent<T>();
        public T[] GetComponents<T>() => GO.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GO.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GO.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => GO.GetComponentInParent<T>();

        internal virtual Component Copy()
        {
            // MemberwiseClone carries every field, private and unserialized ones included, and
            // Remap later points those that refer into the copied hierarchy at their copies;
            // Unity's Instantiate copies only serialized fields and leaves the rest at their
            // initial values.
            var k = (Component)MemberwiseClone();
            k.Destroyed = false;
            k.Awoken = false;
            lock (Live) Live.Add(k);
            return k;
        }

        internal virtual void Wake() { Awoken = true; }

        internal virtual void Kill()
        {
            GO?.Components.Remove(this);
            Gone();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        /// <summary>
        /// The setter only stores the flag; in Unity, changing enabled on a MonoBehaviour also
        /// calls its OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isActiveAndEnabled => _enabled && this && GO.activeInHierarchy;
    }

    /// <summary>Awake when added to an active object, Start before its first Update, then Update and OnGUI each frame.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        internal override void Wake()
        {
            if (Awoken) return;
            Awoken = true;
            Engine.Call(this, "Awake");
        }

        internal override void Kill()
        {
            Engine.StopAll(this);
            base.Kill();
        }

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
        public void StopCoroutine(Coroutine c) => Engine.Stop(c);
        public void StopAllCoroutines() => Engine.StopAll(this);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>();
    }
}
