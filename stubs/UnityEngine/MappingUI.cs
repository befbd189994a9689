// Stand-in for Unity's UI as the map's controls use it: UnityEvent, Canvas, RectTransform's rect and
// corners, Graphic, Selectable, Button, Toggle, the layout rebuilder and the EventSystem's
// selection. A click on a control is its event's Invoke (what the EventSystem does on a click).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public partial class UnityEvent
    {
        private readonly List<Action> _listeners = new List<Action>();

        public void AddListener(Action call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (var listener in _listeners.ToList())
                listener();
        }
    }

    public partial class UnityEvent<T0>
    {
        private readonly List<Action<T0>> _listeners = new List<Action<T0>>();

        public void AddListener(Action<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var listener in _listeners.ToList())
                listener(arg0);
        }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var parent = transform.parent; parent != null; parent = parent.parent)
                    if (parent.GetComponent<Canvas>() is Canvas canvas)
                        root = canvas;
                return root;
            }
        }

        // Brings every canvas's layout up to date; the stand-in lays nothing out by itself.
        public static void ForceUpdateCanvases() { }
    }

    public partial class Component
    {
        public Component GetComponentInChildren(Type type, bool includeInactive) => gameObject.GetComponentInChildren(type, includeInactive);
    }

    public sealed partial class GameObject
    {
        public Component GetComponentInChildren(Type type, bool includeInactive)
            => GetComponentsInChildren<Component>(includeInactive).FirstOrDefault(type.IsInstanceOfType);
    }

    public partial class Transform
    {
        public bool IsChildOf(Transform parent)
        {
            for (var current = this; current != null; current = current.parent)
                if (current == parent)
                    return true;
            return false;
        }
    }

    public partial class RectTransform
    {
        // The rectangle around the pivot: the anchors' share of the parent's size plus sizeDelta.
        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform owner ? owner.rect.size : Vector2.zero;
                var size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-Vector2.Scale(pivot, size).x, -Vector2.Scale(pivot, size).y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            set
            {
                var offset = value - (anchoredPosition - Vector2.Scale(sizeDelta, pivot));
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            set
            {
                var offset = value - (anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot));
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        // Bottom left, top left, top right, bottom right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            // A null array or one shorter than four throws here; Unity logs an error and writes
            // nothing.
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static partial class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam ? (Vector2)cam.WorldToScreenPoint(worldPoint) : (Vector2)worldPoint;
    }
}

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : MonoBehaviour
    {
        /// <summary>
        /// Only a caller sets this here; Unity sets it itself when an EventSystem is enabled.
        /// </summary>
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Stores the selection only; Unity's SetSelectedGameObject also sends deselect to the old
        /// object and select to the new one, so their OnDeselect and OnSelect handlers run.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public partial struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
    }

    public partial class Selectable : MonoBehaviour
    {
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic { get; set; }
    }

    public partial class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public partial class ToggleGroup : MonoBehaviour
    {
    }

    public partial class Toggle : Selectable
    {
        public class ToggleEvent : Events.UnityEvent<bool> { }

        private bool _isOn;

        public ToggleGroup group { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set
            {
                // The group is ignored here: turning a toggle on leaves the others in its
                // ToggleGroup on, where Unity turns them off.
                if (_isOn == value)
                    return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }

    public static partial class LayoutRebuilder
    {
        // Lays out layout groups at once; the stand-in has none.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine
{
    public static partial class Input
    {
        // The text an input method editor is composing; empty without one.
        public static string compositionString { get; set; } = "";
    }
}
