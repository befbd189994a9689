// Stand-in for Valheim's building: Piece and its requirements, the hammer's PieceTable, the
// player's place mode (Player.UpdatePlacement places the selected piece on a left click; the host
// sets m_placementStatus where the game would test the ghost's spot), the build HUD's piece info
// (its requirement elements kept as their text) and the world's global keys (ZoneSystem).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys
{
    NoBuildCost,
    NoCraftCost,
    NoMap,
}

public partial class ZoneSystem : MonoBehaviour
{
    private readonly HashSet<GlobalKeys> m_globalKeysEnums = new HashSet<GlobalKeys>();

    public static ZoneSystem instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeysEnums.Contains(key);

    public void SetGlobalKey(GlobalKeys key) => m_globalKeysEnums.Add(key);
}

public partial class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public Requirement[] m_resources = new Requirement[0];

    // The hammer's repair entry, which builds nothing.
    public bool m_repairPiece;

    // Every piece is free in a world with the no-build-cost key.
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public long GetCreator()
    {
        var nview = GetComponent<ZNetView>();
        return nview && nview.IsValid() ? nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    }
}

public class PieceTable
{
    public readonly List<Piece> m_pieces = new List<Piece>();
    public int m_selectedPiece;

    public Piece GetSelectedPiece() => m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece] : null;
}

public partial class Player
{
    public enum RequirementMode
    {
        CanBuild,
        CanAlmostBuild,
    }

    public enum PlacementStatus
    {
        Valid,
        Invalid,
    }

    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;

    private PieceTable m_buildPieces;
    private bool m_noPlacementCost = false;

    public void SetPlaceMode(PieceTable buildPieces) => m_buildPieces = buildPieces;

    public bool InPlaceMode() => m_buildPieces != null;

    public Piece GetSelectedPiece() => m_buildPieces?.GetSelectedPiece();

    public bool NoCostCheat() => m_noPlacementCost;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (var requirement in piece.m_resources)
        {
            // Only the inventory is checked here. The game's HaveRequirements also requires, for a
            // piece with a crafting station, that the station is known or in range.
            if (!requirement.m_resItem || requirement.m_amount <= 0)
                continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.CanAlmostBuild ? !m_inventory.HaveItem(name) : m_inventory.CountItems(name) < requirement.m_amount)
                return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var requirement in requirements)
        {
            int amount = requirement.m_resItem ? requirement.GetAmount(qualityLevel) * multiplier : 0;
            if (amount > 0)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || !takeInput || !Input.GetMouseButtonDown(0))
            return;
        var piece = GetSelectedPiece();
        if (piece)
            TryPlacePiece(piece);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        // The piece goes one unit in front of the player here. The game places it where the
        // placement ghost stands, with the ghost's rotation.
        Instantiate(piece.gameObject).transform.position = transform.position + transform.forward;
        if (!m_noPlacementCost)
            ConsumeResources(piece.m_resources, 0);
        return true;
    }
}

public partial class Hud : MonoBehaviour
{
    public readonly List<string> m_requirementItems = new List<string>();

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player && player.InPlaceMode())
            SetupPieceInfo(player.GetSelectedPiece());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPieceInfo(Piece piece)
    {
        m_requirementItems.Clear();
        if (!piece)
            return;
        foreach (var requirement in piece.m_resources)
            if (requirement.m_resItem)
                m_requirementItems.Add(InventoryGui.SetupRequirement(requirement, Player.m_localPlayer, 0));
    }
}
