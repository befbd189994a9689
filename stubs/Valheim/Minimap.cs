// Stand-in for Valheim's Minimap: it holds the map's pins (AddPin, RemovePin, m_pins), gives each
// pin a marker on the open map (UpdatePins, every frame), switches between the small and the large
// map (SetMapMode), checks the pin under the pointer on a left click on the large map
// (OnMapLeftClick) and builds the large map's UI as the game's prefab has it: the footer's
// selected-icon images, the public-position toggle and the pin name input. GuiInputField, ZInput
// and Utils stand in for the game's input field, input and helpers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class GuiInputField : TMP_InputField
{
    public UnityEvent OnInputSubmit = new UnityEvent();
    public Action<bool> VirtualKeyboardStateChange;
}

public static partial class ZInput
{
    public static Vector3 pointerPosition => Input.mousePosition;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

public static partial class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int end = name.IndexOfAny(new[] { '(', ' ' });
        return end >= 0 ? name.Substring(0, end) : name;
    }

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        var pending = new List<Transform> { aParent };
        while (pending.Count > 0)
        {
            var current = pending[0];
            pending.RemoveAt(0);
            if (current != aParent && current.name == aName)
                return current;
            if (searchType == IterativeSearchType.DepthFirst)
                pending.InsertRange(0, current.Children);
            else
                pending.AddRange(current.Children);
        }
        return null;
    }

    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 position) => camera.WorldToScreenPoint(position);
}

public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public class PinNameData
    {
        public TMP_Text PinNameText { get; set; }
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public bool m_checked;
        public RectTransform m_uiElement;
    }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    private static Minimap m_instance;

    public MapMode m_mode;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public Image m_selectedIcon0;
    public Image m_selectedIcon1;
    public Image m_selectedIcon2;
    public Image m_selectedIcon3;
    public Image m_selectedIcon4;
    public Toggle m_publicPosition;
    public GuiInputField m_nameInput;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public float m_removeRadius = 128f;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;

    private float m_largeZoom = 0.1f;
    private readonly List<PinData> m_pins = new List<PinData>();

    public static Minimap instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        var canvas = UI("Canvas", transform, typeof(Canvas));
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        m_smallRoot = UI("small", canvas.transform);
        m_largeRoot = UI("large", canvas.transform);
        foreach (var root in new[] { m_smallRoot, m_largeRoot })
        {
            var rect = (RectTransform)root.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            root.SetActive(false);
        }
        m_pinRootSmall = (RectTransform)UI("pin_root", m_smallRoot.transform).transform;
        m_pinRootLarge = (RectTransform)UI("pin_root", m_largeRoot.transform).transform;

        var icons = UI("IconPanel", m_largeRoot.transform);
        var selected = new Image[5];
        for (int i = 0; i < selected.Length; i++)
        {
            var button = UI("Icon" + i, icons.transform, typeof(Button));
            ((RectTransform)button.transform).sizeDelta = new Vector2(32f, 32f);
            ((RectTransform)button.transform).anchoredPosition = new Vector2(i * 40f, -500f);
            selected[i] = UI("Selected", button.transform, typeof(Image)).GetComponent<Image>();
        }
        (m_selectedIcon0, m_selectedIcon1, m_selectedIcon2, m_selectedIcon3, m_selectedIcon4) = (selected[0], selected[1], selected[2], selected[3], selected[4]);

        var toggle = UI("PublicPosition", m_largeRoot.transform, typeof(Toggle));
        ((RectTransform)toggle.transform).sizeDelta = new Vector2(200f, 32f);
        m_publicPosition = toggle.GetComponent<Toggle>();
        m_publicPosition.targetGraphic = UI("Checkbox", toggle.transform, typeof(Graphic)).GetComponent<Graphic>();
        UI("Label", toggle.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = "$map_sharedposition";

        var input = UI("NameInput", m_largeRoot.transform, typeof(GuiInputField));
        m_nameInput = input.GetComponent<GuiInputField>();
        m_nameInput.textComponent = UI("Text", input.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_nameInput.placeholder = UI("Placeholder", input.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        input.SetActive(false);
    }

    private static GameObject UI(string name, Transform parent, params Type[] components)
    {
        var types = new List<Type> { typeof(RectTransform) };
        types.AddRange(components);
        var result = new GameObject(name, types.ToArray());
        result.transform.SetParent(parent, false);
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        SetMapMode(MapMode.Small);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_mode != MapMode.None)
            UpdatePins();
        if (m_mode == MapMode.Large && Input.GetMouseButtonDown(0))
            OnMapLeftClick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick()
    {
        var pos = ScreenToWorldPoint(ZInput.pointerPosition);
        PinData closest = null;
        float closestDistance = m_removeRadius * (m_largeZoom * 2f);
        foreach (var pin in m_pins)
        {
            float distance = Utils.DistanceXZ(pos, pin.m_pos);
            if (pin.m_uiElement && pin.m_uiElement.gameObject.activeInHierarchy && distance < closestDistance)
                (closest, closestDistance) = (pin, distance);
        }
        if (closest != null)
            closest.m_checked = !closest.m_checked;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    // Each pin gets a marker under the pin root of the map that is shown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        var root = m_mode == MapMode.Large ? m_pinRootLarge : m_pinRootSmall;
        foreach (var pin in m_pins)
        {
            if (pin.m_uiElement && pin.m_uiElement.parent != root)
                DestroyPinMarker(pin);
            if (!pin.m_uiElement)
            {
                // Markers are left as bare images here. The game gives each marker the pin's icon
                // and places it at the pin's position on the map.
                var marker = UI("pin", root, typeof(Image));
                pin.m_uiElement = (RectTransform)marker.transform;
            }
        }
    }

    private void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement)
            Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
    }

    public Sprite GetSprite(PinType type) => m_icons.Find(x => x.m_name == type)?.m_icon;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_type = type, m_name = name, m_pos = pos, m_icon = GetSprite(type), m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InTextInput() => m_instance && m_instance.m_mode == MapMode.Large && m_instance.m_nameInput.isFocused;

    // The large map is centred on the player and shows m_largeZoom of the world map's height across
    // the screen.
    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        var center = (Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero);
        float scale = m_largeZoom * m_textureSize * m_pixelSize / Screen.height;
        return new Vector3(center.x + (mousePos.x - Screen.width / 2f) * scale, 0f, center.z + (mousePos.y - Screen.height / 2f) * scale);
    }
}
