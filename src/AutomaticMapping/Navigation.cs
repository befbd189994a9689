using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Automatics.AutomaticMapping
{
    /// <summary>
    /// The pin the player navigates to; cleared when the pin is removed.
    /// </summary>
    internal static class Navigation
    {
        internal const string OverlayName = "AutomaticsNavigationOverlay";

        private static readonly Func<Minimap, Vector3, Vector3> ScreenToWorld =
            AccessTools.MethodDelegate<Func<Minimap, Vector3, Vector3>>(AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint"));
        private static readonly AccessTools.FieldRef<Minimap, float> RemoveRadius = AccessTools.FieldRefAccess<Minimap, float>("m_removeRadius");
        private static readonly AccessTools.FieldRef<Minimap, float> LargeZoom = AccessTools.FieldRefAccess<Minimap, float>("m_largeZoom");

        private static PinTooltipContent.SavedObjects _savedObjects;

        internal static Minimap.PinData TargetPin { get; private set; }

        internal static MappingOverlay Overlay { get; private set; }

        /// <summary>
        /// A click on the large map while the navigation key is held chooses the pin under the
        /// pointer as the target, or clears it when it is the target already; true when it did.
        /// </summary>
        internal static bool OnMapClick(Minimap map)
        {
            Player player = Player.m_localPlayer;
            if (!player || !Config.NavigationKey.IsPressed())
            {
                return false;
            }

            float radius = RemoveRadius(map) * LargeZoom(map) * 2f;
            Minimap.PinData pin = Map.GetClosestPin(ScreenToWorld(map, ZInput.pointerPosition), radius, null, false);
            if (pin == null)
            {
                return false;
            }

            bool cleared = pin == TargetPin;
            TargetPin = cleared ? null : pin;
            _savedObjects = null;
            string message = cleared ? "@message_automatic_mapping_navigation_cleared" : "@message_automatic_mapping_navigation_set";
            player.Message(MessageHud.MessageType.Center, string.Format(L10N.Translate(message), L10N.Localize(pin.m_name)));
            return true;
        }

        /// <summary>
        /// Each frame: the guide leads toward the target and the overlay marks its object while
        /// in view; both hide without a target or on the large map.
        /// </summary>
        internal static void Update(Minimap map)
        {
            // A target not on this map went with the world it belonged to.
            if (TargetPin != null && !Map.Pins.Contains(TargetPin))
            {
                OnRemovePin(TargetPin);
            }

            Player player = Player.m_localPlayer;
            if (TargetPin == null || !player || map.m_mode == Minimap.MapMode.Large)
            {
                Hide();
                return;
            }

            NavigationGuide.Update(player, TargetPin.m_pos);

            GameObject instance = FindObject(TargetPin);
            Overlay ??= new MappingOverlay(OverlayName);
            if (!instance || !Overlay.Ensure() || !MappingOverlay.TryGetScreenPoint(Overlay.GetPosition(instance), out Vector3 screenPoint))
            {
                Overlay.SetVisible(false);
                return;
            }

            float distance = Vector3.Distance(player.transform.position, instance.transform.position);
            Overlay.Show(TargetPin.m_name, distance, screenPoint, MappingOverlay.GetHealth(instance));
        }

        // The loaded object the pin marks: the module's own pins know theirs; a saved pin is matched
        // to the objects around it.
        private static GameObject FindObject(Minimap.PinData pin)
        {
            ZNetScene scene = ZNetScene.instance;
            if (DynamicObjectMapping.TryGetPinId(pin, out ZDOID id))
            {
                return scene.FindInstance(id);
            }

            if (StaticObjectMapping.TryGetPinKeys(pin, out var keys))
            {
                return keys.Select(x => x.IsUniqueId() ? scene.FindInstance(x.UniqueId)
                    : StaticObjectMapping.LoadedLocations.FirstOrDefault(l => l && l.transform.position == x.Position)?.gameObject).FirstOrDefault(x => x);
            }

            // The objects around a far pin are not loaded yet when it is chosen: look again until one is.
            GameObject found = _savedObjects?.Ids.Select(scene.FindInstance).FirstOrDefault(x => x);
            if (!found)
            {
                _savedObjects = PinTooltipContent.ResolveSavedObjects(pin);
                found = _savedObjects.Ids.Select(scene.FindInstance).FirstOrDefault(x => x);
            }

            return found;
        }

        private static void Hide()
        {
            NavigationGuide.Hide();
            Overlay?.SetVisible(false);
        }

        internal static void OnRemovePin(Minimap.PinData pin)
        {
            if (pin == TargetPin)
            {
                TargetPin = null;
                _savedObjects = null;
                Hide();
            }
        }

        internal static void Cleanup()
        {
            TargetPin = null;
            _savedObjects = null;
            Overlay?.Destroy();
            Overlay = null;
        }
    }
}
