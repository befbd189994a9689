/*
 * Draws a floating label above a world object: its localized name, the distance in whole meters
 * and a health bar, on a clone of EnemyHud's base HUD. Ensure must succeed before Show is called.
 * Ensure rebuilds the clone when it is missing or when EnemyHud.instance has changed, hides the
 * level and alert markers, and returns false when there is no HUD. GetPosition caches a height
 * offset per object. TryGetScreenPoint projects a position to the screen and rejects points
 * outside the view. Destroy resets all state.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Automatics.AutomaticMapping {
  // Copy of the enemy HUD template owned by EnemyHud.
  internal sealed class MappingOverlay {
    private static readonly AccessTools.FieldRef<GameCamera, Camera> CameraRef =
      AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");

    private static readonly Type NameType = AccessTools.Field(
      AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_name").FieldType;
    private static readonly PropertyInfo NameTextProperty =
      AccessTools.Property(NameType, "text");

    private readonly string _objectName;
    private EnemyHud _hud;
    private Component _nameText;
    private GuiBar _healthFast, _healthSlow, _healthFriendly;
    private string _rawName, _displayName;
    private GameObject _boundsInstance;
    private float _boundsTopOffset;
    /// <summary>
    /// Starts at int.MinValue so that the first Show always writes the text.
    /// </summary>
    private int _meters = int.MinValue;

    internal MappingOverlay(string objectName) => _objectName = objectName;
    internal GameObject Root { get; private set; }

    internal bool Ensure() {
      var hud = EnemyHud.instance;
      // The clone is reused only while it exists and belongs to the same live EnemyHud.
      if (Root && _hud == hud && hud) return true;

      Destroy();
      if (!hud) return false;

      _hud = hud;
      Root = UnityEngine.Object.Instantiate(hud.m_baseHud, hud.m_hudRoot.transform);
      Root.name = _objectName;
      Root.SetActive(true);

      var transform = Root.transform;
      transform.Find("level_2").gameObject.SetActive(false);
      transform.Find("level_3").gameObject.SetActive(false);
      transform.Find("Alerted").gameObject.SetActive(false);
      transform.Find("Aware").gameObject.SetActive(false);

      _nameText = transform.Find("Name").GetComponent(NameType);
      _healthFast = transform.Find("Health/health_fast").GetComponent<GuiBar>();
      _healthSlow = transform.Find("Health/health_slow").GetComponent<GuiBar>();
      _healthFast.gameObject.SetActive(true);
      _healthFast.SetColor(Color.white);
      _healthSlow.SetColor(Color.white);

      var friendly = transform.Find("Health/health_fast_friendly");
      if (friendly) {
        _healthFriendly = friendly.GetComponent<GuiBar>();
        _healthFriendly.SetColor(Color.white);
        friendly.gameObject.SetActive(false);
      }
      SetVisible(false);
      return true;
    }

    internal void Show(string rawName, float distance, Vector3 screenPoint, float health) {
      var meters = Mathf.RoundToInt(distance);
      // The text is rebuilt only when the name reference or the rounded distance changes. Example:
      // 12.6 m rounds to 13 and shows "Name [13m]". Newlines in the name become spaces before it
      // is localized.
      if (!ReferenceEquals(rawName, _rawName) || meters != _meters) {
        if (!ReferenceEquals(rawName, _rawName)) {
          _rawName = rawName;
          var name = (rawName ?? string.Empty).Replace("\n", " ").Trim();
          _displayName = Localization.instance != null ? Localization.instance.Localize(name) : name;
        }
        _meters = meters;
        NameTextProperty.SetValue(_nameText, _displayName + " [" + meters + "m]");
      }
      _healthFast.SetValue(health);
      _healthSlow.SetValue(health);
      if (_healthFriendly) _healthFriendly.SetValue(health);
      Root.transform.position = screenPoint;
      SetVisible(true);
    }

    /// <summary>
    /// Only player-placed pieces with a WearNTear report a health percentage. Anything else reports
    /// 1, which means full.
    /// </summary>
    internal static float GetHealth(GameObject instance) {
      var piece = instance ? instance.GetComponent<Piece>() : null;
      var wearNTear = piece && piece.IsPlacedByPlayer()
        ? piece.GetComponent<WearNTear>() : null;
      return wearNTear ? wearNTear.GetHealthPercentage() : 1f;
    }

    /// <summary>
    /// The offset is computed again only for a new object and is added to the object's current
    /// position. It is the top of the combined bounds of enabled, non-particle renderers plus 0.4,
    /// or 2 when there are none. Example: a pivot at y 10 and a bounds top at 13 give an offset of
    /// 3.4.
    /// </summary>
    internal Vector3 GetPosition(GameObject instance) {
      if (instance != _boundsInstance) {
        _boundsInstance = instance;
        _boundsTopOffset = 2f;
        var initialized = false;
        var bounds = new Bounds();
        foreach (var renderer in instance.GetComponentsInChildren<Renderer>()) {
          if (!renderer.enabled || renderer is ParticleSystemRenderer) continue;
          if (!initialized) { bounds = renderer.bounds; initialized = true; }
          else bounds.Encapsulate(renderer.bounds);
        }
        if (initialized)
          _boundsTopOffset = bounds.max.y - instance.transform.position.y + 0.4f;
      }
      return instance.transform.position + Vector3.up * _boundsTopOffset;
    }

    internal static bool TryGetScreenPoint(Vector3 position, out Vector3 screenPoint) {
      screenPoint = default;
      // Prefers the GameCamera's camera and falls back to Camera.main. The point is rejected when
      // it is behind the camera (z ≤ 0) or outside the 0–1 viewport.
      var camera = GameCamera.instance ? CameraRef(GameCamera.instance) : Camera.main;
      if (!camera) camera = Camera.main;
      if (!camera) return false;

      var viewport = camera.WorldToViewportPoint(position);
      if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f ||
          viewport.y < 0f || viewport.y > 1f) return false;

      screenPoint = Utils.WorldToScreenPointScaled(camera, position);
      return true;
    }

    internal void SetVisible(bool visible) {
      if (Root) Root.SetActive(visible);
    }

    internal void Destroy() {
      SetVisible(false);
      if (Root) UnityEngine.Object.Destroy(Root);
      Root = null; _hud = null; _nameText = null;
      _healthFast = _healthSlow = _healthFriendly = null;
      // _displayName becomes an empty string rather than null, and _meters is reset so the next
      // Show writes the text again.
      _rawName = null; _displayName = string.Empty; _meters = int.MinValue;
      _boundsInstance = null;
    }
  }
}
