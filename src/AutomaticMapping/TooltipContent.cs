/*
 * Finds the world objects behind a map pin, reads their state and turns it into tooltip text.
 * ResolveSavedObjects ties a saved Flora or Mineral pin that neither mapping module owns to nearby
 * objects: the closest match, or for a flora cluster label a chain of plants that lie within merge
 * range of each other. Read builds a Snapshot with one Member per linked object, taken from the
 * dynamic mapping id, the static mapping keys or those resolved ids, or a NoLink placeholder.
 * ReadMember and ReadObject fill each member from the live instance when it is loaded and from its
 * ZDO otherwise. Format turns the snapshot into translated lines, and Build chains Read and Format
 * with the local player's position and network time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Automatics.Valheim;

namespace Automatics.AutomaticMapping
{
    internal static class PinTooltipContent
    {
        /// <summary>
        /// Reflection accessors for private hit-area lists; Rock5Health is looked up on the element
        /// type of MineRock5's list.
        /// </summary>
        private static readonly AccessTools.FieldRef<MineRock, Collider[]> RockAreas = AccessTools.FieldRefAccess<MineRock, Collider[]>("m_hitAreas");
        private static readonly FieldInfo Rock5Areas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
        private static readonly FieldInfo Rock5Health = AccessTools.Field(Rock5Areas.FieldType.GetGenericArguments()[0], "m_health");

        /// <summary>
        /// Loaded means a live instance; Current and Cached mean ZDO data on server and client;
        /// Removed and NoData mean nothing was found on server and client; NoLink means the pin has
        /// no object.
        /// </summary>
        internal enum ObjectState { Loaded, Current, Cached, NoData, NoLink, Removed }
        /// <summary>
        /// Selects which detail line Format writes for a member; None writes none.
        /// </summary>
        internal enum DetailKind { None, Creature, Pickable, Sections, Health }

        internal sealed class Member
        {
            internal ObjectState State;
            internal DetailKind Kind;
            internal float Health;
            internal float MaxHealth;
            internal int Level;
            internal bool Ready;
            /// <summary>
            /// Seconds left until respawn; null when ready or when no picked time is known.
            /// </summary>
            internal double? RespawnSeconds;
            internal int Remaining;
            internal int Total;
        }

        internal sealed class Snapshot
        {
            internal string Name;
            internal float Distance;
            /// <summary>
            /// HasState gates the not_loaded and no_link lines; MergedFlora makes Format summarize
            /// members as counts instead of one line each.
            /// </summary>
            internal bool HasState;
            internal bool MergedFlora;
            internal readonly List<Member> Members = new List<Member>();
        }

        internal sealed class Content
        {
            internal string Name;
            internal string Text;
        }

        internal sealed class SavedObjects
        {
            internal bool MergedFlora;
            internal readonly List<ZDOID> Ids = new List<ZDOID>();
        }

        internal static Content Build(Minimap.PinData pin, SavedObjects savedObjects = null)
        {
            // Network time is used because its ticks are compared with the picked time stored in
            // ZDOs.
            var snapshot = Read(pin, Player.m_localPlayer.transform.position, ZNet.instance.GetTime(), savedObjects);
            return Format(snapshot, key => Automatics.L10N.Translate(key));
        }

        internal static SavedObjects ResolveSavedObjects(Minimap.PinData pin)
        {
            var objects = new SavedObjects();
            // Pins owned by either mapping module are read through that module in Read, so here an
            // empty result is returned for them.
            if (DynamicObjectMapping.OwnsPin(pin) || StaticObjectMapping.OwnsPin(pin)
                || !TryGetSavedResourceCategory(pin, out PinCategory category))
                return objects;

            // Candidate objects must localize to this label; a flora cluster label replaces it and
            // turns on cluster mode.
            string pinLabel = Localization.instance.Localize(pin.m_name);
            if (category == PinCategory.Flora && PinCategories.TryGetFloraClusterLabel(pin.m_name, out string floraLabel))
            {
                pinLabel = floraLabel;
                objects.MergedFlora = true;
            }

            // Squared so it compares with sqrMagnitude; a range of 10 gives 100.
            float mergeRange = Config.FloraPinMergeRange * (float)Config.FloraPinMergeRange;
            float closest = float.MaxValue;
            var entries = new List<ZDO>();
            var floraMembers = new List<ZDO>();
            // Candidates are the ZDOs FindSectorObjects returns around the pin's zone.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pin.m_pos), new SimulationDistance(1, 0, true), entries, null);
            ValheimObject all = category == PinCategory.Flora ? ValheimObject.Flora : ValheimObject.Mineral;
            foreach (var zdo in entries)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (!prefab)
                    continue;
                Component node = null;
                // Flora needs a Pickable; minerals try MineRock, then MineRock5, then
                // Destructible.
                if (category == PinCategory.Flora)
                    node = prefab.GetComponent<Pickable>();
                else if ((node = prefab.GetComponent<MineRock>()) == null
                    && (node = prefab.GetComponent<MineRock5>()) == null)
                    node = prefab.GetComponent<Destructible>();
                // Kept only if the object name maps to a key and a display name whose stored pin
                // name localizes to the pin label.
                if (!node || !all.GetIdentify(ModUtils.Objects.GetName(node), out string key)
                    || !all.GetName(key, out string mappedName)
                    || Localization.instance.Localize(Map.StoredPinName(mappedName)) != pinLabel)
                    continue;

                if (objects.MergedFlora)
                {
                    floraMembers.Add(zdo);
                    continue;
                }
                // Minerals are measured horizontally against their own footprint radius, flora in
                // 3D against the merge range.
                float distance = category == PinCategory.Mineral
                    ? Utils.DistanceXZ(zdo.GetPosition(), pin.m_pos) : Vector3.Distance(zdo.GetPosition(), pin.m_pos);
                float range = category == PinCategory.Mineral ? MineralSearchRadius(prefab, zdo.GetRotation()) : Config.FloraPinMergeRange;
                // Ids holds at most one id, the closest match so far; a tie replaces the earlier
                // entry.
                if (distance > range || distance > closest)
                    continue;
                objects.Ids.Clear();
                closest = distance;
                objects.Ids.Add(zdo.m_uid);
            }
            if (objects.MergedFlora)
            {
                // The cluster starts with plants within merge range of the pin and grows as each
                // added plant pulls in the rest within range of it; for example with range 5 and
                // plants at 3, 7 and 12 on a line, all three join, but one at 18 does not.
                var cluster = new List<ZDO>();
                // Loops run backwards so RemoveAt does not skip the next entry.
                for (int i = floraMembers.Count - 1; i >= 0; i--)
                    if ((floraMembers[i].GetPosition() - pin.m_pos).sqrMagnitude <= mergeRange)
                    {
                        cluster.Add(floraMembers[i]);
                        floraMembers.RemoveAt(i);
                    }
                // cluster grows during this loop, so Count is re-read on each pass.
                for (int current = 0; current < cluster.Count; current++)
                {
                    for (int i = floraMembers.Count - 1; i >= 0; i--)
                        if ((floraMembers[i].GetPosition() - cluster[current].GetPosition()).sqrMagnitude <= mergeRange)
                        {
                            cluster.Add(floraMembers[i]);
                            floraMembers.RemoveAt(i);
                        }
                }
                foreach (var member in cluster)
                    objects.Ids.Add(member.m_uid);
            }
            return objects;
        }

        private static bool TryGetSavedResourceCategory(Minimap.PinData pin, out PinCategory category)
        {
            category = PinCategory.Animal;
            // Only saved pins with owner id 0 qualify; the localized-name classification is tried
            // only for pins that are not automatic.
            if (!pin.m_save || pin.m_ownerID != 0L
                || !(PinCategories.TryClassify(pin, out category)
                    || !Map.IsAutomaticPin(pin) && PinCategories.TryClassifyLocalizedName(pin.m_name, out category)))
                return false;
            return category == PinCategory.Flora || category == PinCategory.Mineral;
        }

        /// <summary>
        /// Radius is at least 4 and grows to the farthest horizontal distance of any collider
        /// bounding-box corner from the prefab origin, under the object's rotation relative to the
        /// prefab's.
        /// </summary>
        private static float MineralSearchRadius(GameObject prefab, Quaternion rotation)
        {
            float radius = 4f;
            // The source prefab can have a default rotation, so relative
            // geometry must be rotated back into its shared space.
            Quaternion localRotation = rotation * Quaternion.Inverse(prefab.transform.rotation);
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                Bounds bounds;
                switch (collider)
                {
                    case MeshCollider mesh:
                        if (!mesh.sharedMesh)
                            continue;
                        bounds = mesh.sharedMesh.bounds;
                        break;
                    case BoxCollider box:
                        bounds = new Bounds(box.center, box.size);
                        break;
                    case SphereCollider sphere:
                        bounds = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
                        break;
                    case CapsuleCollider capsule:
                        var size = Vector3.one * capsule.radius * 2f;
                        // A capsule's length along its axis is at least its diameter.
                        size[capsule.direction] = Mathf.Max(capsule.height, size[capsule.direction]);
                        bounds = new Bounds(capsule.center, size);
                        break;
                    default:
                        continue;
                }
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner choose the sign on x, y and z; corner 5 (binary
                    // 101) is (+x, -y, +z).
                    Vector3 point = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    Vector3 offset = localRotation * (collider.transform.TransformPoint(point) - prefab.transform.position);
                    radius = Mathf.Max(radius, Utils.DistanceXZ(Vector3.zero, offset));
                }
            }
            return radius;
        }

        internal static Snapshot Read(Minimap.PinData pin, Vector3 playerPosition, DateTime now, SavedObjects savedObjects = null)
        {
            // Distance is horizontal only, and a null pin name becomes an empty string.
            var snapshot = new Snapshot
            {
                Name = Localization.instance.Localize(pin.m_name ?? ""),
                Distance = Vector3.ProjectOnPlane(pin.m_pos - playerPosition, Vector3.up).magnitude
            };
            // Sources are tried in order: dynamic mapping id, static mapping keys, resolved saved
            // ids, then a NoLink placeholder for recognized resource or automatic pins.
            if (DynamicObjectMapping.TryGetPinId(pin, out var dynamicId))
            {
                snapshot.HasState = true;
                snapshot.Members.Add(ReadMember(dynamicId, now));
            }
            else if (StaticObjectMapping.TryGetPinKeys(pin, out var keys))
            {
                foreach (var key in keys)
                    if (key.IsUniqueId())
                        snapshot.Members.Add(ReadMember(key.UniqueId, now));
                // A static pin whose keys hold no unique ids gets no state.
                snapshot.HasState = snapshot.Members.Count > 0;
                snapshot.MergedFlora = snapshot.Members.Count > 1 && StaticObjectMapping.TryGetPinKind(pin, out var kind) && kind == PinKind.Flora;
            }
            else if (savedObjects != null && savedObjects.Ids.Count > 0)
            {
                snapshot.HasState = true;
                snapshot.MergedFlora = savedObjects.MergedFlora;
                for (int index = 0; index < savedObjects.Ids.Count; index++)
                    snapshot.Members.Add(ReadMember(savedObjects.Ids[index], now));
            }
            else if (TryGetSavedResourceCategory(pin, out _) || pin.m_ownerID == 0L && Map.IsAutomaticPin(pin)
                && (!PinCategories.TryClassify(pin, out var category) || category == PinCategory.None || category == PinCategory.Monster
                    || category == PinCategory.Flora || category == PinCategory.Mineral))
            {
                snapshot.HasState = true;
                snapshot.Members.Add(new Member { State = ObjectState.NoLink });
            }
            return snapshot;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsServer() => ZNet.instance.IsServer();

        internal static Member ReadMember(ZDOID id, DateTime now)
        {
            // The live instance is preferred with its own ZDO; otherwise the ZDO from ZDOMan is
            // used with its prefab supplying defaults.
            var loaded = ZNetScene.instance.FindInstance(id);
            var zdo = loaded ? loaded.GetComponent<ZNetView>().GetZDO() : ZDOMan.instance.GetZDO(id);
            var source = loaded ? loaded : zdo != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (!source || zdo == null)
                return new Member { State = IsServer() ? ObjectState.Removed : ObjectState.NoData };
            return ReadObject(source, zdo, loaded, now);
        }

        internal static Member ReadObject(GameObject source, ZDO zdo, bool loaded, DateTime now)
        {
            var member = new Member { State = loaded ? ObjectState.Loaded : IsServer() ? ObjectState.Current : ObjectState.Cached };
            if (source.GetComponent<Character>() is Character character)
            {
                member.Kind = DetailKind.Creature;
                // When unloaded, values come from the ZDO with prefab defaults: health defaults to
                // max health and level to 1.
                member.MaxHealth = loaded ? character.GetMaxHealth() : zdo.GetFloat(ZDOVars.s_maxHealth, character.m_health);
                member.Health = loaded ? character.GetHealth() : zdo.GetFloat(ZDOVars.s_health, member.MaxHealth);
                member.Level = loaded ? character.GetLevel() : zdo.GetInt(ZDOVars.s_level, 1);
            }
            else if (source.GetComponent<Pickable>() is Pickable pickable)
            {
                member.Kind = DetailKind.Pickable;
                member.Ready = loaded ? !pickable.GetPicked() : !zdo.GetBool(ZDOVars.s_picked, pickable.m_defaultPicked);
                long pickedTime = zdo.GetLong(ZDOVars.s_pickedTime, 0L);
                // For example a 300-minute respawn picked 3600 s ago gives 18000 − 3600 = 14400 s;
                // the result never goes below 0.
                if (!member.Ready && pickable.m_respawnTimeMinutes > 0f && pickedTime > 1L)
                    member.RespawnSeconds = Math.Max(0.0, pickable.m_respawnTimeMinutes * 60.0 - (now.Ticks - pickedTime) / (double)TimeSpan.TicksPerSecond);
            }
            else if (source.GetComponent<MineRock>() is MineRock rock)
            {
                member.Kind = DetailKind.Sections;
                // Each section counts as remaining while its "Health"+i value, defaulting to the
                // rock's health, is above zero.
                member.Total = loaded ? RockAreas(rock).Length : (rock.m_areaRoot ? rock.m_areaRoot : rock.gameObject).GetComponentsInChildren<Collider>().Length;
                for (int i = 0; i < member.Total; i++)
                    if (zdo.GetFloat("Health" + i, rock.m_health) > 0f)
                        member.Remaining++;
            }
            else if (source.GetComponent<MineRock5>() is MineRock5 rock5)
            {
                member.Kind = DetailKind.Sections;
                // The stored string is a base64 ZPackage holding a count and then one float per
                // area; without it, the live area list is used, or all colliders count as intact.
                var health = zdo.GetString(ZDOVars.s_health, "");
                if (health.Length > 0)
                {
                    var package = new ZPackage(Convert.FromBase64String(health));
                    member.Total = package.ReadInt();
                    for (int i = 0; i < member.Total; i++)
                        if (package.ReadSingle() > 0f)
                            member.Remaining++;
                }
                else if (loaded)
                {
                    var areas = (System.Collections.IList)Rock5Areas.GetValue(rock5);
                    member.Total = areas.Count;
                    foreach (object area in areas)
                        if ((float)Rock5Health.GetValue(area) > 0f)
                            member.Remaining++;
                }
                else
                    member.Remaining = member.Total = source.GetComponentsInChildren<Collider>().Length;
            }
            else if (source.GetComponent<Destructible>() is Destructible destructible
                && ValheimObject.Mineral.IsDefined(ModUtils.Objects.GetName(destructible)))
            {
                member.Kind = DetailKind.Health;
                // Max health scales with world level; health 100, level 2 and multiplier 0.5 give
                // 100 + 2 × 100 × 0.5 = 200.
                member.MaxHealth = destructible.m_health + Game.m_worldLevel * destructible.m_health * Game.instance.m_worldLevelMineHPMultiplier;
                member.Health = zdo.GetFloat(ZDOVars.s_health, member.MaxHealth);
            }
            return member;
        }

        internal static Content Format(Snapshot snapshot, Func<string, string> translate)
        {
            var lines = new List<string>();
            // Each line is a translated key with the given arguments, formatted with the invariant
            // culture.
            Action<string, object[]> line = (key, args) =>
                lines.Add(string.Format(CultureInfo.InvariantCulture, translate("@text_automatic_mapping_tooltip_" + key), args));
            line("distance", new object[] { snapshot.Distance.ToString("0", CultureInfo.InvariantCulture) });
            bool cached = false, noData = false, noLink = false;
            int ready = 0, count = 0;
            double? earliest = null;
            foreach (var member in snapshot.Members)
            {
                // Removed members are dropped and not counted; NoData and NoLink members count but
                // have Kind None, so they write no detail line.
                if (member.State == ObjectState.Removed)
                    continue;
                count++;
                noData |= member.State == ObjectState.NoData;
                noLink |= member.State == ObjectState.NoLink;
                if (member.Kind == DetailKind.None)
                    continue;
                cached |= member.State == ObjectState.Cached;
                // Merged flora tallies ready members and the shortest respawn time instead of one
                // line per plant.
                if (snapshot.MergedFlora)
                {
                    if (member.Ready)
                        ready++;
                    if (member.RespawnSeconds.HasValue && (!earliest.HasValue || member.RespawnSeconds.Value < earliest.Value))
                        earliest = member.RespawnSeconds;
                    continue;
                }
                switch (member.Kind)
                {
                    case DetailKind.Creature:
                        line("hp", new object[] { member.Health.ToString("0.#", CultureInfo.InvariantCulture), member.MaxHealth.ToString("0.#", CultureInfo.InvariantCulture) });
                        line("level", new object[] { member.Level });
                        break;
                    case DetailKind.Pickable:
                        if (member.Ready)
                            line("ready", Array.Empty<object>());
                        else if (member.RespawnSeconds.HasValue)
                            line("respawn", new object[] { Duration(member.RespawnSeconds.Value, translate) });
                        else
                            line("picked", Array.Empty<object>());
                        break;
                    case DetailKind.Sections:
                        line("sections", new object[] { member.Remaining, member.Total });
                        break;
                    case DetailKind.Health:
                        line("hp", new object[] { member.Health.ToString("0.#", CultureInfo.InvariantCulture), member.MaxHealth.ToString("0.#", CultureInfo.InvariantCulture) });
                        break;
                }
            }
            if (snapshot.MergedFlora && count > 0)
            {
                // If any member lacked data, the ready_known key replaces ready_count; both get
                // the ready count and the total that includes those members.
                line(noData ? "ready_known" : "ready_count", new object[] { ready, count });
                if (earliest.HasValue)
                    line("earliest", new object[] { Duration(earliest.Value, translate) });
            }
            if (snapshot.HasState && noData)
                line("not_loaded", Array.Empty<object>());
            if (snapshot.HasState && noLink)
                line("no_link", Array.Empty<object>());
            if (cached)
                line("outdated", Array.Empty<object>());
            return new Content { Name = snapshot.Name, Text = string.Join("\n", lines) };
        }

        /// <summary>
        /// Rounds up to whole minutes; 61 s gives 2 and 0 s gives 0.
        /// </summary>
        private static string Duration(double seconds, Func<string, string> translate) =>
            string.Format(CultureInfo.InvariantCulture, translate("@text_automatic_mapping_tooltip_duration"), (long)Math.Ceiling(seconds / 60.0));
    }
}
