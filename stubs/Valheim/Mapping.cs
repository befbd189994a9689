// Stand-in for the Valheim objects the map marks and reads: characters' health and level, pieces,
// locations, pickables, rocks, destructibles, portals, and the world around them (ZNetScene's
// prefabs and loaded instances, ZNet's time, zones, sectors of ZDOs, ZPackage), the camera, the
// enemy HUD (its creature HUD template built as the game's prefab has it) and the UI helpers a
// cloned control carries. State lives in each object's ZDO, as in the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;

public interface IDestructible
{
}

public interface Interactable
{
}

public interface Hoverable
{
    string GetHoverName();
}

public partial class Character : IDestructible
{
    public string m_name = "";
    public float m_health = 10f;

    // The velocity the character moves with; the host sets it.
    public Vector3 m_currentVel;

    public float GetMaxHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health);
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
    public int GetLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
    public Vector3 GetVelocity() => m_currentVel;

    // Dungeon interiors are placed high above the world.
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public bool InInterior() => InInterior(transform.position);
}

public partial class Player
{
    // Every layer: the stand-in world does not sort objects into layers.
    private int m_interactMask = -1;
}

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    public long m_creator;

    public bool IsPlacedByPlayer() => m_creator != 0L;
}

public partial class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public float GetHealthPercentage()
    {
        var view = GetComponent<ZNetView>();
        return !view || !view.IsValid() ? 1f : Mathf.Clamp01(view.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
    }
}

public partial class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;
    public string m_discoverLabel = "";

    private void Awake() => s_allLocations.Add(this);

    private void OnDestroy() => s_allLocations.Remove(this);

    public static Location GetZoneLocation(Vector3 point)
    {
        var zone = ZoneSystem.GetZone(point);
        return s_allLocations.Find(x => ZoneSystem.GetZone(x.transform.position).Equals(zone));
    }
}

public partial class LocationProxy : MonoBehaviour
{
}

public partial class Heightmap : MonoBehaviour
{
}

public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public string m_overrideName = "";
    public bool m_defaultPicked;
    public float m_respawnTimeMinutes;

    public bool GetPicked() => GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_picked, m_defaultPicked);

    /// <summary>
    /// Only m_overrideName is returned here, so it is empty when unset. The game falls back to the
    /// picked item's own name when the override is empty.
    /// </summary>
    public string GetHoverName() => m_overrideName;
}

public partial class MineRock : MonoBehaviour, IDestructible
{
    public string m_name = "";
    public float m_health = 2f;
    public GameObject m_areaRoot;

    private Collider[] m_hitAreas;

    private void Start() => m_hitAreas = (m_areaRoot ? m_areaRoot : gameObject).GetComponentsInChildren<Collider>();
}

public partial class MineRock5 : MonoBehaviour, IDestructible
{
    private class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public string m_name = "";
    public float m_health = 2f;

    private List<HitArea> m_hitAreas;

    private void Awake() => m_hitAreas = GetComponentsInChildren<Collider>().Select(x => new HitArea { m_collider = x, m_health = m_health }).ToList();
}

public partial class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
}

public partial class TreeBase : MonoBehaviour, IDestructible
{
}

public partial class TreeLog : MonoBehaviour, IDestructible
{
}

public partial class TeleportWorld : MonoBehaviour, Interactable
{
    public string GetText() => GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_tag);
}

public partial class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    public string GetHoverName() => Localization.instance.Localize(m_text);
}

public static partial class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
}

// The world's simulation area around a sector: area sectors each way, then distantArea more.
public readonly partial struct SimulationDistance
{
    public SimulationDistance(int area, int distantArea, bool includeCenter)
    {
        Area = area;
        DistantArea = distantArea;
        IncludeCenter = includeCenter;
    }

    public int Area { get; }
    public int DistantArea { get; }
    public bool IncludeCenter { get; }
}

public partial class ZDOMan
{
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            int reach = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (reach == 0 && !distance.IncludeCenter)
                continue;
            if (reach <= distance.Area)
                sectorObjects.Add(zdo);
            else if (reach <= distance.Area + distance.DistantArea)
                distantSectorObjects?.Add(zdo);
        }
    }
}

public partial class ZPackage
{
    private readonly BinaryReader m_reader;

    public ZPackage(byte[] data)
    {
        m_reader = new BinaryReader(new MemoryStream(data));
    }

    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(int hash) => m_prefabs.Find(x => x.name.GetStableHashCode() == hash);

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject FindInstance(ZDOID id)
    {
        var view = FindObjectsOfType<ZNetView>().FirstOrDefault(x => x.GetZDO() != null && x.GetZDO().m_uid == id);
        return view ? view.gameObject : null;
    }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // The world's time in seconds and whether this machine hosts the world; the host sets them.
    public double m_netTime;
    public bool m_isServer = true;

    private void Awake() => instance = this;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public bool IsServer() => m_isServer;
}

public partial class ZoneSystem
{
    public float m_waterLevel = 30f;

    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));

    // The height of the terrain (a Heightmap's collider) under a point.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        var hits = Physics.RaycastAll(new Ray(new Vector3(p.x, 10000f, p.z), Vector3.down), 20000f)
            .Where(x => x.collider.GetComponentInParent<Heightmap>()).ToList();
        height = hits.Count > 0 ? hits.Max(x => x.point.y) : 0f;
        return hits.Count > 0;
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    public float m_worldLevelMineHPMultiplier = 1f;

    private void Awake() => instance = this;
}

public partial class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;

    private Camera m_camera;

    public static GameCamera instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        m_camera = GetComponentInChildren<Camera>();
    }
}

public partial class GuiBar : MonoBehaviour
{
    private float m_value = 1f;
    private Color m_color = Color.white;

    /// <summary>
    /// Only the value and colour are stored here. The game's GuiBar also resizes and tints its bar
    /// image.
    /// </summary>
    public void SetValue(float value) => m_value = Mathf.Clamp01(value);

    public void SetColor(Color color) => m_color = color;
}

public partial class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public TextMeshProUGUI m_name = null;
    }

    private static EnemyHud m_instance;

    public GameObject m_hudRoot;
    public GameObject m_baseHud;

    public static EnemyHud instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        GameObject Part(string name, Transform parent, params Type[] components)
        {
            var part = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            part.transform.SetParent(parent, false);
            return part;
        }
        m_hudRoot = Part("HudRoot", transform);
        m_baseHud = Part("Hud", m_hudRoot.transform);
        foreach (var name in new[] { "level_2", "level_3", "Alerted", "Aware" })
            Part(name, m_baseHud.transform);
        Part("Name", m_baseHud.transform, typeof(TextMeshProUGUI));
        var health = Part("Health", m_baseHud.transform).transform;
        foreach (var name in new[] { "health_fast", "health_slow", "health_fast_friendly" })
            Part(name, health, typeof(GuiBar));
        m_baseHud.SetActive(false);
    }
}

public partial class Localize : MonoBehaviour
{
}

public partial class UIInputHint : MonoBehaviour
{
}

public partial class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
}

public partial class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public partial class InventoryElement
{
    public UITooltip m_tooltip;
}

public partial class Localization
{
    public static event Action OnLanguageChange;

    public string m_language = "English";

    public void SetLanguage(string language)
    {
        // Only the name is stored and listeners are told here. The game's SetLanguage also loads
        // that language's translations.
        m_language = language;
        OnLanguageChange?.Invoke();
    }
}
