// Stand-in for Valheim's characters (Character, Humanoid, Player), the network view (ZNetView),
// the message HUD and the game version. Player.Awake and Player.Update are what the plug-in's
// own hooks patch. Messages shown to the player are kept by MessageHud for the host to read.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Version
{
    public static string CurrentVersion { get; } = "0.218.21";
}

public partial class ZNetView : MonoBehaviour
{
    // Whether this machine owns the object; the stand-in world has one machine.
    public bool m_owner = true;

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => IsValid() && m_owner;
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    public readonly List<string> m_messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(Localization.instance.Localize(text));
    }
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

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (IsOwner())
            UpdatePlacement(TakeInput(), Time.deltaTime);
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
        if (Player.m_localPlayer)
            UpdateCraftingPanel(true);
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_visible = false;
    }
}
