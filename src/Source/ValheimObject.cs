/*
 * Holds registries of the game's objects, one per sort, filled from a JSON map of registry key to
 * identifier to [label, names...]. Load reads the file once, rebuilds every registry from its part
 * (or from nothing when the key is absent) and raises OnChanged for each in turn. GetIdentify maps
 * any known name to its identifier, and GetName maps an identifier to its label. Until Load runs,
 * every lookup misses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Automatics.Valheim
{
    /// <summary>
    /// One kind of object of the game: the label it is shown by and the names (prefab names and
    /// the game's "$" names) it is known by.
    /// </summary>
    internal sealed class ObjectElement
    {
        public string identifier;
        public string label;
        /// <summary>
        /// The identifier first, then the whole JSON array, label included: "boar": ["Boar",
        /// "$enemy_boar"] gives matches ["boar", "Boar", "$enemy_boar"].
        /// </summary>
        public string[] matches;
    }

    /// <summary>
    /// A registry of the game's objects of one sort, read from the object list that ships with the
    /// plug-in (ValheimObjects.json: for each registry, identifier → [label, names...]).
    /// </summary>
    internal sealed class ValheimObject
    {
        public static readonly ValheimObject Animal = new ValheimObject("animal");
        public static readonly ValheimObject Monster = new ValheimObject("monster");
        public static readonly ValheimObject Flora = new ValheimObject("flora");
        public static readonly ValheimObject Mineral = new ValheimObject("mineral");
        public static readonly ValheimObject Spawner = new ValheimObject("spawner");
        public static readonly ValheimObject Dungeon = new ValheimObject("dungeon");
        public static readonly ValheimObject Spot = new ValheimObject("spot");
        public static readonly ValheimObject Vehicle = new ValheimObject("vehicle");
        public static readonly ValheimObject Other = new ValheimObject("other");

        /// <summary>
        /// Load walks this array, so OnChanged fires in this order.
        /// </summary>
        private static readonly ValheimObject[] Registries = { Animal, Monster, Flora, Mineral, Spawner, Dungeon, Spot, Vehicle, Other };

        /// <summary>Raised for each registry whose objects were read anew.</summary>
        public static event Action<ValheimObject> OnChanged;

        private readonly string _key;
        private List<ObjectElement> _elements = new List<ObjectElement>();
        private Dictionary<string, ObjectElement> _byName = new Dictionary<string, ObjectElement>();
        private Dictionary<string, ObjectElement> _byIdentifier = new Dictionary<string, ObjectElement>();

        private ValheimObject(string key)
        {
            _key = key;
        }

        public IEnumerable<ObjectElement> GetAllElements() => _elements;

        public bool GetIdentify(string name, out string identify)
        {
            // A null name gives false and a null identifier.
            identify = name != null && _byName.TryGetValue(name, out var element) ? element.identifier : null;
            return identify != null;
        }

        public bool GetName(string identify, out string label)
        {
            label = identify != null && _byIdentifier.TryGetValue(identify, out var element) ? element.label : null;
            return label != null;
        }

        public bool IsDefined(string name) => GetIdentify(name, out _);

        public static void Load(string path)
        {
            var list = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string[]>>>(File.ReadAllText(path));
            foreach (var registry in Registries)
            {
                // A registry missing from the file is emptied and still raises OnChanged.
                registry.Set(list.TryGetValue(registry._key, out var objects) ? objects : new Dictionary<string, string[]>());
                OnChanged?.Invoke(registry);
            }
        }

        private void Set(Dictionary<string, string[]> objects)
        {
            // The label is the array's first entry, so each array needs at least one.
            _elements = objects.Select(x => new ObjectElement { identifier = x.Key, label = x.Value[0], matches = x.Value.Prepend(x.Key).ToArray() }).ToList();
            // The identifiers come from a JSON dictionary's keys, so they are unique here.
            _byIdentifier = _elements.ToDictionary(x => x.identifier);
            _byName = new Dictionary<string, ObjectElement>();
            foreach (var element in _elements)
                foreach (var name in element.matches)
                    _byName.TryAdd(name, element);
        }
    }
}
