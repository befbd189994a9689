using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

namespace Automatics.AutomaticMapping
{
    /// <summary>
    /// What an icon is for: an object's internal name, its prefab name and, for a creature, its
    /// level. An unset field matches any object.
    /// </summary>
    internal sealed class Target
    {
        public string name;
        public string prefabName;
        public MetaData metadata;
    }

    internal sealed class MetaData
    {
        public int level;
    }

    /// <summary>
    /// Pin icons of the user's icon pack: Icons/IconPack.json in the plug-in's folder lists a
    /// target and an image for each icon. Each icon is a pin type of its own after the game's.
    /// </summary>
    internal static class IconPack
    {
        private sealed class Icon
        {
            public Target target = null;
            public string sprite = null;
        }

        /// <summary>
        /// Custom pin types are numbered after the game's pin types, so the first loaded icon gets
        /// this count as its value.
        /// </summary>
        private static readonly int VanillaPinTypeCount = System.Enum.GetValues(typeof(Minimap.PinType)).Length;
        private static readonly List<(Target Target, Minimap.PinType Type, Sprite Sprite)> Icons = new List<(Target, Minimap.PinType, Sprite)>();

        internal static void Load()
        {
            // Each load renumbers from scratch, in file order, so a type value holds only until
            // the next load.
            Icons.Clear();
            string directory = Path.Combine(Automatics.ModLocation, "Icons");
            string file = Path.Combine(directory, "IconPack.json");
            if (!File.Exists(file))
            {
                return;
            }

            // IncludeFields is needed because Icon and Target expose public fields, not
            // properties.
            foreach (Icon icon in JsonSerializer.Deserialize<List<Icon>>(File.ReadAllText(file), new JsonSerializerOptions { IncludeFields = true }))
            {
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to the image.
                var texture = new Texture2D(2, 2);
                string image = Path.Combine(directory, icon.sprite ?? "");
                if (icon.target == null || !File.Exists(image) || !texture.LoadImage(File.ReadAllBytes(image)))
                {
                    Automatics.Logger.Warning($"Icon pack: {icon.sprite} is not an image");
                    // A rejected texture is destroyed so a bad entry leaves nothing behind.
                    Object.Destroy(texture);
                    continue;
                }

                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                // The count is taken before the add, so skipped entries leave no gap in the
                // numbering.
                Icons.Add((icon.target, (Minimap.PinType)(VanillaPinTypeCount + Icons.Count), sprite));
            }

            if (Minimap.instance)
            {
                Register(Minimap.instance);
            }
        }

        /// <summary>Gives the map the icons' images for their pin types.</summary>
        internal static void Register(Minimap map)
        {
            foreach (var icon in Icons)
            {
                // Old sprites for the type are removed first, so registering twice leaves one
                // entry per type.
                map.m_icons.RemoveAll(x => x.m_name == icon.Type);
                map.m_icons.Add(new Minimap.SpriteData { m_name = icon.Type, m_icon = icon.Sprite });
            }
        }

        /// <summary>
        /// The first matching icon in file order wins; with no match the game's Icon3 is used.
        /// </summary>
        internal static Minimap.PinType GetPinType(Target target)
        {
            foreach (var icon in Icons)
            {
                if (Matches(icon.Target, target))
                {
                    return icon.Type;
                }
            }

            return Minimap.PinType.Icon3;
        }

        /// <summary>
        /// An unset name or prefab name matches anything; set metadata needs the target to have
        /// metadata with the same level.
        /// </summary>
        private static bool Matches(Target icon, Target target)
        {
            return (string.IsNullOrEmpty(icon.name) || icon.name == target.name)
                && (string.IsNullOrEmpty(icon.prefabName) || icon.prefabName == target.prefabName)
                && (icon.metadata == null || target.metadata != null && icon.metadata.level == target.metadata.level);
        }
    }
}
