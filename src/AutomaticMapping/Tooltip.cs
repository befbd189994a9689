/*
 * Shows a tooltip for the map pin under the pointer on the large minimap and keeps it inside the
 * screen. Update and UpdateAt go through UpdateSafely, which pauses all work for a while after an
 * exception, tears the tooltip down and logs only the first failure. UpdateTooltip does a
 * closest-pin search only when its inputs change or a one-second timer runs out. It takes the text
 * from PinTooltipContent, building the UI object on first use and reusing it afterwards. All state
 * is static: Hide clears the pin and content but keeps the object, DestroyTooltip drops
 * everything, and Cleanup also resets the failure throttle.
 */
using HarmonyLib;
using UnityEngine;
using UI = UnityEngine.UI;
using System;

namespace Automatics.AutomaticMapping
{
    internal static class PinTooltip
    {
        internal const string ObjectName = "AutomaticsPinTooltip";
        /// <summary>
        /// Seconds UpdateSafely skips every update after a failure.
        /// </summary>
        private const float RetryDelay = 5f;

        private static readonly Func<Minimap, Vector3, Vector3> ScreenToWorld =
            AccessTools.MethodDelegate<Func<Minimap, Vector3, Vector3>>(AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint"));
        private static readonly AccessTools.FieldRef<Minimap, float> RemoveRadius = AccessTools.FieldRefAccess<Minimap, float>("m_removeRadius");
        private static readonly AccessTools.FieldRef<Minimap, float> LargeZoom = AccessTools.FieldRefAccess<Minimap, float>("m_largeZoom");
        /// <summary>
        /// The text component type is taken from the type of PinNameData.PinNameText, and
        /// TextProperty sets its text through reflection, so no text component type is named here.
        /// </summary>
        private static readonly Type TextType = AccessTools.Property(typeof(Minimap.PinNameData), "PinNameText").PropertyType;
        private static readonly System.Reflection.PropertyInfo TextProperty = AccessTools.Property(TextType, "text");

        private static Minimap _map;
        private static Component _topic;
        private static Component _text;
        private static RectTransform _body;
        /// <summary>
        /// Inputs of the last closest-pin search; if the next call sees the same values, the search
        /// is skipped.
        /// </summary>
        private static Vector3 _pointer, _world;
        /// <summary>
        /// _refreshAt is the unscaled time when content is rebuilt and a search forced; 0 forces
        /// both on the next update.
        /// </summary>
        private static float _refreshAt, _radius;
        private static float _nextAttemptTime;
        private static bool _errorLogged;

        internal static GameObject Root { get; private set; }
        internal static Minimap.PinData HoveredPin { get; private set; }
        internal static PinTooltipContent.Content Content { get; private set; }
        internal static PinTooltipContent.SavedObjects ResolvedObjects { get; private set; }
        /// <summary>
        /// True only when both components exist and differ; Create already nulls the topic when it
        /// is the text component.
        /// </summary>
        internal static bool HasTopicAndText => _topic && _text && _topic != _text;

        internal static void Update(Minimap map) => UpdateSafely(map, null);

        internal static void UpdateAt(Minimap map, Vector3 pointer) => UpdateSafely(map, pointer);

        private static void UpdateSafely(Minimap map, Vector3? pointer)
        {
            if (Time.unscaledTime < _nextAttemptTime)
                return;
            try
            {
                // UpdateAt supplies an explicit pointer; Update falls back to the current pointer
                // position.
                UpdateTooltip(map, pointer ?? ZInput.pointerPosition);
            }
            catch (Exception ex)
            {
                // On failure the tooltip is destroyed with its own errors swallowed, and only the
                // first failure is logged until Cleanup clears _errorLogged.
                _nextAttemptTime = Time.unscaledTime + RetryDelay;
                try { DestroyTooltip(); }
                catch (Exception) { }
                if (_errorLogged)
                    return;
                _errorLogged = true;
                Automatics.Logger.Error($"Pin tooltip failed and is retried every {RetryDelay}s: {ex}");
            }
        }

        private static void UpdateTooltip(Minimap map, Vector3 pointer)
        {
            if (!Module.Running || !Config.EnableMapEnhancements || !map || map.m_mode != Minimap.MapMode.Large
                || MapFilter.SearchFocused || !Player.m_localPlayer)
            {
                Hide();
                return;
            }
            // A different Minimap instance drops the tooltip made under the old map's canvas and
            // resets the failure state.
            if (_map && _map != map)
                Cleanup();

            Vector3 world = ScreenToWorld(map, pointer);
            bool refresh = Time.unscaledTime >= _refreshAt;
            var hoveredPin = HoveredPin;
            // Search radius grows with zoom; for example a remove radius of 2 at zoom 0.5 gives 2
            // × 0.5 × 2 = 2.
            float radius = RemoveRadius(map) * LargeZoom(map) * 2f;
            bool lookup = pointer != _pointer || world != _world || radius != _radius || refresh
                || hoveredPin != null && (!hoveredPin.m_uiElement || !hoveredPin.m_uiElement.gameObject.activeInHierarchy);
            if (lookup)
                hoveredPin = Map.GetClosestPin(world, radius, null, false);
            _radius = radius;
            _pointer = pointer;
            _world = world;
            if (hoveredPin == null)
            {
                // After a search that found nothing, the next forced search is one second away;
                // Hide zeroes _refreshAt, so the value is restored after it.
                float hideRetryAt = lookup ? Time.unscaledTime + 1f : _refreshAt;
                Hide();
                _refreshAt = hideRetryAt;
                return;
            }

            // ResolvedObjects scans nearby objects, so it is recomputed only when the hovered pin
            // changes; the per-second rebuild reuses the ids.
            bool changed = hoveredPin != HoveredPin;
            if (changed)
                ResolvedObjects = PinTooltipContent.ResolveSavedObjects(hoveredPin);
            HoveredPin = hoveredPin;
            if (!Root)
                Create(map);
            if (changed || refresh || Content == null)
            {
                Content = PinTooltipContent.Build(hoveredPin, ResolvedObjects);
                if (_topic)
                    TextProperty.SetValue(_topic, Content.Name);
                // Without a separate topic component, the name becomes the first line of the body
                // text.
                TextProperty.SetValue(_text, _topic ? Content.Text : Content.Name + "\n" + Content.Text);
                Root.SetActive(true);
                // Rebuilding now lets GetWorldCorners below see the new size in this frame.
                UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_body);
                _refreshAt = Time.unscaledTime + 1f;
            }

            Root.transform.position = pointer;
            _body.GetWorldCorners(Corners);
            Vector3 min = Corners[0], max = Corners[2];
            // Overflow on the low side wins over the high side; for example a right edge at 1950
            // on a 1920-wide screen gives shift.x = -30.
            Vector3 shift = new Vector3(min.x < 0f ? -min.x : max.x > Screen.width ? Screen.width - max.x : 0f,
                min.y < 0f ? -min.y : max.y > Screen.height ? Screen.height - max.y : 0f);
            Root.transform.position += shift;
        }

        /// <summary>
        /// Reused buffer for GetWorldCorners; index 0 is the bottom-left and 2 the top-right
        /// corner.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private static void Create(Minimap map)
        {
            // Clones the item tooltip prefab from the inventory grid element into the canvas that
            // holds the large map.
            GameObject root = UnityEngine.Object.Instantiate(InventoryGui.instance.m_playerGrid.m_elementPrefab
                .GetComponent<InventoryElement>().m_tooltip.m_tooltipPrefab, map.m_largeRoot.GetComponentInParent<Canvas>().transform);
            try
            {
                root.name = ObjectName;
                root.SetActive(false);
                var body = (RectTransform)root.transform.GetChild(0);
                var topicObject = Utils.FindChild(root.transform, "Topic", Utils.IterativeSearchType.DepthFirst);
                var textObject = Utils.FindChild(root.transform, "Text", Utils.IterativeSearchType.DepthFirst);
                var topic = topicObject ? topicObject.GetComponent(TextType) : null;
                var text = textObject ? textObject.GetComponent(TextType) : null;
                // Falls back to any text component, inactive children included, and throws if
                // there is none.
                if (!text)
                    text = root.GetComponentInChildren(TextType, true);
                if (!text)
                    throw new InvalidOperationException("Pin tooltip prefab has no text component");
                if (topic == text)
                    topic = null;
                // Graphics stop taking raycasts, and Localize is disabled because
                // PinTooltipContent already hands over translated text.
                foreach (var graphic in root.GetComponentsInChildren<UI.Graphic>(true))
                    graphic.raycastTarget = false;
                foreach (var localize in root.GetComponentsInChildren<Localize>(true))
                    localize.enabled = false;

                // Fields are set only after every lookup has succeeded; if anything threw before
                // Root was set, finally destroys the clone.
                _map = map;
                _body = body;
                _topic = topic;
                _text = text;
                Root = root;
            }
            finally
            {
                if (Root != root)
                    UnityEngine.Object.Destroy(root);
            }
        }

        internal static void Hide()
        {
            // Keeps the object for reuse; zeroing _refreshAt forces a search and a rebuild on the
            // next update.
            if (Root && Root.activeSelf)
                Root.SetActive(false);
            _refreshAt = 0f;
            HoveredPin = null;
            Content = null;
            ResolvedObjects = null;
        }

        /// <summary>
        /// Forces a search and a content rebuild on the next update.
        /// </summary>
        internal static void Invalidate() => _refreshAt = 0f;

        private static void DestroyTooltip()
        {
            var root = Root;
            Root = null;
            HoveredPin = null;
            Content = null;
            ResolvedObjects = null;
            _map = null;
            _text = null;
            _topic = null;
            _body = null;
            // Every cached value is reset before destruction, so the next update builds from
            // scratch.
            _refreshAt = _radius = 0f;
            _pointer = _world = Vector3.zero;
            if (!root)
                return;
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
        }

        internal static void Cleanup()
        {
            DestroyTooltip();
            // Clears the retry wait and the logged flag, so a later failure runs the next update
            // at once and is logged again.
            _nextAttemptTime = 0f;
            _errorLogged = false;
        }
    }
}
