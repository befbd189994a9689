// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: parts of a GameObject. The
// engine calls a behaviour's Awake when it is added and its Update every frame (EngineLoop).
using System;
using System.Reflection;

namespace UnityEngine
{
    public partial class Component : Object
    {
        private bool _awoken;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        internal Component CloneFor(GameObject owner)
        {
            var clone = (Component)MemberwiseClone();
            clone.gameObject = owner;
            clone._awoken = false;
            clone.Destroyed = false;
            Live.Add(clone);
            clone.OnCloned(this);
            return clone;
        }

        internal virtual void OnCloned(Component original) { }

        internal void RunAwake()
        {
            if (_awoken)
                return;
            _awoken = true;
            Call("Awake");
        }

        internal void Call(string message)
        {
            for (var type = GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }

        internal override void DestroyNow()
        {
            // OnDestroy runs here even when Awake never ran; Unity calls it only on objects that
            // have been active.
            if (this is MonoBehaviour)
                Call("OnDestroy");
            gameObject.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here: changing it calls no OnEnable or OnDisable, as Unity does.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool Started;
    }
}
