// Stand-in for the parts of the Unity engine that the plug-in calls; no registry serves it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Lacks Unity's overloaded ==, so a destroyed object never compares equal to null here.
    /// </summary>
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;

        public int GetInstanceID() { return _id; }
        /// <summary>
        /// Sends OnDestroy at once and works only on a GameObject. Unity destroys at the end of the
        /// frame and also accepts components.
        /// </summary>
        public static void Destroy(Object obj) { ((GameObject)obj).SendMessage("OnDestroy"); }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        /// <summary>
        /// The name is ignored here, whereas Unity sets it as the object's name.
        /// </summary>
        public GameObject(string name) { AddComponent<Transform>(); }

        public Transform transform { get { return GetComponent<Transform>(); } }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class { return Components.OfType<T>().FirstOrDefault(); }

        public void SendMessage(string methodName)
        {
            foreach (Component c in Components.ToArray())
                Send(c, methodName);
        }

        private static void Send(Component c, string methodName)
        {
            MethodInfo m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null)
                m.Invoke(c, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        /// <summary>
        /// Returns only this object's own components and ignores includeInactive, whereas Unity
        /// also searches the children.
        /// </summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(gameObject.Components.OfType<T>());
        }
    }

    public class MonoBehaviour : Component { }
    public class Transform : Component { public Vector3 position; }

    public class Collider : Component { public bool enabled = true, isTrigger; }

    public class CapsuleCollider : Collider { }

    public static class Physics
    {
        private static readonly Dictionary<string, bool> Ignored = new Dictionary<string, bool>();

        private static string PairKey(Collider a, Collider b)
        {
            return Math.Min(a.GetInstanceID(), b.GetInstanceID()) + "/" + Math.Max(a.GetInstanceID(), b.GetInstanceID());
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore) { Ignored[PairKey(a, b)] = ignore; }

        public static bool GetIgnoreCollision(Collider a, Collider b)
        {
            bool ignore;
            return Ignored.TryGetValue(PairKey(a, b), out ignore) && ignore;
        }
    }

    public static class Time { public static float time, deltaTime; }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Ceil(float f) { return (float)Math.Ceiling(f); }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public Vector3 normalized { get { return magnitude > 0f ? this * (1f / magnitude) : this; } }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
    }
}
