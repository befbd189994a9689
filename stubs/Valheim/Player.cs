// Stand-in for Valheim's characters (Character, Humanoid, Player), the network view (ZNetView)
// and the game version. Player.Awake and Player.Update are what the plug-in's own hooks patch.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Version
{
    public static string CurrentVersion { get; } = "0.218.21";
}

public partial class ZNetView : MonoBehaviour
{
}

public partial class Character : MonoBehaviour
{
    protected ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}

public partial class Humanoid : Character
{
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !InventoryGui.IsVisible();
}

public partial class Container : MonoBehaviour
{
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    private bool m_visible;

    public Container m_currentContainer;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_visible = true;
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_visible = false;
    }
}
