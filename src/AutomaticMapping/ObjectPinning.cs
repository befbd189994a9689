/*
 * Lets the local player drop a map pin on whatever the camera is aimed at when the configured pin
 * key is pressed. OnPlayerUpdate checks module state, ownership, input focus and the key, then
 * casts a camera ray into TryPinFromRay. TryResolveFromRay turns the nearest hit into an
 * AimedObject, preferring an enclosing location over the component that was hit, and derives the
 * pin name and icon type from it. TryPinFromRay then looks for an existing static pin, which it
 * may turn into a saved one, and for a flora patch that gets one pin at its centre. It rejects
 * nearby saved duplicates before adding a new saved pin and messaging the player.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Automatics.Valheim;

namespace Automatics.AutomaticMapping
{
    internal static class ObjectPinning
    {
        /// <summary>
        /// Reads the player's private interaction layer mask, so the pin ray hits the same layers
        /// that normal interaction uses.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, int> InteractMask = AccessTools.FieldRefAccess<Player, int>("m_interactMask");

        /// <summary>
        /// Result of resolving a ray hit. Component and Instance refer to the location when one was
        /// resolved, and to the hit component otherwise. UniqueId stays ZDOID.None when the
        /// instance has no ZNetView or ZDO. StoredName holds the stored form of a location name for
        /// matching automatic pins, and equals Name for anything else.
        /// </summary>
        internal sealed class AimedObject
        {
            public Component Component;
            public GameObject Instance;
            public string Name;
            public Vector3 Position;
            public Minimap.PinType Type;
            public ZDOID UniqueId;
            public Location Location;
            public string StoredName;
        }

        internal static void OnPlayerUpdate(Player player, bool takeInput)
        {
            if (!Module.Running)
            {
                return;
            }
            if (!player || player != Player.m_localPlayer || !player.IsOwner())
            {
                return;
            }
            // Input is ignored while the minimap text field has focus, and binding the pin key to
            // None turns the feature off.
            if (!takeInput || Minimap.InTextInput() || Config.PinObjectKey.MainKey == KeyCode.None)
            {
                return;
            }
            if (!Config.PinObjectKey.IsDown())
            {
                return;
            }
            if (!GameCamera.instance)
            {
                return;
            }

            // Any exception raised while resolving or pinning is logged instead of escaping the
            // player update.
            try
            {
                Transform cameraTransform = GameCamera.instance.transform;
                TryPinFromRay(player, new Ray(cameraTransform.position, cameraTransform.forward));
            }
            catch (Exception error)
            {
                Automatics.Logger.Error(string.Format("Failed to pin the object in view\n{0}", error));
            }
        }

        /// <summary>
        /// Returns the pin that was added or re-saved, or null when nothing was pinned. Failed
        /// guards return silently. Misses, duplicates and additions show a centre message.
        /// Re-saving an existing pin only refreshes the map.
        /// </summary>
        internal static Minimap.PinData TryPinFromRay(Player player, Ray ray)
        {
            if (!Module.Running)
            {
                return null;
            }

            if (!player || player != Player.m_localPlayer || !player.IsOwner())
            {
                return null;
            }

            if (!Minimap.instance || Localization.instance == null)
            {
                return null;
            }

            if (!TryResolveFromRay(player, ray, out AimedObject aimed))
            {
                Message(player, "@message_automatic_mapping_pin_no_hit");
                return null;
            }

            // An unowned pin that is not yet saved is promoted by setting its save flag instead of
            // being duplicated. Any other match, or a failed promotion, is reported as a
            // duplicate.
            Minimap.PinData existing = FindStaticPin(aimed);
            if (existing != null)
            {
                if (existing.m_ownerID == 0 && !existing.m_save && StaticObjectMapping.SetSaveFlag(existing))
                {
                    Map.RefreshPins();
                    return existing;
                }

                Message(player, "@message_automatic_mapping_pin_duplicate");
                return null;
            }

            // A flora patch of more than one node gets a single pin at the averaged node position,
            // named with the patch size, instead of a pin on the plant itself.
            if (TryGetPatchPin(aimed, out Vector3 position, out string name))
            {
                Minimap.PinData patchPin = Minimap.instance.AddPin(position, aimed.Type, name, save: true, isChecked: false);
                Message(player, "@message_automatic_mapping_pin_added");
                return patchPin;
            }

            // A saved, non-automatic pin within 2 units whose localized name equals the aimed name
            // counts as a duplicate, so pressing the key twice on the same object adds only one
            // pin.
            Minimap.PinData duplicate = Map.GetClosestPin(aimed.Position, 2f, pin => pin.m_save && !Map.IsAutomaticPin(pin) && Localization.instance.Localize(pin.m_name) == aimed.Name, true);
            if (duplicate != null)
            {
                Message(player, "@message_automatic_mapping_pin_duplicate");
                return null;
            }

            Minimap.PinData pinData = Minimap.instance.AddPin(aimed.Position, aimed.Type, aimed.Name, save: true, isChecked: false);
            Message(player, "@message_automatic_mapping_pin_added");
            return pinData;
        }

        /// <summary>
        /// Fails when the object is not part of a flora network, when the network has a single
        /// node, or when the object's name has no flora identify. The base label falls back to the
        /// prefab name when the registry has no name for that identify.
        /// </summary>
        internal static bool TryGetPatchPin(AimedObject aimed, out Vector3 position, out string name)
        {
            position = Vector3.zero;
            name = null;

            FloraNetwork network = FloraNode.Find(aimed.UniqueId)?.Network;
            if (network == null || network.NodeCount <= 1 || !aimed.Component)
            {
                return false;
            }

            string prefabName = ModUtils.Objects.GetName(aimed.Component);
            if (!ValheimObject.Flora.GetIdentify(prefabName, out string identify))
            {
                return false;
            }

            string baseName = ValheimObject.Flora.GetName(identify, out string label) ? label : prefabName;
            position = PatchCenter(network);
            name = Map.StoredPinName(StaticObjectMapping.ComputeFloraPinName(baseName, network.NodeCount));
            return true;
        }

        /// <summary>
        /// Searches in this order: automatic pins within the location's exterior radius that match
        /// the stored or display name, then the static mapping cache keyed by the unique id, then
        /// flora patch pins within 1 unit of the patch centre. A non-location object without a
        /// network id returns null.
        /// </summary>
        internal static Minimap.PinData FindStaticPin(AimedObject aimed)
        {
            if (aimed.Location)
            {
                return Map.GetClosestPin(aimed.Location.transform.position, aimed.Location.m_exteriorRadius, pin => pin.m_ownerID == 0 && Map.IsAutomaticPin(pin) && (pin.m_name == aimed.StoredName || pin.m_name == aimed.Name), true);
            }

            if (aimed.UniqueId == ZDOID.None)
            {
                return null;
            }

            if (StaticObjectMapping.TryGetCachedPin(new StaticObjectMapping.MapPinIdentify(aimed.UniqueId), out Minimap.PinData cachedPin))
            {
                return cachedPin;
            }

            FloraNetwork network = FloraNode.Find(aimed.UniqueId)?.Network;
            if (network != null)
            {
                Vector3 center = PatchCenter(network);
                return Map.GetClosestPin(center, 1f, pin =>
                {
                    // Only unowned pins that are saved or owned by static mapping qualify. The
                    // name may match directly, or through the base label extracted from a patch
                    // name.
                    if (pin.m_ownerID != 0 || (!pin.m_save && !StaticObjectMapping.OwnsPin(pin)))
                    {
                        return false;
                    }

                    return Localization.instance.Localize(pin.m_name) == aimed.Name || PinCategories.TryGetFloraClusterLabel(pin.m_name, out string patchLabel) && patchLabel == aimed.Name;
                }, true);
            }

            return null;
        }

        /// <summary>
        /// Averages the positions of the valid nodes only. For example, valid nodes at (0,0,0) and
        /// (4,0,2) give (2,0,1). A network with no valid nodes yields Vector3.zero instead of
        /// dividing by zero.
        /// </summary>
        private static Vector3 PatchCenter(FloraNetwork network)
        {
            Vector3 center = Vector3.zero;
            int count = 0;
            foreach (FloraNode node in network.EnumerateNodes())
            {
                if (!node || !node.IsValid())
                {
                    continue;
                }

                center += node.Position;
                count++;
            }

            return count <= 0 ? Vector3.zero : center / count;
        }

        /// <summary>
        /// Picks the nearest hit within Config.PinObjectRange that is not part of the player's own
        /// hierarchy. When the same component and game object as the optional cached object are hit
        /// again, its already localized Name is reused.
        /// </summary>
        internal static bool TryResolveFromRay(Player player, Ray ray, out AimedObject aimed, AimedObject cached = null)
        {
            aimed = null;
            RaycastHit[] hits = Physics.RaycastAll(ray, Config.PinObjectRange, InteractMask(player));
            float closestDistance = float.PositiveInfinity;
            RaycastHit hit = default;
            foreach (RaycastHit candidate in hits)
            {
                if (candidate.collider.transform.IsChildOf(player.transform))
                {
                    continue;
                }

                if (candidate.distance >= closestDistance)
                {
                    continue;
                }

                closestDistance = candidate.distance;
                hit = candidate;
            }

            // A default RaycastHit has no collider, so this branch means every hit was the player
            // or nothing was hit.
            if (!hit.collider)
            {
                return false;
            }

            // Components are looked up in priority order: destructible, interactable, hoverable,
            // then character. The result can be null, for example on bare terrain.
            Component component = hit.collider.GetComponentInParent<IDestructible>() as Component
                ?? hit.collider.GetComponentInParent<Interactable>() as Component
                ?? hit.collider.GetComponentInParent<Hoverable>() as Component
                ?? hit.collider.GetComponentInParent<Character>();

            Component identityComponent = component;
            Vector3 identityPosition = hit.point;
            string identifyName = "";
            // When neither a location nor a component resolves, the pin falls back to an empty
            // name, the Icon3 type and the raw hit point.
            Minimap.PinType identifyType = Minimap.PinType.Icon3;
            if (TryResolveLocation(hit, component, out Location resolvedLocation, out string locationName))
            {
                identityComponent = resolvedLocation;
                identifyName = L10N.TranslateInternalName(locationName);
                identifyType = IconPack.GetPinType(new Target { name = locationName, prefabName = ModUtils.Objects.GetPrefabName(resolvedLocation.gameObject) });
                identityPosition = resolvedLocation.transform.position;
            }
            else if (component)
            {
                string internalName = GetInternalName(hit.collider, component);
                // A localized name cached for this exact object is reused; otherwise the display
                // name is localized again.
                identifyName = cached != null && cached.Instance == component.gameObject && cached.Component == component ? cached.Name : Localization.instance.Localize(GetDisplayName(hit.collider, component, internalName));

                var character = component.GetComponent<Character>();
                identifyType = IconPack.GetPinType(new Target
                {
                    name = internalName,
                    prefabName = ModUtils.Objects.GetPrefabName(component.gameObject),
                    metadata = character ? new MetaData { level = character.GetLevel() } : null,
                });
                identityPosition = component.transform.position;
            }

            // Falls back to the collider's own object when no identity component was found.
            GameObject instance = identityComponent ? identityComponent.gameObject : hit.collider.gameObject;
            ZNetView netView = instance.GetComponent<ZNetView>();
            aimed = new AimedObject
            {
                Component = identityComponent,
                Instance = instance,
                Name = identifyName,
                Position = identityPosition,
                Type = identifyType,
                UniqueId = netView && netView.GetZDO() != null ? netView.GetZDO().m_uid : ZDOID.None,
                Location = resolvedLocation,
                StoredName = resolvedLocation ? Map.StoredPinName(locationName) : identifyName,
            };
            return true;
        }

        /// <summary>
        /// Player-built pieces, characters, mine rocks, minerals, item drops, pickables, trees and
        /// logs are never attributed to a location. Otherwise it checks a Location above the
        /// collider, or the Location under an enclosing LocationProxy. For terrain or
        /// component-less hits it then checks the zone location when indoors, or the nearest active
        /// loaded location. A location counts only when TryGetLocationLabel finds a translated
        /// label.
        /// </summary>
        private static bool TryResolveLocation(RaycastHit hit, Component component, out Location location, out string name)
        {
            location = null;
            name = "";

            var collider = hit.collider;
            var piece = collider.GetComponentInParent<Piece>();
            if ((piece && piece.IsPlacedByPlayer())
                || collider.GetComponentInParent<Character>()
                || collider.GetComponentInParent<MineRock>()
                || collider.GetComponentInParent<MineRock5>()
                || component && ValheimObject.Mineral.GetIdentify(ModUtils.Objects.GetName(component), out _))
            {
                return false;
            }

            if (collider.GetComponentInParent<ItemDrop>() || collider.GetComponentInParent<Pickable>() || collider.GetComponentInParent<TreeBase>() || collider.GetComponentInParent<TreeLog>())
            {
                return false;
            }

            if (!piece)
            {
                Location owner = collider.GetComponentInParent<Location>();
                if (!owner)
                {
                    var proxy = collider.GetComponentInParent<LocationProxy>();
                    if (proxy)
                    {
                        owner = proxy.GetComponentInChildren<Location>();
                    }
                }

                if (owner && TryGetLocationLabel(owner, out name))
                {
                    location = owner;
                    return true;
                }
            }

            // Only terrain hits, hits on pieces not placed by a player, and hits without a
            // component continue past this point.
            if (!piece && component && !collider.GetComponentInParent<Heightmap>())
            {
                return false;
            }

            // Indoors, the location is taken from the zone at the hit point instead of from a
            // distance search.
            if (Character.InInterior(hit.point))
            {
                Location interior = Location.GetZoneLocation(hit.point);
                if (!interior || !TryGetLocationLabel(interior, out name))
                {
                    return false;
                }

                location = interior;
                return true;
            }

            // The closest loaded location is matched against the point's horizontal distance.
            var locations = StaticObjectMapping.LoadedLocations;
            if (locations == null)
            {
                return false;
            }

            Location closestLocation = null;
            float closestDistance = float.PositiveInfinity;
            foreach (Location candidate in locations)
            {
                if (!candidate || !candidate.gameObject.activeInHierarchy)
                {
                    continue;
                }

                float distance = Utils.DistanceXZ(hit.point, candidate.transform.position);
                // The comparison is strict, so a point exactly on the exterior radius lies outside
                // that location.
                if (distance >= candidate.m_exteriorRadius)
                {
                    continue;
                }

                if (distance >= closestDistance)
                {
                    continue;
                }

                closestDistance = distance;
                closestLocation = candidate;
            }

            if (!closestLocation || !TryGetLocationLabel(closestLocation, out name))
            {
                name = "";
                return false;
            }

            location = closestLocation;
            return true;
        }

        /// <summary>
        /// Prefers static mapping's name for the location prefab, then the location's discover
        /// label. Either one must pass IsTranslated, otherwise the name is left empty.
        /// </summary>
        private static bool TryGetLocationLabel(Location location, out string name)
        {
            if (StaticObjectMapping.TryGetLocationName(ModUtils.Objects.GetPrefabName(location.gameObject), out name) && IsTranslated(name))
            {
                return true;
            }

            name = location.m_discoverLabel;
            if (IsTranslated(name))
            {
                return true;
            }

            name = "";
            return false;
        }

        /// <summary>
        /// Rejects blank names and translations that still contain "$" or "@". It also rejects
        /// internal names whose translation only echoes the key: "automatics_" plus the rest for a
        /// key starting with "@", otherwise the key without its first character.
        /// </summary>
        private static bool IsTranslated(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            string translated = L10N.TranslateInternalName(name);
            if (ModUtils.L10N.IsInternalName(name) && translated == (name.StartsWith("@") ? "automatics_" + name.Substring(1) : name.Substring(1)))
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(translated) && !translated.Contains("$") && !translated.Contains("@");
        }

        /// <summary>
        /// A piece's non-empty m_name takes precedence over the component's object name.
        /// </summary>
        private static string GetInternalName(Collider collider, Component component)
        {
            var piece = collider.GetComponentInParent<Piece>();
            if (piece && !string.IsNullOrEmpty(piece.m_name))
            {
                return piece.m_name;
            }

            return ModUtils.Objects.GetName(component);
        }

        /// <summary>
        /// When the internal name is just the prefab name, the hover name is used instead if one
        /// exists. For HoverText the raw m_text is read in place of GetHoverName.
        /// </summary>
        private static string GetDisplayName(Collider collider, Component component, string internalName)
        {
            if (internalName != ModUtils.Objects.GetPrefabName(component.gameObject))
            {
                return internalName;
            }

            var hoverable = collider.GetComponentInParent<Hoverable>();
            string hoverName = hoverable is HoverText text ? text.m_text : hoverable?.GetHoverName();
            if (!string.IsNullOrEmpty(hoverName))
            {
                return hoverName;
            }

            return internalName;
        }

        private static void Message(Player player, string key)
        {
            // Shows the localized message in the centre of the player's screen.
            player.Message(MessageHud.MessageType.Center, L10N.Localize(key));
        }
    }
}
