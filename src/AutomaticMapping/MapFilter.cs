/*
 * Builds the pin filter controls on the large minimap, and decides which pins a text search hides.
 * Update receives the current Minimap each call. The first time the map is in Large mode, it
 * builds one control per pin category, a search input and a toggle that pins the search. It lays
 * them out again when the root's size changes and refreshes their state. Cleanup removes the
 * controls and resets all static state when the module stops, when map enhancements are off, or
 * when a different Minimap arrives. Typing goes through OnSearchChanged into a lowered search
 * string, which ShouldHideBySearch matches against cached, localized pin names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Automatics.AutomaticMapping {
  internal static class MapFilter {
    internal const string ObjectName = "AutomaticsMapFilter";

    /// <summary>
    /// The label type comes from the declared type of PinNameData.PinNameText. Its text, fontSize
    /// and preferredWidth are read and written by reflection on every control.
    /// </summary>
    private static readonly Type TextType = AccessTools
      .Property(typeof(Minimap.PinNameData), "PinNameText").PropertyType;

    private static readonly PropertyInfo TextProperty =
      AccessTools.Property(TextType, "text");

    private static readonly PropertyInfo FontSizeProperty =
      AccessTools.Property(TextType, "fontSize");

    private static readonly PropertyInfo PreferredWidthProperty =
      AccessTools.Property(TextType, "preferredWidth");

    private static readonly FieldInfo NameInputField =
      AccessTools.Field(typeof(Minimap), "m_nameInput");

    /// <summary>
    /// The input type is the declared type of Minimap.m_nameInput, and every input member below is
    /// resolved against it.
    /// </summary>
    private static readonly Type InputType = NameInputField.FieldType;

    private static readonly PropertyInfo InputTextProperty =
      AccessTools.Property(InputType, "text");

    private static readonly PropertyInfo InputFocusProperty =
      AccessTools.Property(InputType, "isFocused");

    /// <summary>
    /// Together with Input.compositionString, this property and the field below tell whether an IME
    /// composition is still pending.
    /// </summary>
    private static readonly PropertyInfo InputCompositionProperty =
      AccessTools.Property(InputType, "compositionLength");

    private static readonly FieldInfo InputCompositionActiveField =
      AccessTools.Field(InputType, "m_IsCompositionActive");

    private static readonly PropertyInfo InputPlaceholderProperty =
      AccessTools.Property(InputType, "placeholder");

    private static readonly MethodInfo ForceInputLabelUpdate =
      AccessTools.Method(InputType, "ForceLabelUpdate");

    private static readonly List<FilterControl> FilterControls = new List<FilterControl>();
    /// <summary>
    /// Holds one entry per pin: the m_name reference the entry was built from, plus its localized,
    /// lowercased form. Entries are removed by OnRemovePin and cleared on a language change and in
    /// Cleanup.
    /// </summary>
    private static readonly Dictionary<Minimap.PinData, SearchLabel> SearchLabels = new Dictionary<Minimap.PinData, SearchLabel>();
    private static string _searchText = "";
    /// <summary>
    /// Holds the search text trimmed and lowercased. HasSearch is false while it is empty.
    /// </summary>
    private static string _loweredSearch = "";
    /// <summary>
    /// Records the frame on which the search lost focus, so InTextInput still reports text input
    /// for the rest of that frame. A value of -1 means no frame is recorded.
    /// </summary>
    private static int _blockedInputFrame = -1;

    /// <summary>
    /// Counts the values defined in Minimap.PinType. Types from EventArea up to, but not including,
    /// this count are never hidden by search.
    /// </summary>
    private static readonly int VanillaPinTypeCount = Enum.GetValues(typeof(Minimap.PinType)).Length;

    private static Minimap _map;
    private static Vector2 _layoutSize;

    internal static GameObject Root { get; private set; }

    internal static IReadOnlyList<FilterControl> Controls => FilterControls;

    internal static Component SearchInput { get; private set; }
    /// <summary>
    /// Bound in CreateControls to the cloned input's isFocused getter, so focus can be polled
    /// without a reflective call.
    /// </summary>
    private static Func<bool> _searchFocused;
    internal static FilterControl SearchToggle { get; private set; }
    internal static string SearchText => _searchText;
    internal static bool SearchPinned { get; private set; }
    internal static bool HasSearch => _loweredSearch.Length != 0;
    internal static bool SearchFocused =>
      SearchInput && SearchInput.gameObject.activeInHierarchy && _searchFocused();

    internal static bool InTextInput =>
      Module.Running && Config.EnableMapEnhancements && _map &&
      _map.m_mode == Minimap.MapMode.Large &&
      (SearchFocused || _blockedInputFrame == Time.frameCount);

    /// <summary>
    /// The search applies on the large map. In other map modes it applies only while SearchPinned
    /// is set.
    /// </summary>
    internal static bool SearchActive =>
      HasSearch && Minimap.instance &&
      (Minimap.instance.m_mode == Minimap.MapMode.Large || SearchPinned);

    /// <summary>
    /// Returns true when the pin's localized, lowercased name does not contain the search. The
    /// navigation target and the listed transient types are always kept. Example: with the search
    /// "cop", a pin named "Copper" is kept and one named "Tin" is hidden.
    /// </summary>
    internal static bool ShouldHideBySearch(Minimap.PinData pin) {
      // Keep the selected pin findable; transient overlays must not count as map pins.
      if (pin == Navigation.TargetPin) return false;
      var type = pin.m_type;
      if (type == Minimap.PinType.Death || type == Minimap.PinType.Bed ||
          type == Minimap.PinType.Shout || type == Minimap.PinType.Player ||
          type == Minimap.PinType.RandomEvent || type == Minimap.PinType.Ping ||
          (type >= Minimap.PinType.EventArea && (int)type < VanillaPinTypeCount)) return false;

      // The cache hit is checked by reference against m_name, so assigning a new name string
      // rebuilds the entry without comparing text. A null name is localized as an empty string.
      if (!SearchLabels.TryGetValue(pin, out var label) || !ReferenceEquals(label.Name, pin.m_name)) {
        label = new SearchLabel {
          Name = pin.m_name,
          Lowered = Localization.instance.Localize(pin.m_name ?? "").ToLowerInvariant()
        };
        SearchLabels[pin] = label;
      }
      return !label.Lowered.Contains(_loweredSearch);
    }

    internal static void OnRemovePin(Minimap.PinData pin) {
      if (pin != null) SearchLabels.Remove(pin);
    }

    internal static void RefreshSearchPins() {
      // Pin visibility depends on the search only while HasSearch is true, so otherwise no refresh
      // is made.
      if (Module.Running && Config.EnableMapEnhancements && HasSearch) Map.RefreshPins();
    }

    internal static void Update(Minimap map) {
      if (!Module.Running || !Config.EnableMapEnhancements) {
        Cleanup();
        return;
      }

      // The controls were built for another Minimap instance, so they are discarded and rebuilt
      // for this one.
      if (_map && _map != map) Cleanup();

      // Controls are created only while the map is in Large mode. Until then Root is null and
      // nothing else runs.
      if (!Root && map.m_mode == Minimap.MapMode.Large) CreateControls(map);
      if (!Root) return;

      // The size is compared with the one stored by the last LayoutControls, so layout reruns only
      // when the root's rect actually changes.
      if (_layoutSize != ((RectTransform)Root.transform).rect.size) LayoutControls();
      foreach (var control in FilterControls) control.Refresh();
      SearchToggle.Refresh();
    }

    internal static void UpdateInput() {
      if (!SearchFocused) return;

      // Escape closes the search only while it has focus.
      if (ZInput.GetKeyDown(KeyCode.Escape, true)) DefocusSearch();
    }

    /// <summary>
    /// Marks the current frame as blocked, deactivates the field and clears the EventSystem
    /// selection if it still points at the input. It then redraws the label and feeds the current
    /// text back through OnSearchChanged, so the placeholder and the search match what is
    /// displayed.
    /// </summary>
    internal static void DefocusSearch() {
      _blockedInputFrame = Time.frameCount;
      AccessTools.Method(InputType, "DeactivateInputField").Invoke(SearchInput, new object[] { false });
      if (EventSystem.current && EventSystem.current.currentSelectedGameObject == SearchInput.gameObject)
        EventSystem.current.SetSelectedGameObject(null);
      ForceInputLabelUpdate.Invoke(SearchInput, null);
      OnSearchChanged((string)InputTextProperty.GetValue(SearchInput));
    }

    /// <summary>
    /// Submitting is ignored while a composition is pending, whether Unity reports it or the
    /// input's own length or flag does. Confirming a composed character therefore keeps the search
    /// open.
    /// </summary>
    private static void OnSearchSubmitted(string _) {
      if (Input.compositionString.Length != 0 ||
          (int)InputCompositionProperty.GetValue(SearchInput) != 0 ||
          (bool)InputCompositionActiveField.GetValue(SearchInput)) return;
      DefocusSearch();
    }
    internal static void SetSearchText(string text) => InputTextProperty.SetValue(SearchInput, text);

    // Restore the inherited input's native display rules: plain characters can
    // be composed to dead keys, and the placeholder must not overlap its result.
    private static void OnSearchChanged(string text) {
      ((Behaviour)InputPlaceholderProperty.GetValue(SearchInput)).enabled =
        string.IsNullOrEmpty(text) && Input.compositionString.Length == 0 &&
        (int)InputCompositionProperty.GetValue(SearchInput) == 0;
      // The raw text is kept for SearchText. Matching uses the trimmed, lowercased form, so "
      // Copper " becomes "copper".
      _searchText = text;
      var lowered = text.Trim().ToLowerInvariant();
      // Pins are refreshed only when that form changes, so adding surrounding spaces triggers no
      // refresh.
      if (_loweredSearch == lowered) return;
      _loweredSearch = lowered;
      if (Module.Running) Map.RefreshPins();
    }

    /// <summary>
    /// Cached names are localized, so they are dropped. If controls exist, their labels and the
    /// placeholder are translated again, and layout reruns because the widths depend on the text.
    /// </summary>
    internal static void OnLanguageChange() {
      SearchLabels.Clear();
      if (!Root) return;
      foreach (var control in FilterControls) control.LocalizeLabel();
      SearchToggle.LocalizeLabel();
      SetPlaceholder();
      LayoutControls();
      RefreshSearchPins();
    }

    // Reset all cross-world state.
    internal static void Cleanup() {
      _searchText = "";
      _loweredSearch = "";
      SearchPinned = false;
      _blockedInputFrame = -1;
      SearchLabels.Clear();
      if (Root) {
        // Destroy takes effect only at the end of the frame, so the root is deactivated first to
        // hide it at once.
        Root.SetActive(false);
        UnityEngine.Object.Destroy(Root);
      }
      Root = null;
      SearchInput = null; _searchFocused = null; SearchToggle = null;
      _map = null;
      FilterControls.Clear();
    }

    /// <summary>
    /// Clones the parent of m_selectedIcon0 when it has a Button and a child label of TextType, and
    /// otherwise clones m_publicPosition. It makes one control per entry in
    /// PinCategories.Categories, then the search toggle, then the search input.
    /// </summary>
    private static void CreateControls(Minimap map) {
      var selected = map.m_selectedIcon0.transform.parent;
      var prefab = selected.GetComponent<Button>() &&
                   selected.GetComponentInChildren(TextType, true)
        ? selected.gameObject
        : map.m_publicPosition.gameObject;

      _map = map;
      Root = new GameObject(ObjectName, typeof(RectTransform));
      var root = (RectTransform)Root.transform;
      // Root stretches over m_largeRoot with zero offsets, so LayoutControls works in the large
      // map's own area.
      root.SetParent(map.m_largeRoot.transform, false);
      root.anchorMin = Vector2.zero;
      root.anchorMax = Vector2.one;
      root.offsetMin = root.offsetMax = Vector2.zero;

      foreach (var category in PinCategories.Categories) {
        var holder = UnityEngine.Object.Instantiate(prefab, root);
        holder.name = ObjectName + "_" + category;
        FilterControls.Add(new FilterControl(holder, category));
        holder.SetActive(true);
      }

      var toggleHolder = UnityEngine.Object.Instantiate(prefab, root);
      toggleHolder.name = ObjectName + "_PinSearch";
      SearchToggle = new FilterControl(toggleHolder, null);
      toggleHolder.SetActive(true);

      // Clone the native input, then replace every event-bearing delegate with
      // an empty mod-owned delegate.
      var inputHolder = UnityEngine.Object.Instantiate(
        ((Component)NameInputField.GetValue(map)).gameObject, root);
      inputHolder.name = ObjectName + "_Search";
      SearchInput = inputHolder.GetComponent(InputType);
      // Builds the focus delegate from the getter method, bound to this particular input instance.
      _searchFocused = (Func<bool>)Delegate.CreateDelegate(
        typeof(Func<bool>), SearchInput, InputFocusProperty.GetGetMethod());
      DisableInheritedInput(inputHolder);
      ((Selectable)SearchInput).navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };

      foreach (var propertyName in new[] { "onValueChanged", "onEndEdit", "onSubmit", "onSelect", "onDeselect" }) {
        var property = AccessTools.Property(InputType, propertyName);
        property.SetValue(SearchInput, Activator.CreateInstance(property.PropertyType));
      }

      // OnInputSubmit and VirtualKeyboardStateChange are fields, not properties, so they are reset
      // separately. The second one is set to null.
      var field = AccessTools.Field(InputType, "OnInputSubmit");
      field.SetValue(SearchInput, Activator.CreateInstance(field.FieldType));
      AccessTools.Field(InputType, "VirtualKeyboardStateChange").SetValue(SearchInput, null);
      // Escape leaves the typed text in place, and the input is forced to a single line.
      AccessTools.Property(InputType, "restoreOriginalTextOnEscape").SetValue(SearchInput, false);
      AccessTools.Property(InputType, "lineType").SetValue(
        SearchInput, Enum.Parse(AccessTools.Property(InputType, "lineType").PropertyType, "SingleLine"));
      // The text is cleared before any listener is added, and the events now hold empty
      // replacements, so this assignment never reaches OnSearchChanged.
      InputTextProperty.SetValue(SearchInput, "");
      ((UnityEngine.Events.UnityEvent<string>)AccessTools.Property(InputType, "onValueChanged")
        .GetValue(SearchInput)).AddListener(OnSearchChanged);
      ((UnityEngine.Events.UnityEvent<string>)AccessTools.Property(InputType, "onEndEdit")
        .GetValue(SearchInput)).AddListener(_ => DefocusSearch());
      ((UnityEngine.Events.UnityEvent<string>)AccessTools.Property(InputType, "onSubmit")
        .GetValue(SearchInput)).AddListener(OnSearchSubmitted);

      SetPlaceholder();
      inputHolder.SetActive(true);
      // Forces rect sizes and preferred widths to be current before LayoutControls measures them.
      Canvas.ForceUpdateCanvases();
      LayoutControls();
    }

    private static void SetPlaceholder() {
      var placeholder = (Component)AccessTools.Property(InputType, "placeholder").GetValue(SearchInput);
      TextProperty.SetValue(placeholder, L10N.Translate("@text_automatic_mapping_search_placeholder"));
    }

    // Object-wide sweep: Name/input hints may be nested below the root.
    private static void DisableInheritedInput(GameObject root) {
      // Localize components are disabled so the clone's text stays as set here. Hint objects are
      // destroyed and tooltips and gamepad handlers are disabled.
      foreach (var localize in root.GetComponentsInChildren<Localize>(true)) localize.enabled = false;
      foreach (var hint in root.GetComponentsInChildren<UIInputHint>(true))
        UnityEngine.Object.DestroyImmediate(hint.gameObject);
      foreach (var tooltip in root.GetComponentsInChildren<UITooltip>(true)) tooltip.enabled = false;
      foreach (var gamepad in root.GetComponentsInChildren<UIGamePad>(true)) {
        // A gamepad hint is destroyed only when it lies inside this hierarchy, because m_hint may
        // reference an object outside the clone.
        if (gamepad.m_hint && gamepad.m_hint.transform.IsChildOf(root.transform))
          UnityEngine.Object.DestroyImmediate(gamepad.m_hint);
        gamepad.enabled = false;
      }
    }

    /// <summary>
    /// Rects are kept in the root's local space, where y grows upward from yMin at the bottom. The
    /// filter controls flow from 24 units inside the left edge, starting 80 units above the bottom.
    /// The search input and the toggle begin a new row 40 units higher.
    /// </summary>
    private static void LayoutControls() {
      var row = (RectTransform)Root.transform;
      _layoutSize = row.rect.size;
      var occupied = new List<Rect>();
      var footerRow = LocalRect(row, (RectTransform)_map.m_selectedIcon0.transform.parent);
      // Scans every public Minimap field whose name starts with m_selectedIcon and skips any that
      // is not a live Image. footerRow grows to cover the parents of all matching icons.
      foreach (var icon in typeof(Minimap).GetFields()) {
        if (!icon.Name.StartsWith("m_selectedIcon") ||
            !(icon.GetValue(_map) is Image image) || !image) continue;
        var r = LocalRect(row, (RectTransform)image.transform.parent);
        footerRow = Rect.MinMaxRect(
          Mathf.Min(footerRow.xMin, r.xMin), Mathf.Min(footerRow.yMin, r.yMin),
          Mathf.Max(footerRow.xMax, r.xMax), Mathf.Max(footerRow.yMax, r.yMax));
      }
      occupied.Add(footerRow);
      occupied.Add(LocalRect(row, (RectTransform)_map.m_publicPosition.transform));

      var left = row.rect.xMin + 24f;
      var right = row.rect.xMax - 24f;
      var x = left;
      var y = row.rect.yMin + 80f;
      foreach (var control in FilterControls) Place((RectTransform)control.Root.transform, control.Width, row, occupied, left, right, ref x, ref y);
      x = left;
      y += 40f;

      var placeholder = (Component)AccessTools.Property(InputType, "placeholder").GetValue(SearchInput);
      // The search field is at least 260 wide. Otherwise it takes the placeholder's width rounded
      // up plus 32; for example, 301.2 gives 302 + 32 = 334.
      var searchWidth = Mathf.Max(260f,
        Mathf.Ceil((float)PreferredWidthProperty.GetValue(placeholder)) + 32f);
      Place((RectTransform)SearchInput.transform, searchWidth, row, occupied, left, right, ref x, ref y);
      Place((RectTransform)SearchToggle.Root.transform, SearchToggle.Width, row, occupied, left, right, ref x, ref y);
    }

    /// <summary>
    /// Places a 32-high control in a flowing row. If it would pass the right edge, it wraps to the
    /// left on a row 40 units higher. If the candidate overlaps an occupied rect, x jumps 8 past
    /// that rect's right edge and the placement is tried again. Example: at x 24 with an overlap
    /// whose xMax is 150, the next try is at x 158.
    /// </summary>
    private static void Place(RectTransform rect, float width, RectTransform row,
      List<Rect> occupied, float left, float right, ref float x, ref float y) {
      Rect candidate;
      while (true) {
        if (x + width > right) {
          x = left;
          y += 40f;
        }
        candidate = new Rect(x, y, width, 32f);
        var blocked = occupied.FindIndex(other => candidate.Overlaps(other));
        if (blocked < 0) break;
        x = occupied[blocked].xMax + 8f;
      }

      rect.anchorMin = rect.anchorMax = Vector2.zero;
      rect.pivot = Vector2.zero;
      rect.sizeDelta = candidate.size;
      // Bottom-left anchors and pivot make anchoredPosition an offset from the row's minimum
      // corner, so the local position is converted by subtracting row.rect.min.
      rect.anchoredPosition = candidate.position - row.rect.min;
      // Reserves a 4-unit margin on every side, so later controls keep a gap from this one.
      occupied.Add(new Rect(x - 4f, y - 4f, width + 8f, 40f));
      x += width + 8f;
    }

    /// <summary>
    /// Projects the bottom-left and top-right world corners to the screen. An overlay canvas uses a
    /// null camera, as RectTransformUtility expects.
    /// </summary>
    internal static Rect ScreenRect(RectTransform rect) {
      var corners = new Vector3[4];
      rect.GetWorldCorners(corners);
      var canvas = rect.GetComponentInParent<Canvas>().rootCanvas;
      var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
      var min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
      var max = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
      return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }
    /// <summary>
    /// Expresses the same two corners in relativeTo's local space. LayoutControls uses this for
    /// overlap tests.
    /// </summary>
    internal static Rect LocalRect(RectTransform relativeTo, RectTransform rect) {
      var corners = new Vector3[4];
      rect.GetWorldCorners(corners);
      var min = relativeTo.InverseTransformPoint(corners[0]);
      var max = relativeTo.InverseTransformPoint(corners[2]);
      return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    /// <summary>
    /// Wraps one cloned Toggle or Button. With a category it switches that category's hidden state
    /// in the config. With no category it is the search toggle and flips SearchPinned.
    /// </summary>
    internal sealed class FilterControl {
      private readonly Toggle _toggle;
      private readonly Button _button;
      private readonly Graphic _tint;
      private readonly Component _label;

      internal FilterControl(GameObject root, PinCategory? category) {
        Root = root;
        Category = category;

        _label = root.GetComponentInChildren(TextType, true);
        FontSizeProperty.SetValue(_label, 14f);
        AccessTools.Property(TextType, "enableAutoSizing").SetValue(_label, false);
        LocalizeLabel();
        DisableInheritedInput(root);

        var labelRect = (RectTransform)_label.transform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(28f, 2f);
        labelRect.offsetMax = new Vector2(-8f, -2f);

        _toggle = root.GetComponent<Toggle>();
        _button = root.GetComponent<Button>();
        // A Toggle is used when present, otherwise the Button. Keyboard and gamepad navigation are
        // turned off.
        var selectable = _toggle ? (Selectable)_toggle : _button;
        selectable.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
        _tint = selectable.targetGraphic;

        if (_toggle) {
          _toggle.group = null;
          // New event objects drop any listeners copied from the prefab.
          _toggle.onValueChanged = new Toggle.ToggleEvent();
          _toggle.onValueChanged.AddListener(_ => Click());

          var checkmark = (RectTransform)_tint.transform;
          // The checkmark is moved only when it is a child graphic. It becomes 20×20 at the left
          // middle, x 2, inside the label's 28-unit left inset.
          if (checkmark != root.transform) {
            checkmark.anchorMin = checkmark.anchorMax = new Vector2(0f, 0.5f);
            checkmark.pivot = new Vector2(0f, 0.5f);
            checkmark.anchoredPosition = new Vector2(2f, 0f);
            checkmark.sizeDelta = new Vector2(20f, 20f);
          }
        } else {
          _button.onClick = new Button.ButtonClickedEvent();
          _button.onClick.AddListener(Click);
        }

        Refresh();
      }

      internal GameObject Root { get; }
      internal PinCategory? Category { get; }
      internal Color Tint => _tint ? _tint.color : Color.clear;
      internal bool Shown => Category.HasValue ? !Config.IsMapCategoryHidden(Category.Value) : SearchPinned;
      /// <summary>
      /// Takes the label's preferred width rounded up, plus 44 for the checkmark inset and padding.
      /// </summary>
      internal float Width => Mathf.Ceil((float)PreferredWidthProperty.GetValue(_label)) + 44f;

      /// <summary>
      /// The translation key uses the lowercased category name, or the search-pin key when there is
      /// no category.
      /// </summary>
      internal void LocalizeLabel() => TextProperty.SetValue(_label, L10N.Translate(Category.HasValue ?
        "@text_automatic_mapping_filter_" + Category.Value.ToString().ToLowerInvariant() :
        "@text_automatic_mapping_search_pin"));

      internal void Refresh() {
        var shown = Shown;
        // SetIsOnWithoutNotify keeps Refresh from feeding back into Click.
        if (_toggle) _toggle.SetIsOnWithoutNotify(shown);
        if (_tint) _tint.color = shown ? Color.white : Color.gray;
      }

      /// <summary>
      /// For a category, it copies the hidden list, removes the name or adds it if absent, and
      /// writes the list back to the config entry. That control is not refreshed here, so it shows
      /// the new state on the next Update. The search toggle refreshes itself and the pins at once.
      /// </summary>
      private void Click() {
        if (!Module.Running || !Config.EnableMapEnhancements) return;

        if (Category.HasValue) {
          var hidden = new ModUtils.StringList(Config.MapFilterHiddenCategories);
          var category = Category.Value.ToString();
          if (!hidden.Remove(category)) hidden.Add(category);
          Config.MapFilterHiddenCategoriesEntry.Value = hidden;
          return;
        }

        SearchPinned = !SearchPinned;
        Refresh();
        Map.RefreshPins();
      }

      internal void InvokeClick() {
        // Goes through the same event a user click raises. The toggle listener ignores the value
        // it is passed.
        if (_toggle) _toggle.onValueChanged.Invoke(!Shown);
        else _button.onClick.Invoke();
      }
    }

    /// <summary>
    /// Name keeps the exact string reference the entry was built from, for the reference check in
    /// ShouldHideBySearch.
    /// </summary>
    private struct SearchLabel { internal string Name, Lowered; }
  }
}
