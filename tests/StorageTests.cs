// Automatic Storage: slot locks toggled with the lock key on the player grid, and their icons.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Automatics.Tests
{
    public sealed class StorageTests : IDisposable
    {
        private const string Section = "automatic_storage";
        /// <summary>
        /// Locks are stored under this key in the player's custom data as x,y pairs joined by
        /// semicolons.
        /// </summary>
        private const string LocksKey = "automatics.automatic_storage.locked_slots";
        private readonly Player _player;
        private readonly InventoryGrid _playerGrid;
        private readonly InventoryGrid _containerGrid;
        /// <summary>
        /// Collects the positions the game's own selection handler received, which shows which
        /// clicks got past the lock gesture.
        /// </summary>
        private readonly List<Vector2i> _selected = new List<Vector2i>();
        /// <summary>
        /// A sprite named lock that ServerList can place on the server list's lock marker; Dispose
        /// destroys it.
        /// </summary>
        private readonly Sprite _lock = new Sprite { name = "lock" };

        public StorageTests()
        {
            Game.NewScene();
            Game.Switch(Section, true);
            var body = new GameObject("Player");
            body.AddComponent<ZNetView>();
            _player = body.AddComponent<Player>();
            Player.m_localPlayer = _player;
            var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            // The player grid and a second grid standing for a container share one GUI, which
            // Show(null) opens.
            gui.m_playerGrid = _playerGrid = Grid(gui.transform);
            _containerGrid = Grid(gui.transform);
            gui.Show(null);
        }

        public void Dispose()
        {
            Game.Switch(Section, false);
            UnityEngine.Object.DestroyImmediate(_lock);
        }

        /// <summary>
        /// Each grid gets a root and an element prefab with an input handler. It records selections
        /// and is filled from the player's inventory so its elements exist.
        /// </summary>
        private InventoryGrid Grid(Transform parent)
        {
            var grid = new GameObject("Grid").AddComponent<InventoryGrid>();
            grid.transform.SetParent(parent);
            grid.m_gridRoot = (RectTransform)new GameObject("Root", typeof(RectTransform)).transform;
            grid.m_gridRoot.SetParent(grid.transform);
            grid.m_elementPrefab = new GameObject("Element", typeof(RectTransform), typeof(InventoryElement), typeof(UIInputHandler));
            grid.m_onSelected += (_, position) => _selected.Add(position);
            grid.UpdateInventory(null, _player, null);
            return grid;
        }

        // The server list wakes with its element prefab in place, as a scene object does.
        private static void ServerList(Sprite sprite)
        {
            var list = new GameObject("ServerList");
            // The list stays inactive during setup, so ServerListGui wakes only once its element
            // prefab and the Private marker with the sprite are in place.
            list.SetActive(false);
            list.AddComponent<ServerListGui>().m_serverListElement = new GameObject("ServerElement");
            var marker = new GameObject("Private");
            marker.transform.SetParent(list.GetComponent<ServerListGui>().m_serverListElement.transform);
            marker.AddComponent<Image>().sprite = sprite;
            list.SetActive(true);
        }

        private static KeyCode LockKey => Game.Setting<KeyboardShortcut>(Section, "slot_lock_key").Value.MainKey;

        /// <summary>
        /// Throws unless exactly one element has the position.
        /// </summary>
        private static InventoryElement Element(InventoryGrid grid, int x, int y)
            => grid.m_gridRoot.GetComponentsInChildren<InventoryElement>().Single(e => e.Position.Equals(new Vector2i(x, y)));

        private static void Click(InventoryGrid grid, int x, int y)
        {
            var handler = Element(grid, x, y).GetComponent<UIInputHandler>();
            // Invokes the element's left-click delegate directly, as the grid wired it.
            handler.m_onLeftClick(handler);
        }

        /// <summary>
        /// Null when the player has no locks entry, which is how an empty lock list shows.
        /// </summary>
        private string Locks => _player.m_customData.TryGetValue(LocksKey, out var value) ? value : null;

        private static Transform Icon(InventoryGrid grid, int x, int y) => Element(grid, x, y).transform.Find("AutomaticsStorageSlotLock");

        /// <summary>
        /// False both when the icon object was never made and when it is hidden.
        /// </summary>
        private static bool Shown(InventoryGrid grid, int x, int y) => Icon(grid, x, y) && Icon(grid, x, y).gameObject.activeSelf;

        [Fact]
        public void LockKeyClickTogglesAPlayerSlotAndOtherClicksGoToTheGame()
        {
            // With the lock key held, clicks on the player grid toggle locks and never reach the
            // game's selection.
            Input.Press(LockKey);
            Click(_playerGrid, 1, 2);
            Click(_playerGrid, 3, 0);
            Assert.Equal("3,0;1,2", Locks);
            Click(_playerGrid, 3, 0);
            Assert.Equal("1,2", Locks);
            Assert.Empty(_selected);

            // The container grid ignores the lock key. Once the key is released, a player-grid
            // click reaches the game and leaves the locks unchanged.
            Click(_containerGrid, 2, 2);
            Input.Release(LockKey);
            Click(_playerGrid, 1, 2);
            Assert.Equal(new[] { new Vector2i(2, 2), new Vector2i(1, 2) }, _selected);
            Assert.Equal("1,2", Locks);
        }

        [Fact]
        public void LockedSlotsShowTheServerListLockIcon()
        {
            // The server list wakes while the module is off; switching it on finds the sprite.
            Game.Switch(Section, false);
            ServerList(_lock);
            Game.Switch(Section, true);
            // Locks written straight into custom data show once the grid updates.
            _player.m_customData[LocksKey] = "0,1;5,3";
            _playerGrid.UpdateInventory(null, _player, null);
            Assert.True(Shown(_playerGrid, 5, 3));

            Input.Press(LockKey);
            // Unlocking 5,3 hides its icon. Slot 1,1 was never locked and has no icon object at
            // all.
            Click(_playerGrid, 5, 3);
            Assert.True(Shown(_playerGrid, 0, 1));
            Assert.Same(_lock, Icon(_playerGrid, 0, 1).GetComponent<Image>().sprite);
            Assert.False(Shown(_playerGrid, 5, 3));
            Assert.Null(Icon(_playerGrid, 1, 1));
        }

        [Fact]
        public void WithoutTheSpriteOneWarningIsLoggedAndNoIconIsMade()
        {
            // Two server lists without a sprite, a lock and a grid update each look for the
            // sprite, yet only one warning is logged.
            ServerList(null);
            ServerList(null);
            Input.Press(LockKey);
            Click(_playerGrid, 0, 0);
            _playerGrid.UpdateInventory(null, _player, null);

            // Once in the whole run, however often the sprite is looked for.
            Assert.Single(Game.RunLog, x => x.Contains("could not find the server browser lock sprite"));
            // The lock is still stored even though no icon exists for it.
            Assert.Equal("0,0", Locks);
            Assert.Null(Icon(_playerGrid, 0, 0));
        }

        [Fact]
        public void SwitchingTheModuleOffHidesIconsAndStopsTheGesture()
        {
            ServerList(_lock);
            Input.Press(LockKey);
            Click(_playerGrid, 4, 1);

            // While the module is off, icons hide on update, a lock click reaches the game as a
            // selection, and the stored lock stays.
            Game.Switch(Section, false);
            _playerGrid.UpdateInventory(null, _player, null);
            Assert.False(Shown(_playerGrid, 4, 1));
            Click(_playerGrid, 4, 1);
            Assert.Equal(new[] { new Vector2i(4, 1) }, _selected);
            Assert.Equal("4,1", Locks);

            // Once the module is back on, the icon returns and the same gesture unlocks, removing
            // the entry when no locks remain.
            Game.Switch(Section, true);
            _playerGrid.UpdateInventory(null, _player, null);
            Assert.True(Shown(_playerGrid, 4, 1));
            Click(_playerGrid, 4, 1);
            Assert.Null(Locks);
        }

        // The lock key is a chord: its main key and every modifier held, whatever else is down.
        [Theory]
        [InlineData("LeftAlt", "LeftAlt LeftShift", true)]
        [InlineData("L + LeftControl", "LeftControl L", true)]
        [InlineData("L + LeftControl", "L", false)]
        [InlineData("", "LeftAlt", false)]
        public void TheLockGestureNeedsTheWholeChord(string shortcut, string held, bool locks)
        {
            // The previous shortcut is restored in the finally block so the other tests keep their
            // key.
            var setting = Game.Setting<KeyboardShortcut>(Section, "slot_lock_key");
            var previous = setting.Value;
            setting.Value = KeyboardShortcut.Deserialize(shortcut);
            try
            {
                // Each listed key is held before the click. Slot 2,3 is locked only when the held
                // keys cover the whole chord, and an empty shortcut never locks.
                foreach (var key in held.Split(' '))
                    Input.Press(Enum.Parse<KeyCode>(key));
                Click(_playerGrid, 2, 3);
                Assert.Equal(locks ? "2,3" : null, Locks);
            }
            finally
            {
                setting.Value = previous;
            }
        }
    }
}
