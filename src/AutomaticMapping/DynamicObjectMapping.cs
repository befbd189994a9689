/*
 * Keeps unsaved minimap pins on the moving creatures and vehicles near the local player. Each
 * Update call moves every tracked pin onto its object and drops pins whose object is destroyed or
 * out of range. At most once per ScanInterval it then scans colliders in range and pins each
 * untracked object that a registry gives a label. ByObject and ByPin index the same entries and
 * change only together through Forget, and OnRemovePin keeps them in step when the map removes a
 * pin by other means. Cleanup removes all the pins and resets the timer, so the next activation
 * scans at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Automatics.Valheim;

namespace Automatics.AutomaticMapping
{
    /// <summary>
    /// Unsaved pins that follow the animals, monsters and vehicles near the player, and go when
    /// they go or leave the range.
    /// </summary>
    internal static class DynamicObjectMapping
    {
        /// <summary>
        /// Seconds between collider scans; tracked pins still move on every call.
        /// </summary>
        private const float ScanInterval = 0.5f;

        /// <summary>
        /// Tried in this order, and the first registry that labels an object decides its category.
        /// </summary>
        private static readonly (ValheimObject Registry, PinCategory Category)[] Registries =
        {
            (ValheimObject.Animal, PinCategory.Animal),
            (ValheimObject.Monster, PinCategory.Monster),
            (ValheimObject.Vehicle, PinCategory.Vehicle),
        };

        /// <summary>
        /// One tracked object and its pin; Id is the object's ZDOID, or ZDOID.None when no ZNetView
        /// is found in its parents.
        /// </summary>
        private sealed class Entry
        {
            internal Component Target;
            internal ZDOID Id;
            internal PinCategory Category;
            internal Minimap.PinData Pin;
        }

        /// <summary>
        /// Keyed by reference identity, which lets Forget remove the entry of an object that has
        /// already been destroyed.
        /// </summary>
        private static readonly Dictionary<Component, Entry> ByObject = new Dictionary<Component, Entry>(ReferenceEqualityComparer.Instance);
        private static readonly Dictionary<Minimap.PinData, Entry> ByPin = new Dictionary<Minimap.PinData, Entry>();
        /// <summary>
        /// Time.time from which the next scan may run; 0 lets the next call scan at once.
        /// </summary>
        private static float _nextScanTime;

        internal static void Update(Player player)
        {
            Minimap map = Minimap.instance;
            if (!map)
            {
                return;
            }

            Vector3 origin = player.transform.position;
            float range = Config.DynamicObjectMappingRange;
            // A snapshot, because Forget changes ByPin inside the loop.
            foreach (Entry entry in ByPin.Values.ToList())
            {
                // A destroyed target tests false here. With a range of 50, an object at 51 m loses
                // its pin, and a later scan pins it again once it comes back within range.
                if (!entry.Target || Vector3.Distance(origin, entry.Target.transform.position) > range)
                {
                    Forget(entry);
                    // Forget runs first, so the RemovePin patch's call to OnRemovePin finds
                    // nothing left to forget.
                    map.RemovePin(entry.Pin);
                    continue;
                }

                entry.Pin.m_pos = entry.Target.transform.position;
            }

            if (Time.time < _nextScanTime)
            {
                return;
            }

            _nextScanTime = Time.time + ScanInterval;
            // The sphere catches any collider reaching into the range, so the object's own
            // position is checked against the range again.
            foreach (Component component in Map.ObjectsInRange(origin, range))
            {
                if (ByObject.ContainsKey(component) || Vector3.Distance(origin, component.transform.position) > range)
                {
                    continue;
                }

                foreach (var (registry, category) in Registries)
                {
                    // Fails for objects that are not in this registry, and the next registry is
                    // tried.
                    if (!Map.TryGetLabel(registry, component, out string label))
                    {
                        continue;
                    }

                    var entry = new Entry { Target = component, Id = Map.GetUniqueId(component), Category = category };
                    // Not saved with the map; StoredPinName translates the "@" words now, since
                    // the game translates only "$" words when it shows a pin.
                    entry.Pin = map.AddPin(component.transform.position, IconPack.GetPinType(Map.GetTarget(component)), Map.StoredPinName(label), false, false);
                    ByObject.Add(component, entry);
                    ByPin.Add(entry.Pin, entry);
                    // One pin per object, even if a later registry would also label it.
                    break;
                }
            }
        }

        /// <summary>
        /// The null check comes first, because a Dictionary cannot look up a null key.
        /// </summary>
        internal static bool OwnsPin(Minimap.PinData pin)
        {
            return pin != null && ByPin.ContainsKey(pin);
        }

        internal static bool TryGetPinCategory(Minimap.PinData pin, out PinCategory category)
        {
            bool owned = ByPin.TryGetValue(pin, out Entry entry);
            category = owned ? entry.Category : PinCategory.None;
            return owned;
        }

        /// <summary>
        /// Also false for a pin that is owned but whose object had no ZDOID.
        /// </summary>
        internal static bool TryGetPinId(Minimap.PinData pin, out ZDOID id)
        {
            id = ByPin.TryGetValue(pin, out Entry entry) ? entry.Id : ZDOID.None;
            return id != ZDOID.None;
        }

        /// <summary>
        /// Called after the map has removed the pin, so only the bookkeeping is dropped here.
        /// </summary>
        internal static void OnRemovePin(Minimap.PinData pin)
        {
            if (pin != null && ByPin.TryGetValue(pin, out Entry entry))
            {
                Forget(entry);
            }
        }

        private static void Forget(Entry entry)
        {
            ByPin.Remove(entry.Pin);
            ByObject.Remove(entry.Target);
        }

        /// <summary>Removes every pin the module made here.</summary>
        internal static void Cleanup()
        {
            Minimap map = Minimap.instance;
            // Without a map the entries are still forgotten, so none are left behind.
            foreach (Entry entry in ByPin.Values.ToList())
            {
                Forget(entry);
                if (map)
                {
                    map.RemovePin(entry.Pin);
                }
            }

            _nextScanTime = 0f;
        }
    }
}
