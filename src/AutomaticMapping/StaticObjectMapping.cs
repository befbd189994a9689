/*
 * Keeps unsaved minimap pins on the still objects near the local player: flora patches, minerals,
 * spawners, other objects, portals and locations. At most once per ScanInterval, Update turns
 * colliders in range into candidate entries. Flora is attached as FloraNode components and grouped
 * into one entry per network; loaded locations within horizontal range are added as well.
 * Reconcile matches the candidates to tracked entries by their keys, adds pins for new ones and
 * drops the rest. ByKey and ByPin change only through Track and Forget. A pin made permanent
 * through SetSaveFlag is kept while any of its objects exists, and a saved pin is never removed
 * from the map here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Automatics.Valheim;

namespace Automatics.AutomaticMapping
{
    /// <summary>
    /// Unsaved pins for the flora, minerals, spawners, locations and portals near the player; the
    /// flora of one patch shares a pin. The user makes a pin permanent by pinning what it marks
    /// (SetSaveFlag); the module keeps such a pin until its objects are gone.
    /// </summary>
    internal static class StaticObjectMapping
    {
        private const float ScanInterval = 0.5f;

        /// <summary>
        /// The game's private static list of all locations, read by reflection once.
        /// </summary>
        private static readonly List<Location> Locations = (List<Location>)AccessTools.Field(typeof(Location), "s_allLocations").GetValue(null);

        /// <summary>
        /// Tried in order, and the first registry that labels an object decides its kind; flora,
        /// portals and locations are handled separately.
        /// </summary>
        private static readonly (ValheimObject Registry, PinKind Kind)[] Registries =
        {
            (ValheimObject.Mineral, PinKind.Mineral),
            (ValheimObject.Spawner, PinKind.Spawner),
            (ValheimObject.Other, PinKind.Other),
        };

        /// <summary>
        /// What a pin marks: a networked object by its ZDOID, or a location by its position.
        /// </summary>
        internal readonly struct MapPinIdentify : IEquatable<MapPinIdentify>
        {
            /// <summary>
            /// A key for a networked object; its Position stays zero.
            /// </summary>
            public MapPinIdentify(ZDOID uniqueId)
            {
                UniqueId = uniqueId;
                Position = Vector3.zero;
            }

            /// <summary>
            /// A key for a location; its UniqueId stays ZDOID.None.
            /// </summary>
            public MapPinIdentify(Vector3 position)
            {
                UniqueId = ZDOID.None;
                Position = position;
            }

            public ZDOID UniqueId { get; }
            public Vector3 Position { get; }

            public bool IsUniqueId() => UniqueId != ZDOID.None;

            /// <summary>
            /// Vector3.Equals compares the components exactly, so a position key matches only the
            /// very same position.
            /// </summary>
            public bool Equals(MapPinIdentify other) => UniqueId == other.UniqueId && Position.Equals(other.Position);
            public override bool Equals(object obj) => obj is MapPinIdentify other && Equals(other);
            public override int GetHashCode() => HashCode.Combine(UniqueId, Position);
        }

        /// <summary>
        /// Keys and Targets list every object a pin stands for, such as each node of a flora patch;
        /// Icon chooses the pin type.
        /// </summary>
        private sealed class Entry
        {
            internal PinKind Kind;
            internal string Name;
            internal Vector3 Position;
            internal MapPinIdentify[] Keys;
            internal UnityEngine.Object[] Targets;
            internal Target Icon;
            internal Minimap.PinData Pin;
        }

        /// <summary>
        /// Each key maps to one entry, and the latest entry tracked with that key replaces any
        /// earlier owner.
        /// </summary>
        private static readonly Dictionary<MapPinIdentify, Entry> ByKey = new Dictionary<MapPinIdentify, Entry>();
        private static readonly Dictionary<Minimap.PinData, Entry> ByPin = new Dictionary<Minimap.PinData, Entry>();
        private static float _nextScanTime;

        internal static IEnumerable<Location> LoadedLocations => Locations;

        /// <summary>
        /// Invariant culture keeps the count free of culture formatting: a label L with a count of
        /// 3 gives "L x 3".
        /// </summary>
        internal static string ComputeFloraPinName(string label, int count)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} x {1}", label, count);
        }

        internal static void Update(Player player)
        {
            Minimap map = Minimap.instance;
            // Without a map nothing is scanned, and the timer is not advanced.
            if (!map || Time.time < _nextScanTime)
            {
                return;
            }

            _nextScanTime = Time.time + ScanInterval;
            Vector3 origin = player.transform.position;
            float range = Config.StaticObjectMappingRange;
            var found = new List<Entry>();
            var floraNodes = new List<FloraNode>();
            foreach (Component component in Map.ObjectsInRange(origin, range))
            {
                // Flora is tried first; only objects that do not become flora nodes are described
                // as single entries.
                if (TryAttachFlora(component, out FloraNode node))
                {
                    floraNodes.Add(node);
                }
                else if (TryDescribe(component, out Entry entry))
                {
                    found.Add(entry);
                }
            }

            // Several nodes of one patch yield a single entry. IsValid drops nodes that are
            // destroyed or have left their network, and the entry covers all the network's nodes,
            // even ones outside the range.
            foreach (FloraNetwork network in floraNodes.Where(x => x.IsValid()).Select(x => x.Network).Distinct())
            {
                found.Add(DescribePatch(network));
            }

            foreach (Location location in Locations)
            {
                // Locations are measured by horizontal distance and must be active in the
                // hierarchy.
                if (location && location.gameObject.activeInHierarchy && Utils.DistanceXZ(origin, location.transform.position) <= range
                    && TryGetLocation(ModUtils.Objects.GetPrefabName(location.gameObject), out PinKind kind, out string name))
                {
                    found.Add(new Entry
                    {
                        Kind = kind,
                        Name = Map.StoredPinName(name),
                        Position = location.transform.position,
                        Keys = new[] { new MapPinIdentify(location.transform.position) },
                        Targets = new UnityEngine.Object[] { location },
                        Icon = new Target { name = name, prefabName = ModUtils.Objects.GetPrefabName(location.gameObject) },
                    });
                }
            }

            Reconcile(map, found);
        }

        // Unsaved pins follow what is found; a saved pin stays while any of its objects exists.
        private static void Reconcile(Minimap map, List<Entry> found)
        {
            var kept = new HashSet<Entry>();
            foreach (Entry entry in found)
            {
                // The first tracked entry that owns any of this candidate's keys.
                Entry existing = entry.Keys.Select(x => ByKey.TryGetValue(x, out Entry owner) ? owner : null).FirstOrDefault(x => x != null);
                // A saved pin is kept whatever changed. An unsaved one is kept only if its key set
                // and name are unchanged: a patch of nodes {a,b} that grows to {a,b,c} fails this,
                // gets a new pin, and the old entry is swept out below.
                if (existing != null && (existing.Pin.m_save || existing.Keys.ToHashSet().SetEquals(entry.Keys) && existing.Name == entry.Name))
                {
                    // An unsaved pin follows the candidate's position; a saved pin stays where it
                    // was pinned.
                    existing.Pin.m_pos = existing.Pin.m_save ? existing.Pin.m_pos : entry.Position;
                    kept.Add(existing);
                    continue;
                }

                // A saved pin of the object stands for it, also one the module does not track (pinned
                // by hand, or kept from before the module was switched off): the duplicate test of pinning.
                if (entry.Keys.Any(x => ByKey.TryGetValue(x, out Entry owner) && owner.Pin.m_save)
                    || Map.GetClosestPin(entry.Position, 2f, pin => pin.m_save && !Map.IsAutomaticPin(pin)
                        && Localization.instance.Localize(pin.m_name) == Localization.instance.Localize(entry.Name), true) != null)
                {
                    continue;
                }

                entry.Pin = map.AddPin(entry.Position, IconPack.GetPinType(entry.Icon), entry.Name, false, false);
                Track(entry);
                kept.Add(entry);
            }

            // Entries not matched this scan are dropped, except saved ones while any of their
            // targets still exists.
            foreach (Entry entry in ByPin.Values.ToList())
            {
                if (kept.Contains(entry) || entry.Pin.m_save && entry.Targets.Any(x => x))
                {
                    continue;
                }

                Forget(entry);
                // A saved pin stays on the map and is only no longer tracked.
                if (!entry.Pin.m_save)
                {
                    map.RemovePin(entry.Pin);
                }
            }
        }

        private static bool TryAttachFlora(Component component, out FloraNode node)
        {
            node = null;
            // Only networked objects become flora nodes, since nodes are indexed by their ZDOID.
            ZDOID id = Map.GetUniqueId(component);
            if (id == ZDOID.None || !Map.TryGetIdentify(ValheimObject.Flora, component, out string identify)
                || !Module.Scope.TryAttach(component.gameObject, out node))
            {
                return false;
            }

            // Initialize returns at once for a node that is already in a network, so attaching
            // again on later scans does not rejoin it.
            node.Initialize(identify, id, component);
            return true;
        }

        private static Entry DescribePatch(FloraNetwork network)
        {
            // The network came from a node's Network, so it has at least one node. Its nodes share
            // one Identify, so the first node's label and icon stand for all.
            List<FloraNode> nodes = network.EnumerateNodes().ToList();
            ValheimObject.Flora.GetName(nodes[0].Identify, out string label);
            Vector3 center = Vector3.zero;
            foreach (FloraNode node in nodes)
            {
                center += node.Position;
            }

            // Nodes at x=0 and x=4 give a pin at x=2. A single node is named by its label alone,
            // while three nodes become "label x 3".
            return new Entry
            {
                Kind = PinKind.Flora,
                Name = Map.StoredPinName(nodes.Count > 1 ? ComputeFloraPinName(label, nodes.Count) : label),
                Position = center / nodes.Count,
                Keys = nodes.Select(x => new MapPinIdentify(x.Id)).ToArray(),
                Targets = nodes.Select(x => (UnityEngine.Object)x.Target).ToArray(),
                Icon = Map.GetTarget(nodes[0].Target),
            };
        }

        private static bool TryDescribe(Component component, out Entry entry)
        {
            entry = null;
            PinKind kind = PinKind.Other;
            string label = null;
            // A portal in the parents wins over the registries; an empty portal text falls back to
            // "$piece_portal".
            var portal = component.GetComponentInParent<TeleportWorld>();
            if (portal)
            {
                kind = PinKind.Portal;
                label = string.IsNullOrEmpty(portal.GetText()) ? "$piece_portal" : portal.GetText();
            }
            else
            {
                foreach (var registry in Registries)
                {
                    if (Map.TryGetLabel(registry.Registry, component, out label))
                    {
                        kind = registry.Kind;
                        break;
                    }
                }
            }

            // A null label means neither a portal nor any registry matched, so the object gets no
            // pin.
            if (label == null)
            {
                return false;
            }

            ZDOID id = Map.GetUniqueId(component);
            entry = new Entry
            {
                Kind = kind,
                Name = Map.StoredPinName(label),
                Position = component.transform.position,
                Keys = new[] { id == ZDOID.None ? new MapPinIdentify(component.transform.position) : new MapPinIdentify(id) },
                Targets = new UnityEngine.Object[] { component },
                Icon = Map.GetTarget(component),
            };
            return true;
        }

        private static bool TryGetLocation(string prefabName, out PinKind kind, out string name)
        {
            // Dungeons are tried before spots, and kind is set before each test so it is right
            // whenever one succeeds.
            kind = PinKind.Dungeon;
            if (ValheimObject.Dungeon.GetIdentify(prefabName, out string identify) && ValheimObject.Dungeon.GetName(identify, out name))
            {
                return true;
            }

            kind = PinKind.Spot;
            name = null;
            return ValheimObject.Spot.GetIdentify(prefabName, out identify) && ValheimObject.Spot.GetName(identify, out name);
        }

        internal static bool TryGetLocationName(string prefabName, out string name)
        {
            return TryGetLocation(prefabName, out _, out name);
        }

        private static void Track(Entry entry)
        {
            // Adding fails if the pin is already tracked; each key is simply taken over by this
            // entry.
            ByPin.Add(entry.Pin, entry);
            foreach (MapPinIdentify key in entry.Keys)
            {
                ByKey[key] = entry;
            }
        }

        private static void Forget(Entry entry)
        {
            ByPin.Remove(entry.Pin);
            foreach (MapPinIdentify key in entry.Keys)
            {
                // A key is removed only while this entry owns it, so keys already taken by a newer
                // entry stay mapped.
                if (ByKey.TryGetValue(key, out Entry owner) && owner == entry)
                {
                    ByKey.Remove(key);
                }
            }
        }

        /// <summary>Makes an unsaved pin of the module permanent.</summary>
        internal static bool SetSaveFlag(Minimap.PinData pin)
        {
            // Only unsaved pins of the module qualify; other pins, and ones already saved, return
            // false.
            if (!ByPin.ContainsKey(pin) || pin.m_save)
            {
                return false;
            }

            // From now on Reconcile keeps this pin whatever the scans find, until none of its
            // targets exist.
            pin.m_save = true;
            return true;
        }

        internal static bool TryGetCachedPin(MapPinIdentify key, out Minimap.PinData pin)
        {
            pin = ByKey.TryGetValue(key, out Entry entry) ? entry.Pin : null;
            return pin != null;
        }

        internal static bool OwnsPin(Minimap.PinData pin)
        {
            return pin != null && ByPin.ContainsKey(pin);
        }

        internal static bool TryGetPinKind(Minimap.PinData pin, out PinKind kind)
        {
            bool owned = ByPin.TryGetValue(pin, out Entry entry);
            kind = owned ? entry.Kind : PinKind.Other;
            return owned;
        }

        internal static bool TryGetPinKeys(Minimap.PinData pin, out IReadOnlyList<MapPinIdentify> keys)
        {
            // Null and false for pins the module does not track.
            keys = ByPin.TryGetValue(pin, out Entry entry) ? entry.Keys : null;
            return keys != null;
        }

        internal static void OnRemovePin(Minimap.PinData pin)
        {
            // Called after the map removed the pin, so only the bookkeeping is dropped.
            if (pin != null && ByPin.TryGetValue(pin, out Entry entry))
            {
                Forget(entry);
            }
        }

        /// <summary>Removes the module's unsaved pins and lets go of the saved ones.</summary>
        internal static void Cleanup()
        {
            Minimap map = Minimap.instance;
            foreach (Entry entry in ByPin.Values.ToList())
            {
                Forget(entry);
                // Saved pins stay on the map. As pins the module no longer tracks, they block
                // duplicates through Reconcile's 2 m name test after the module is enabled again.
                if (map && !entry.Pin.m_save)
                {
                    map.RemovePin(entry.Pin);
                }
            }

            // Every flora node lets go of its network, and the node index is emptied.
            FloraNode.Clear();
            // Lets the first Update after re-enabling scan at once.
            _nextScanTime = 0f;
        }
    }
}
