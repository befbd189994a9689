using UnityEngine;

namespace Automatics.ModUtils
{
    /// <summary>
    /// Names of the game's objects.
    /// </summary>
    internal static class Objects
    {
        /// <summary>
        /// The internal name of an object ("$enemy_boar") where its component has one, else the
        /// name of its prefab.
        /// </summary>
        public static string GetName(Component component)
        {
            switch (component)
            {
                case Character character:
                    return character.m_name;
                case MineRock rock:
                    return rock.m_name;
                case MineRock5 rock:
                    return rock.m_name;
                case Piece piece:
                    return piece.m_name;
                default:
                    return GetPrefabName(component.gameObject);
            }
        }

        /// <summary>The name of the prefab an object was made from.</summary>
        public static string GetPrefabName(GameObject gameObject)
        {
            return Utils.GetPrefabName(gameObject);
        }
    }
}
