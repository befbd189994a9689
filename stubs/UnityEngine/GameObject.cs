// Stand-in for UnityEngine.GameObject: holds components and a place in the Transform hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(x => typeof(RectTransform).IsAssignableFrom(x));
            transform = (Transform)AddComponent(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
        }

        public Transform transform { get; private set; }

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Activating here only awakens components not yet awoken; Unity also calls OnEnable on
            // activation and OnDisable on deactivation, which this stub never calls.
            _activeSelf = value;
            if (activeInHierarchy)
                foreach (var component in GetComponentsInChildren<Component>(false))
                    component.RunAwake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, nonPublic: true);
            component.gameObject = this;
            Components.Add(component);
            if (transform != null && activeInHierarchy)
                component.RunAwake();
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject target, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !target.activeInHierarchy)
                return;
            result.AddRange(target.Components.OfType<T>());
            foreach (var child in target.transform.Children)
                Collect(child.gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var current = transform; current != null; current = current.parent)
                if (includeInactive || current.gameObject.activeInHierarchy)
                {
                    var found = current.gameObject.GetComponent<T>();
                    if (found != null)
                        return found;
                }
            return default;
        }

        internal GameObject CloneHierarchy(Dictionary<object, object> map)
        {
            var copy = new GameObject(name) { layer = layer, _activeSelf = _activeSelf };
            map[this] = copy;
            copy.transform.DestroyNow();
            foreach (var component in Components)
            {
                var clone = component.CloneFor(copy);
                copy.Components.Add(clone);
                map[component] = clone;
            }
            copy.transform = (Transform)map[transform];
            foreach (var child in transform.Children.ToList())
                child.gameObject.CloneHierarchy(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal override void DestroyNow()
        {
            foreach (var child in transform.Children.ToList())
                child.gameObject.DestroyNow();
            foreach (var component in Components.ToList())
                component.DestroyNow();
            transform.SetParent(null, false);
            base.DestroyNow();
        }
    }
}
