// Stand-in for the Unity engine (not Unity's code): the object model that src/ runs on.
// GameObjects, components, MonoBehaviour messages and coroutines, run by the frames that the
// host drives through Engine. It renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        // As in Unity, a destroyed object compares equal to null and converts to false.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (!a && !b) || ((bool)a && ReferenceEquals(a, b));
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static GameObject Instantiate(GameObject original) => original.Clone();

        /// <summary>
        /// Acts at once, and only on a GameObject with its children; any other object is left alone
        /// and no OnDisable or OnDestroy is sent. Unity also destroys components, sends those
        /// messages and delays the destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go && go) go.DestroyTree();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        bool wasActive = true; // activeInHierarchy as the components last saw it
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.roots.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            Refresh();
        }

        // Sends Awake/OnEnable to what has just become active, and stops the coroutines of what
        // has just become inactive.
        internal void Refresh()
        {
            bool now = activeInHierarchy;
            if (now != wasActive)
            {
                wasActive = now;
                foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().ToArray())
                {
                    // Deactivation only stops the coroutines and sends no OnDisable, which Unity
                    // would send.
                    if (now) b.Enable(); else b.StopAllCoroutines();
                }
            }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Refresh();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(r.type) == null) AddComponent(r.type);
            }
            Component c = Create(type);
            Serialization.FillEmpty(c, 0);
            if (c is MonoBehaviour b && wasActive) b.Enable();
            return c;
        }

        Component Create(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) Engine.behaviours.Add(b);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            transform.Detach();
            destroyed = true;
            foreach (Component c in components)
            {
                c.destroyed = true;
                (c as MonoBehaviour)?.StopAllCoroutines();
            }
        }

        // Instantiate: copies the hierarchy, then points references into the original at the copies.
        internal GameObject Clone()
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(this, null, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    foreach (FieldInfo f in Serialization.Fields(from.GetType()))
                        f.SetValue(pair.Value, Serialization.Copy(f.GetValue(from), map, 0));
                }
            }
            copy.Refresh();
            return copy;
        }

        static GameObject CopyTree(GameObject from, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(parent == null ? from.name + "(Clone)" : from.name) { active = from.active, wasActive = false };
            if (parent != null) go.transform.Attach(parent);
            // Only position and scale are carried over; Unity's copy keeps the whole Transform,
            // rotation included.
            go.transform.position = from.transform.position;
            go.transform.localScale = from.transform.localScale;
            map[from] = go;
            map[from.transform] = go.transform;
            foreach (Component c in from.components)
            {
                if (!(c is Transform)) map[c] = go.Create(c.GetType());
            }
            foreach (Transform child in from.transform.children) CopyTree(child.gameObject, go.transform, map);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        /// <summary>
        /// A plain field that is not combined with the parent's, unlike Unity's world position;
        /// this Transform has no rotation or local position.
        /// </summary>
        public Vector3 position;
        public Vector3 localScale = Vector3.one;

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            Attach(newParent);
            gameObject.Refresh();
        }

        internal void Attach(Transform newParent)
        {
            Detach();
            parent = newParent;
            if (parent == null) Engine.roots.Add(gameObject); else parent.children.Add(this);
        }

        internal void Detach()
        {
            if (parent == null) Engine.roots.Remove(gameObject); else parent.children.Remove(this);
            parent = null;
        }
    }

    public class MonoBehaviour : Component
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        bool awoken;
        internal bool started;

        internal bool Alive => !destroyed && gameObject.activeInHierarchy;

        internal void Enable()
        {
            if (!awoken)
            {
                awoken = true;
                SendMessage("Awake");
            }
            SendMessage("OnEnable");
        }

        // Unity finds its messages by name, whatever their access; an exception is logged and
        // the frame goes on.
        internal void SendMessage(string message)
        {
            (Type, string) key = (GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        /// <summary>
        /// Starts even when the object is inactive, where Unity logs an error and starts nothing.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Engine.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null) coroutine.done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Engine.coroutines) if (c.owner == this) c.done = true;
        }

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        internal bool done;
        object waitingFor;
        float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        // Runs the routine up to its next yield once what it waits for is over: null and
        // WaitForEndOfFrame wait one frame, WaitForSeconds on Time.time, a WWW until it is done.
        internal void Step()
        {
            if (done) return;
            // A yielded Coroutine or any other value waits just one frame here; Unity waits for a
            // yielded Coroutine to finish and resumes after WaitForEndOfFrame in the same frame.
            if (waitingFor is WaitForSeconds && Time.time < resumeAt) return;
            if (waitingFor is CustomYieldInstruction c && c.keepWaiting) return;
            try
            {
                done = !routine.MoveNext();
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogException(e);
            }
            waitingFor = done ? null : routine.Current;
            if (waitingFor is WaitForSeconds w) resumeAt = Time.time + w.seconds;
        }
    }
}
