using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Automatics.Valheim;

namespace Automatics.AutomaticMapping
{
    /// <summary>
    /// The categories the map filter shows and hides pins by; a filter control is made for each.
    /// </summary>
    internal enum PinCategory
    {
        Animal,
        Monster,
        Flora,
        Mineral,
        Spawner,
        Dungeon,
        Spot,
        Vehicle,
        Portal,
        Other,
        None,
    }

    /// <summary>
    /// What a static pin marks.
    /// </summary>
    internal enum PinKind
    {
        Flora,
        Mineral,
        Spawner,
        Dungeon,
        Spot,
        Portal,
        Other,
    }

    /// <summary>
    /// The pins of the game's map as the module sees them.
    /// </summary>
    internal static class Map
    {
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsRef = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        private static readonly Regex PluginWord = new Regex(@"@[A-Za-z0-9_]+");

        internal static IEnumerable<Minimap.PinData> Pins => Minimap.instance ? PinsRef(Minimap.instance) : Enumerable.Empty<Minimap.PinData>();

        /// <summary>
        /// The game translates the "$" words of a pin's name when it shows the pin, but not the
        /// plug-in's "@" words: those are saved translated.
        /// </summary>
        internal static string StoredPinName(string label)
        {
            return string.IsNullOrEmpty(label) ? label : PluginWord.Replace(label, x => L10N.Translate(x.Value));
        }

        internal static bool IsAutomaticPin(Minimap.PinData pin)
        {
            return DynamicObjectMapping.OwnsPin(pin) || StaticObjectMapping.OwnsPin(pin);
        }

        /// <summary>
        /// The pin closest to a position on the ground within a radius that the predicate accepts;
        /// pins the filter or the search hides count only when asked for.
        /// </summary>
        internal static Minimap.PinData GetClosestPin(Vector3 position, float radius, Func<Minimap.PinData, bool> predicate, bool includeHidden)
        {
            Minimap.PinData closest = null;
            float closestDistance = radius;
            foreach (Minimap.PinData pin in Pins)
            {
                if (!includeHidden && !(pin.m_uiElement && pin.m_uiElement.gameObject.activeSelf))
                {
                    continue;
                }

                float distance = Utils.DistanceXZ(position, pin.m_pos);
                if (distance >= closestDistance || predicate != null && !predicate(pin))
                {
                    continue;
                }

                closest = pin;
                closestDistance = distance;
            }

            return closest;
        }

        /// <summary>
        /// Shows or hides the marker of every pin by the category filter and the pin search.
        /// </summary>
        internal static void RefreshPins()
        {
            foreach (Minimap.PinData pin in Pins)
            {
                if (pin.m_uiElement)
                {
                    pin.m_uiElement.gameObject.SetActive(!IsHidden(pin));
                }
            }
        }

        private static bool IsHidden(Minimap.PinData pin)
        {
            if (!Module.Running || !Config.EnableMapEnhancements)
            {
                return false;
            }

            // Classified as the tooltip does: a pin saved by aiming carries the localized name.
            if (!PinCategories.TryClassify(pin, out PinCategory category)
                && (IsAutomaticPin(pin) || !PinCategories.TryClassifyLocalizedName(pin.m_name, out category)))
            {
                category = PinCategory.None;
            }

            return Config.IsMapCategoryHidden(category) || MapFilter.SearchActive && MapFilter.ShouldHideBySearch(pin);
        }

        internal static void OnRemovePin(Minimap.PinData pin)
        {
            MapFilter.OnRemovePin(pin);
            DynamicObjectMapping.OnRemovePin(pin);
            StaticObjectMapping.OnRemovePin(pin);
            Navigation.OnRemovePin(pin);
        }

        /// <summary>
        /// The objects with a collider within a range, each by the component that stands for it.
        /// </summary>
        internal static IEnumerable<Component> ObjectsInRange(Vector3 origin, float range)
        {
            var found = new HashSet<Component>();
            foreach (Collider collider in Physics.OverlapSphere(origin, range))
            {
                Component component = collider.GetComponentInParent<IDestructible>() as Component
                    ?? collider.GetComponentInParent<Interactable>() as Component
                    ?? collider.GetComponentInParent<Hoverable>() as Component;
                if (component && found.Add(component))
                {
                    yield return component;
                }
            }
        }

        /// <summary>
        /// The identifier of an object in a registry, found by its internal name or its prefab name.
        /// </summary>
        internal static bool TryGetIdentify(ValheimObject registry, Component component, out string identify)
        {
            return registry.GetIdentify(ModUtils.Objects.GetName(component), out identify)
                || registry.GetIdentify(ModUtils.Objects.GetPrefabName(component.gameObject), out identify);
        }

        internal static bool TryGetLabel(ValheimObject registry, Component component, out string label)
        {
            label = null;
            return TryGetIdentify(registry, component, out string identify) && registry.GetName(identify, out label);
        }

        internal static Target GetTarget(Component component)
        {
            var character = component.GetComponent<Character>();
            return new Target
            {
                name = ModUtils.Objects.GetName(component),
                prefabName = ModUtils.Objects.GetPrefabName(component.gameObject),
                metadata = character ? new MetaData { level = character.GetLevel() } : null,
            };
        }

        internal static ZDOID GetUniqueId(Component component)
        {
            var netView = component.GetComponentInParent<ZNetView>();
            return netView && netView.GetZDO() != null ? netView.GetZDO().m_uid : ZDOID.None;
        }
    }
}
