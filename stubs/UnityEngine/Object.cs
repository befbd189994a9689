// Stand-in for UnityEngine.Object: the base of every engine object. A destroyed object compares
// equal to null, and Destroy takes effect at the end of the frame, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        private string _name = "";
        internal bool Destroyed;
        internal bool KeepOnLoad;

        protected Object()
        {
            Live.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull)
                return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && IsNull(this);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.Destroyed;

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj) && !PendingDestroy.Contains(obj))
                PendingDestroy.Add(obj);
        }

        /// <summary>
        /// Only the object passed is marked here, and EngineLoop.Reset checks the mark on root game
        /// objects alone, so passing a component or a child keeps nothing, unlike Unity, which
        /// keeps the whole root object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => target.KeepOnLoad = true;

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
                obj.DestroyNow();
        }

        // Runs the destruction Unity performs at the end of the frame.
        internal static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                var pending = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var obj in pending)
                    if (!IsNull(obj))
                        obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
            => Live.OfType<T>().Where(x => !(x is Component c) || c.gameObject.activeInHierarchy).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original is Component component ? component.gameObject : original as GameObject;
            // This stub throws for anything but a game object or a component, unlike Unity, which
            // can also copy other engine objects such as a ScriptableObject.
            if (source == null)
                throw new ArgumentException("Only game objects and components can be instantiated here.");

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = source.CloneHierarchy(map);
            foreach (var pair in map)
                if (pair.Value is Component clone)
                    Remap(clone, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            foreach (var pair in map.Values.OfType<Component>().ToList())
                pair.RunAwake();
            return (T)map[original];
        }

        // Points the fields of a cloned component at the clones of the objects they referred to.
        private static void Remap(Component clone, Dictionary<object, object> map)
        {
            for (var type = clone.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(clone);
                    if (value != null && map.TryGetValue(value, out var replacement))
                        field.SetValue(clone, replacement);
                }
        }
    }
}
