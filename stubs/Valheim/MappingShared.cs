// Stand-in for Valheim's Vector2i and the inventory GUI's player grid, as Storage's
// stubs/Valheim/Storage.cs declares them (the same declarations, for the mapping module's pin
// tooltip, which copies the grid elements' tooltip): drop this file when both are merged.
using System;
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

public partial class InventoryGui
{
    public InventoryGrid m_playerGrid;
}

public partial class InventoryElement : MonoBehaviour
{
}

public partial class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}
