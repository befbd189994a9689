/*
 * Lets the local player lock slots of the player inventory grid by clicking while holding a
 * configured key chord, keeps the set in the player's custom data, and draws a lock icon on each
 * locked slot. ToggleFromClick checks IsLockGesture, flips the clicked slot in the set from
 * GetLockedSlots, writes the set back as sorted text (or removes the key when empty), then calls
 * RefreshIcons. RefreshIcons remembers in static fields what it last drew and skips work when
 * nothing changed; HideIcons deactivates the icons and clears that memory. Icons appear only after
 * CaptureSprite has found a sprite; until then RefreshIcons only hides them.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Automatics.AutomaticStorage
{
    // Protects individual player inventory slots from Take All, Assist, and Send All.  The lock
    // is stored in the local player's custom data.
    internal static class SlotLocks
    {
        /// <summary>
        /// The stored value is "x,y" pairs joined by ';', written by ToggleFromClick and read by
        /// GetLockedSlots.
        /// </summary>
        private const string CustomDataKey = "automatics.automatic_storage.locked_slots";
        /// <summary>
        /// Child name of the icon under a slot element, so an existing icon is found with Find and
        /// reused.
        /// </summary>
        private const string IconName = "AutomaticsStorageSlotLock";

        /// <summary>
        /// Stays null until CaptureSprite finds one; Unity's bool conversion also treats a
        /// destroyed sprite as missing.
        /// </summary>
        private static Sprite _lockSprite;
        private static bool _spriteWarningLogged;
        /// <summary>
        /// The grid and inputs the icons were last drawn for. RefreshIcons compares against all of
        /// these, and HideIcons resets them.
        /// </summary>
        private static InventoryGrid _playerGrid;
        private static Player _refreshedPlayer;
        private static string _refreshedLockedSlots;
        private static Transform _refreshedFirstElement;
        private static int _refreshedElementCount;
        private static bool _refreshedWithSprite;

        // Captured from the server browser so this script does not ship an image: every server
        // listed as private carries the game's own lock sprite.
        internal static void CaptureSprite()
        {
            // Once a sprite is held, later calls return at once.
            if (_lockSprite)
                return;
            // FindObjectsOfTypeAll also returns inactive objects, so the list element can be found
            // while the server browser is closed.
            foreach (ServerListGui gui in Resources.FindObjectsOfTypeAll<ServerListGui>())
            {
                if (!gui.m_serverListElement)
                    continue;
                Transform privateMarker = gui.m_serverListElement.transform.Find("Private");
                if (!privateMarker)
                    continue;
                Image image = privateMarker.GetComponentInChildren<Image>(true);
                if (image && image.sprite) {
                    _lockSprite = image.sprite;
                    break;
                }
            }

            // The flag limits the warning to one log per run, however often capture fails.
            if (!_lockSprite && !_spriteWarningLogged) {
                _spriteWarningLogged = true;
                Automatics.Logger.Warning("Automatic Storage could not find the server browser lock sprite; slot lock icons will not be shown.");
            }
        }

        internal static HashSet<Vector2i> GetLockedSlots(Player player)
        {
            var result = new HashSet<Vector2i>();
            // A null player or a missing key gives an empty set rather than an error.
            if (player == null || !player.m_customData.TryGetValue(CustomDataKey, out string encoded))
                return result;
            // For example, "3,0;1,2" yields (3,0) and (1,2). Parts such as "5" or "a,b" fail the
            // checks below and are skipped.
            foreach (string part in encoded.Split(';'))
            {
                string[] split = part.Split(',');
                // Invariant culture matches the invariant formatting used when the set is written.
                if (split.Length == 2 && int.TryParse(split[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int x) && int.TryParse(split[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int y))
                    result.Add(new Vector2i(x, y));
            }
            return result;
        }

        internal static bool ToggleFromClick(InventoryGrid grid, UIInputHandler clickHandler)
        {
            if (!IsLockGesture(grid))
                return false;
            Player player = Player.m_localPlayer;
            // The click may land on a child of the slot, so the search climbs to the slot element.
            // The grid check rejects an element that belongs to another grid.
            InventoryElement element = clickHandler.GetComponentInParent<InventoryElement>();
            if (!element || element.GetComponentInParent<InventoryGrid>() != grid)
                return false;
            HashSet<Vector2i> locked = GetLockedSlots(player);
            // Add returns false when the slot is already locked, so this pair of calls toggles it.
            if (!locked.Add(element.Position))
                locked.Remove(element.Position);
            // An empty set removes the key instead of storing an empty string. Sorting by y then x
            // makes the text deterministic: {(0,1),(1,0)} becomes "1,0;0,1", so RefreshIcons sees
            // a change only when the set really changes.
            if (locked.Count == 0)
                player.m_customData.Remove(CustomDataKey);
            else
                player.m_customData[CustomDataKey] = string.Join(";", locked.OrderBy(x => x.y).ThenBy(x => x.x).Select(x => x.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + x.y.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            RefreshIcons(grid, player);
            // True only when a slot was toggled.
            return true;
        }

        // A click counts as a lock gesture only while the player grid is open, the configured
        // key is held, and the local player owns its character.
        internal static bool IsLockGesture(InventoryGrid grid)
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (!Module.Running || !gui || !InventoryGui.IsVisible() || grid != gui.m_playerGrid || !player || !player.IsOwner())
                return false;

            // A chord is the main key plus its modifiers, so the accepted click is the same
            // however many other keys happen to be down.
            KeyboardShortcut lockKey = Config.SlotLockKey;
            // A MainKey of None disables the gesture.
            return lockKey.MainKey != KeyCode.None && Input.GetKey(lockKey.MainKey) && lockKey.Modifiers.All(Input.GetKey);
        }

        // The common case (the grid already shows what is recorded for this player) exits
        // after a few comparisons.
        internal static void RefreshIcons(InventoryGrid grid, Player player)
        {
            // Works only for the local player's grid. lockedSlots stays null when there is no
            // player or no key.
            if (!Module.Running || !grid || player != Player.m_localPlayer)
                return;
            string lockedSlots = null;
            if (player != null)
                player.m_customData.TryGetValue(CustomDataKey, out lockedSlots);
            RectTransform gridRoot = grid.m_gridRoot;
            // The child count and first child act as a cheap fingerprint: if the grid rebuilds its
            // slot elements, one of them changes and the icons are redrawn.
            int elementCount = gridRoot ? gridRoot.childCount : 0;
            Transform firstElement = elementCount > 0 ? gridRoot.GetChild(0) : null;
            // Both null and equal strings count as unchanged.
            if (ReferenceEquals(_playerGrid, grid) && ReferenceEquals(_refreshedPlayer, player) && _refreshedWithSprite == (bool)_lockSprite && _refreshedLockedSlots == lockedSlots && _refreshedElementCount == elementCount && ReferenceEquals(_refreshedFirstElement, firstElement))
                return;
            _playerGrid = grid;
            _refreshedPlayer = player;
            _refreshedLockedSlots = lockedSlots;
            _refreshedElementCount = elementCount;
            _refreshedFirstElement = firstElement;
            _refreshedWithSprite = (bool)_lockSprite;
            HashSet<Vector2i> locked = GetLockedSlots(player);
            // Inactive elements are included so their icons are also kept in step.
            foreach (InventoryElement element in grid.GetComponentsInChildren<InventoryElement>(true))
            {
                Transform icon = element.transform.Find(IconName);
                if (_lockSprite && locked.Contains(element.Position))
                {
                    // Each element gets at most one icon, created on first need and toggled
                    // afterwards.
                    if (!icon)
                    {
                        var iconObject = new GameObject(IconName, typeof(RectTransform), typeof(Image));
                        RectTransform rectTransform = (RectTransform)iconObject.transform;
                        rectTransform.SetParent(element.transform, false);
                        // Anchor and pivot at the slot's bottom-left corner, with the 14×14 icon
                        // offset 1 right and 10 up from it.
                        rectTransform.anchorMin = Vector2.zero;
                        rectTransform.anchorMax = Vector2.zero;
                        rectTransform.pivot = Vector2.zero;
                        rectTransform.sizeDelta = new Vector2(14f, 14f);
                        rectTransform.anchoredPosition = new Vector2(1f, 10f);
                        Image image = iconObject.GetComponent<Image>();
                        image.sprite = _lockSprite;
                        // The icon does not take raycasts, so clicks still reach the slot beneath
                        // it.
                        image.raycastTarget = false;
                        icon = rectTransform;
                    }
                    icon.gameObject.SetActive(true);
                }
                else if (icon)
                    icon.gameObject.SetActive(false);
            }
        }

        // Clears the icons the last refresh placed; the grid is keeping them across refreshes.
        internal static void HideIcons()
        {
            // A grid that is gone is skipped, but the cache below is still cleared.
            if (_playerGrid)
                foreach (InventoryElement element in _playerGrid.GetComponentsInChildren<InventoryElement>(true))
                {
                    Transform icon = element.transform.Find(IconName);
                    if (icon)
                        icon.gameObject.SetActive(false);
                }
            // Clearing the cache makes the next RefreshIcons redraw in full.
            _playerGrid = null;
            _refreshedPlayer = null;
            _refreshedLockedSlots = null;
            _refreshedFirstElement = null;
            _refreshedElementCount = 0;
            _refreshedWithSprite = false;
        }
    }
}
