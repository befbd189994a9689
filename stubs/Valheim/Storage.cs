// Stand-in for Valheim's inventory grids (InventoryGui's player grid, InventoryGrid, its
// elements and their click handlers), the server list (ServerListGui), Vector2i and the player's
// custom data. A grid's redraw builds one element per slot from its prefab under m_gridRoot; a
// left click on an element is handed to the game through m_onSelected.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int _x, int _y)
    {
        x = _x;
        y = _y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
}

public partial class Player
{
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
}

public partial class InventoryGui
{
    public InventoryGrid m_playerGrid;
}

public partial class UIInputHandler : MonoBehaviour
{
    // Called by the event system when the element is left-clicked.
    public Action<UIInputHandler> m_onLeftClick;
}

public partial class InventoryElement : MonoBehaviour
{
    public Vector2i Position { get; set; }
}

public partial class InventoryGrid : MonoBehaviour
{
    public Action<InventoryGrid, Vector2i> m_onSelected;
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;

    // The size of the inventory the grid shows.
    public int m_width = 8;
    public int m_height = 4;

    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        if (m_elements.Count == m_width * m_height)
            return;
        foreach (var element in m_elements)
            Destroy(element.gameObject);
        m_elements.Clear();
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
            {
                var element = Instantiate(m_elementPrefab, m_gridRoot).GetComponent<InventoryElement>();
                element.Position = new Vector2i(x, y);
                element.GetComponent<UIInputHandler>().m_onLeftClick += OnLeftClick;
                m_elements.Add(element);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLeftClick(UIInputHandler clickHandler)
    {
        m_onSelected?.Invoke(this, clickHandler.GetComponentInParent<InventoryElement>().Position);
    }
}

public partial class ServerListGui : MonoBehaviour
{
    // The prefab of one listed server; its child "Private" shows the lock of a private server.
    public GameObject m_serverListElement;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}
