/*
 * Tests the automatic mapping module in a scripted game scene. MappingWorld builds the scene and
 * switches the module on. Its helpers spawn objects, aim the game camera, press keys and step
 * frames, and the tests then read the map's pins, HUD messages or tooltip labels. Settings changed
 * through Set are written back in Dispose, so each test holds its world in a using block. Most
 * assertions come after a Scan or a frame step, because the module only reacts as frames run. The
 * last test calls the tooltip formatter directly on hand-built snapshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Automatics.AutomaticMapping;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Automatics.Tests
{
    // A small world for the mapping module: the local player with the game's camera, the map, the
    // HUD, the network and the inventory's tooltip; the module is switched on through its setting.
    internal sealed class MappingWorld : IDisposable
    {
        /// <summary>
        /// Holds one restoring action per Set call; Dispose runs them after switching the module
        /// off.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();

        public readonly Player Player;
        public readonly Minimap Map;
        public readonly ZNetScene Scene;
        public readonly ZNet Net;

        public MappingWorld()
        {
            // Starts from an empty scene. The words added here are the display names that the
            // tooltip tests read, such as Boar for $enemy_boar and Shrine for the shrine's hover
            // text.
            Game.NewScene();
            foreach (var (key, text) in new[] { ("enemy_boar", "Boar"), ("piece_deposit_copper", "Copper deposit"), ("item_raspberries", "Raspberries"), ("piece_shrine", "Shrine") })
                Localization.instance.AddWord(key, text);
            new GameObject("MessageHud", typeof(MessageHud));
            Net = new GameObject("ZNet", typeof(ZNet)).GetComponent<ZNet>();
            Scene = new GameObject("ZNetScene", typeof(ZNetScene)).GetComponent<ZNetScene>();
            Map = new GameObject("Minimap", typeof(Minimap)).GetComponent<Minimap>();

            // Builds an inactive tooltip prefab, with Topic and Text labels under Bkg, and hangs
            // it on an inactive inventory element that the player grid uses as its element prefab.
            // The pin tooltip test later finds its labels by these names.
            var tooltip = new GameObject("InventoryTooltip", typeof(RectTransform));
            var body = new GameObject("Bkg", typeof(RectTransform));
            body.transform.SetParent(tooltip.transform, false);
            new GameObject("Topic", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(body.transform, false);
            new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(body.transform, false);
            var element = new GameObject("InventoryElement", typeof(RectTransform), typeof(InventoryElement), typeof(UITooltip));
            element.GetComponent<UITooltip>().m_tooltipPrefab = tooltip;
            element.GetComponent<InventoryElement>().m_tooltip = element.GetComponent<UITooltip>();
            tooltip.SetActive(false);
            element.SetActive(false);
            var gui = new GameObject("InventoryGui", typeof(InventoryGui), typeof(InventoryGrid));
            gui.GetComponent<InventoryGui>().m_playerGrid = gui.GetComponent<InventoryGrid>();
            gui.GetComponent<InventoryGrid>().m_elementPrefab = element;

            // The player stands at the origin with the camera 1.5 m above it as a child, so moving
            // the player moves the point PinAt aims from. A target 1.5 m up, like the shrine, is
            // looked at level.
            Player = Spawn<Player>("Player", Vector3.zero);
            Player.m_localPlayer = Player;
            var camera = new GameObject("GameCamera", typeof(Camera), typeof(GameCamera));
            camera.transform.SetParent(Player.transform, false);
            camera.transform.localPosition = new Vector3(0f, 1.5f, 0f);

            // The module is switched on only after the whole scene exists; Dispose switches it off
            // again.
            Game.Switch("automatic_mapping", true);
        }

        /// <summary>
        /// Builds a new list on each read, so Pin and the assertions see the pins as they stand
        /// after the last frame.
        /// </summary>
        public List<Minimap.PinData> Pins => global::Automatics.AutomaticMapping.Map.Pins.ToList();

        /// <summary>
        /// Returns null when no pin has the name and throws when two pins share it, so a duplicate
        /// pin fails the test.
        /// </summary>
        public Minimap.PinData Pin(string name) => Pins.SingleOrDefault(x => x.m_name == name);

        public List<string> Messages => MessageHud.instance.m_messages;

        /// <summary>
        /// Each change records the setting's previous value, which Dispose writes back.
        /// </summary>
        public void Set<T>(string key, T value)
        {
            var setting = Game.Setting<T>("automatic_mapping", key);
            var old = setting.Value;
            setting.Value = value;
            _undo.Add(() => setting.Value = old);
        }

        /// <summary>
        /// The object stays inactive while its components are added, so components that set
        /// themselves up on activation already find the ZNetView and colliders attached.
        /// </summary>
        public T Spawn<T>(string name, Vector3 position, params Type[] components) where T : Component
        {
            var target = new GameObject(name);
            target.SetActive(false);
            target.transform.position = position;
            target.AddComponent<ZNetView>();
            foreach (var type in components)
                target.AddComponent(type);
            // T is reused when it is among the added components; otherwise it is added here.
            var component = target.GetComponent<T>() ?? target.AddComponent<T>();
            target.SetActive(true);
            return component;
        }

        public Character Creature(string name, Vector3 position, string internalName)
        {
            // The sphere collider gives PinAt's aim something to hit.
            var character = Spawn<Character>(name, position, typeof(SphereCollider));
            character.m_name = internalName;
            return character;
        }

        public Pickable Bush(Vector3 position)
        {
            var bush = Spawn<Pickable>("RaspberryBush", position, typeof(SphereCollider));
            bush.m_overrideName = "$item_raspberries";
            bush.m_respawnTimeMinutes = 30f;
            return bush;
        }

        public MineRock5 Copper(Vector3 position)
        {
            var rock = Spawn<MineRock5>("rock4_copper", position, typeof(SphereCollider));
            rock.m_name = "$piece_deposit_copper";
            return rock;
        }

        // The game's camera turns to a point and the pin key is pressed for a frame.
        public void PinAt(Vector3 point)
        {
            var camera = GameCamera.instance.transform;
            // Only the rotation changes: the camera keeps its position and is turned to point
            // straight at the target.
            camera.rotation = Quaternion.LookRotation(point - camera.position);
            // Control and P are held together across one frame to form the pin gesture, then
            // released.
            Input.Press(KeyCode.LeftControl);
            Input.Press(KeyCode.P);
            Game.Frames(1);
            Input.Release(KeyCode.P);
            Input.Release(KeyCode.LeftControl);
        }

        // Long enough for the module to look for objects around the player again.
        public static void Scan() => Game.Frames(30);

        public void OpenLargeMap()
        {
            Map.SetMapMode(Minimap.MapMode.Large);
            Scan();
        }

        /// <summary>
        /// With no name this returns the filter's root under the large map. With a name it returns
        /// the root's child named after the root plus the suffix, so Control("_Animal") looks up
        /// ObjectName/ObjectName_Animal. Find returns null when the control is absent.
        /// </summary>
        public Transform Control(string name = null)
            => Map.m_largeRoot.transform.Find(MapFilter.ObjectName + (name == null ? "" : "/" + MapFilter.ObjectName + name));

        // What a click on a filter control does.
        public void Click(string category)
        {
            var toggle = Control("_" + category).GetComponent<Toggle>();
            // Setting isOn raises the toggle's change event as a real click would, and the frame
            // lets the module apply the change to the pins.
            toggle.isOn = !toggle.isOn;
            Game.Frames(1);
        }

        /// <summary>
        /// A pin counts as shown only when it has a UI element and that element is active itself; a
        /// pin with no element counts as hidden.
        /// </summary>
        public static bool Shown(Minimap.PinData pin) => pin.m_uiElement && pin.m_uiElement.gameObject.activeSelf;

        public void Dispose()
        {
            Game.Switch("automatic_mapping", false);
            foreach (var undo in _undo)
                undo();
        }
    }

    public class MappingTests
    {
        [Fact]
        public void PinningWhatIsAimedAtAddsOrKeepsOnePinPerObject()
        {
            _ = Game.Plugin;  // the plug-in's folder is known once it is loaded
            // An icon pack in the plug-in's Icons folder maps the Shrine prefab to shrine.png.
            // Both files exist only for this test, and the finally block deletes the folder.
            string icons = Path.Combine(Automatics.ModLocation, "Icons");
            Directory.CreateDirectory(icons);
            File.WriteAllText(Path.Combine(icons, "IconPack.json"), "[{\"target\": {\"prefabName\": \"Shrine\"}, \"sprite\": \"shrine.png\"}]");
            File.WriteAllBytes(Path.Combine(icons, "shrine.png"), new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 32, 0, 0, 0, 32 });
            try
            {
                using var world = new MappingWorld();
                // Automatic pins for static objects reach 30 m here; the later move of the player
                // to z = -15 depends on this range.
                world.Set("static_object_mapping_range", 30);
                var shrine = world.Spawn<HoverText>("Shrine", new Vector3(0f, 1.5f, 10f), typeof(SphereCollider));
                shrine.m_text = "$piece_shrine";
                var copper = world.Copper(new Vector3(5f, 0f, 10f));
                var bushes = new[] { world.Bush(new Vector3(-10f, 0f, 20f)), world.Bush(new Vector3(-10f, 0f, 24f)), world.Bush(new Vector3(-6f, 0f, 24f)) };
                MappingWorld.Scan();

                // Aiming 100 m up over the shrine hits nothing and only produces a message.
                world.PinAt(new Vector3(0f, 100f, 10f));
                Assert.Equal("There is nothing to pin there.", world.Messages.Last());

                // The shrine has no automatic pin, so aiming at it makes a saved pin named from
                // its hover text. A second try finds that pin and adds nothing.
                world.PinAt(shrine.transform.position);
                var pin = world.Pin("Shrine");
                Assert.True(pin.m_save);
                // The expected type number is the count of the game's PinType values, checked here
                // after the icon pack named this prefab.
                Assert.Equal(Enum.GetValues(typeof(Minimap.PinType)).Length, (int)pin.m_type);
                Assert.Equal("Pinned on the map.", world.Messages.Last());
                world.PinAt(shrine.transform.position);
                Assert.Equal("This is already pinned.", world.Messages.Last());
                Assert.Single(world.Pins, x => x.m_name == "Shrine");

                // The scan already gave the copper deposit an unsaved automatic pin. Aiming at the
                // rock saves that same pin instead of adding a new one.
                var automatic = world.Pin("$piece_deposit_copper");
                Assert.False(automatic.m_save);
                world.PinAt(copper.transform.position);
                Assert.True(automatic.m_save);
                Assert.Same(automatic, world.Pin("$piece_deposit_copper"));

                // The patch leaves the range of automatic pins, so pinning a bush pins the whole patch.
                Assert.False(world.Pin("$item_raspberries x 3").m_save);
                // From z = -15 the copper is about 25.5 m away and stays within the 30 m range.
                // The bushes are 36.4 to 40.2 m away and leave it, so the scan drops the patch's
                // automatic pin.
                world.Player.transform.position = new Vector3(0f, 0f, -15f);
                MappingWorld.Scan();
                Assert.Null(world.Pin("$item_raspberries x 3"));
                // Aiming at one bush outside the range still pins all three, at their mean: x =
                // (-10 - 10 - 6) / 3 = -26/3 and z = (20 + 24 + 24) / 3 = 68/3.
                world.PinAt(bushes[0].transform.position);
                var patch = world.Pin("$item_raspberries x 3");
                Assert.True(patch.m_save);
                Assert.Equal(new Vector3(-26f / 3f, 0f, 68f / 3f), patch.m_pos);

                // A saved pin the module does not track gets no automatic twin.
                world.Player.transform.position = Vector3.zero;
                MappingWorld.Scan();
                Assert.Single(world.Pins, x => x.m_name == "$item_raspberries x 3");
                // The module is switched off and on and the area rescanned. The copper rock then
                // gets no automatic pin beside its saved one, and aiming at it still finds the
                // saved pin.
                Game.Switch("automatic_mapping", false);
                Game.Switch("automatic_mapping", true);
                MappingWorld.Scan();
                Assert.Single(world.Pins, x => x.m_name == "$piece_deposit_copper");
                world.PinAt(copper.transform.position);
                Assert.Equal("This is already pinned.", world.Messages.Last());
            }
            finally
            {
                Directory.Delete(icons, true);
            }
        }

        [Fact]
        public void ObjectsNearThePlayerGetUnsavedPinsOfTheirCategory()
        {
            using var world = new MappingWorld();
            var boar = world.Creature("Boar", new Vector3(10f, 0f, 0f), "$enemy_boar");
            // The greydwarf has no localized word but still gets a Monster pin.
            world.Creature("Greydwarf", new Vector3(-10f, 0f, 0f), "$enemy_greydwarf");
            world.Copper(new Vector3(0f, 0f, 10f));
            world.Bush(new Vector3(20f, 0f, 0f));
            world.Bush(new Vector3(20f, 0f, 5f));
            // This bush is 25 m from its neighbour at z = 5 and keeps a pin of its own.
            world.Bush(new Vector3(20f, 0f, 30f));
            world.Spawn<TeleportWorld>("portal_wood", new Vector3(0f, 0f, -20f), typeof(BoxCollider));
            world.Spawn<Location>("Crypt2", new Vector3(30f, 0f, 30f));
            // This second boar, 200 m out, is beyond the scan and gets no pin.
            world.Creature("Boar", new Vector3(200f, 0f, 0f), "$enemy_boar");
            MappingWorld.Scan();

            // The two near bushes merge into one pin whose name ends in x 2. Pin names stay
            // unlocalized keys, except the location's, which is the display name Burial chambers.
            var expected = new Dictionary<string, PinCategory>
            {
                ["$enemy_boar"] = PinCategory.Animal, ["$enemy_greydwarf"] = PinCategory.Monster,
                ["$piece_deposit_copper"] = PinCategory.Mineral, ["$item_raspberries x 2"] = PinCategory.Flora,
                ["$item_raspberries"] = PinCategory.Flora, ["$piece_portal"] = PinCategory.Portal, ["Burial chambers"] = PinCategory.Dungeon,
            };
            Assert.Equal(expected.Keys.OrderBy(x => x), world.Pins.Select(x => x.m_name).OrderBy(x => x));
            foreach (var pin in world.Pins)
            {
                Assert.False(pin.m_save);
                Assert.True(PinCategories.TryClassify(pin, out var category));
                Assert.Equal(expected[pin.m_name], category);
            }
            // The merged pin sits at the mean of its two bushes: z = (0 + 5) / 2 = 2.5.
            Assert.Equal(new Vector3(20f, 0f, 2.5f), world.Pin("$item_raspberries x 2").m_pos);

            // A creature's pin follows it within one frame.
            boar.transform.position = new Vector3(12f, 0f, 3f);
            Game.Frames(1);
            Assert.Equal(boar.transform.position, world.Pin("$enemy_boar").m_pos);
            UnityEngine.Object.Destroy(boar.gameObject);
            // Destroy takes effect at the end of the frame, so two frames pass before the pin is
            // expected to be gone.
            Game.Frames(2);
            Assert.Null(world.Pin("$enemy_boar"));
        }

        [Fact]
        public void TheCategoryFilterHidesAndShowsTheCategorysPins()
        {
            using var world = new MappingWorld();
            var boar = world.Creature("Boar", new Vector3(10f, 0f, 0f), "$enemy_boar");
            world.Copper(new Vector3(0f, 0f, 10f));
            // No scan has run yet, so aiming at the boar adds a saved pin under its localized name
            // Boar. Opening the large map then scans and adds the unsaved $enemy_boar pin beside
            // it.
            world.PinAt(boar.transform.position);
            world.OpenLargeMap();

            foreach (var category in Enum.GetValues<PinCategory>())
                Assert.NotNull(world.Control("_" + category));
            // The filter root holds one toggle per category plus two more children, one of them
            // the search field.
            Assert.Equal(Enum.GetValues<PinCategory>().Length + 2, world.Control().childCount);

            world.Click("Animal");
            // A click stores the hidden categories by name in the module's setting. Hiding covers
            // the category's saved and automatic pins alike, while other categories stay shown.
            Assert.Equal(new[] { "Animal" }, Game.Setting<ModUtils.StringList>("automatic_mapping", "map_filter_hidden_categories").Value);
            Assert.False(MappingWorld.Shown(world.Pin("$enemy_boar")));
            Assert.False(MappingWorld.Shown(world.Pin("Boar")), "saved by aiming, under its localized name");
            Assert.True(MappingWorld.Shown(world.Pin("$piece_deposit_copper")));

            // A second click empties the stored list and shows the pin again.
            world.Click("Animal");
            Assert.Empty(Game.Setting<ModUtils.StringList>("automatic_mapping", "map_filter_hidden_categories").Value);
            Assert.True(MappingWorld.Shown(world.Pin("$enemy_boar")));
        }

        [Fact]
        public void ThePinSearchHidesPinsWhoseNameLacksTheText()
        {
            using var world = new MappingWorld();
            world.Creature("Boar", new Vector3(10f, 0f, 0f), "$enemy_boar");
            world.Copper(new Vector3(0f, 0f, 10f));
            world.OpenLargeMap();
            var search = world.Control("_Search").GetComponent<GuiInputField>();

            // While the field has focus, Minimap.InTextInput reports true.
            search.ActivateInputField();
            Assert.True(Minimap.InTextInput());
            // Upper-case BOA still leaves the boar's pin shown, so matching ignores case. The
            // copper pin, whose name lacks the text, is hidden.
            search.text = "BOA";
            Game.Frames(1);
            Assert.True(MappingWorld.Shown(world.Pin("$enemy_boar")));
            Assert.False(MappingWorld.Shown(world.Pin("$piece_deposit_copper")));

            // Escape held over two frames takes focus off the field, but the typed text stays and
            // keeps filtering.
            Input.Press(KeyCode.Escape);
            Game.Frames(2);
            Input.Release(KeyCode.Escape);
            Assert.False(search.isFocused);
            Assert.False(Minimap.InTextInput());
            Assert.False(MappingWorld.Shown(world.Pin("$piece_deposit_copper")));

            // Empty text shows every pin again.
            search.text = "";
            Game.Frames(1);
            Assert.True(MappingWorld.Shown(world.Pin("$piece_deposit_copper")));
        }

        [Fact]
        public void ThePinTooltipShowsWhatThePinMarks()
        {
            using var world = new MappingWorld();
            var boar = world.Creature("Boar", new Vector3(10f, 0f, 0f), "$enemy_boar");
            world.Copper(new Vector3(0f, 0f, -20f));
            // The boar's network data gives it 3.5 of 5 health and level 2, which the tooltip
            // reads.
            var zdo = boar.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ZDOVars.s_maxHealth, 5f);
            zdo.Set(ZDOVars.s_health, 3.5f);
            zdo.Set(ZDOVars.s_level, 2);
            world.OpenLargeMap();
            // The large map is centred on the player and the cursor sits at the screen's centre.
            // The boar's pin, 10 m away, is nearer the cursor than the copper's, 20 m away.
            Input.mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            Game.Frames(1);

            var tooltip = world.Map.GetComponentsInChildren<Transform>(true).Single(x => x.name == PinTooltip.ObjectName);
            Assert.True(tooltip.gameObject.activeSelf);
            string Text(string part) => Utils.FindChild(tooltip, part).GetComponent<TMP_Text>().text;
            Assert.Equal("Boar", Text("Topic"));
            Assert.Equal("Distance: 10 m\nHP: 3.5 / 5\nLevel: 2", Text("Text"));
            // At z = -15 the copper is 5 m from the player and the boar about 18 m, so the tooltip
            // switches to the copper.
            world.Player.transform.position = new Vector3(0f, 0f, -15f);
            Game.Frames(1);
            Assert.Equal("Copper deposit", Text("Topic"));
            Assert.Equal("Distance: 5 m\nSections left: 1 / 1", Text("Text"));

            // A pin the player saved over a bush that is not loaded.
            var prefab = new GameObject("RaspberryBush");
            prefab.SetActive(false);
            prefab.AddComponent<Pickable>().m_respawnTimeMinutes = 30f;
            world.Scene.m_prefabs.Add(prefab);
            // The bush exists only as network data, 1 m from the pin. The registered prefab
            // supplies its 30-minute respawn time.
            var bush = ZDOMan.instance.CreateNewZDO(new Vector3(501f, 0f, 500f), "RaspberryBush".GetStableHashCode());
            // Net time is 10000 s, and the bush was picked at 10000 - 1200 s, stored in ticks.
            // 1800 s of respawn minus 1200 s elapsed leaves 600 s, which shows as 10 min.
            world.Net.m_netTime = 10000;
            bush.Set(ZDOVars.s_picked, true);
            bush.Set(ZDOVars.s_pickedTime, (long)((10000 - 1200) * TimeSpan.TicksPerSecond));
            world.Map.AddPin(new Vector3(500f, 0f, 500f), Minimap.PinType.Icon3, "$item_raspberries", true, false);
            // Standing 5 m from the pin brings the map centre, and the cursor, onto it.
            world.Player.transform.position = new Vector3(500f, 0f, 495f);
            Game.Frames(2);
            Assert.Equal("Raspberries", Text("Topic"));
            Assert.Equal("Distance: 5 m\nGrows back in 10 min", Text("Text"));
            ZDOMan.instance.DestroyZDO(bush);
        }

        [Fact]
        public void SwitchingTheModuleOffRemovesItsControlsAndAutomaticPins()
        {
            using var world = new MappingWorld();
            world.Creature("Boar", new Vector3(10f, 0f, 0f), "$enemy_boar");
            world.Map.AddPin(new Vector3(5f, 0f, 0f), Minimap.PinType.Icon0, "Home", true, false);
            world.OpenLargeMap();
            Input.mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            Game.Frames(1);
            Assert.NotNull(world.Control());
            Assert.NotNull(world.Pin("$enemy_boar"));
            Assert.NotNull(PinTooltip.Root);

            // Switching off removes the controls and destroys the tooltip root at once, with no
            // frame in between; a destroyed Unity object tests false. Automatic pins go, and the
            // saved Home pin stays.
            Game.Switch("automatic_mapping", false);
            Assert.Null(world.Control());
            Assert.False(PinTooltip.Root);
            Assert.Equal(new[] { "Home" }, world.Pins.Select(x => x.m_name));

            // One frame after switching back on, the search control, the automatic pin and the
            // tooltip root are back.
            Game.Switch("automatic_mapping", true);
            Game.Frames(1);
            Assert.NotNull(world.Control("_Search"));
            Assert.NotNull(world.Pin("$enemy_boar"));
            Assert.True(PinTooltip.Root);
        }

        /// <summary>
        /// A plain item key has no category, but the same key with a count such as 3 or 12 is a
        /// Flora patch. A count of 1, a missing count, an unknown name and an unsaved pin added
        /// outside the module all give no category.
        /// </summary>
        [Theory]
        [InlineData("$enemy_boar", true, "Animal")]
        [InlineData("$piece_deposit_copper", true, "Mineral")]
        [InlineData("Burial chambers", true, "Dungeon")]
        [InlineData("$item_tar", true, "")]
        [InlineData("$item_tar x 3", true, "Flora")]
        [InlineData("$item_raspberries x 12", true, "Flora")]
        [InlineData("$item_raspberries x 1", true, "")]
        [InlineData("$item_raspberries x", true, "")]
        [InlineData("Home", true, "")]
        [InlineData("$enemy_boar", false, "")]
        public void SavedPinsAreClassifiedByTheirName(string name, bool save, string expected)
        {
            using var world = new MappingWorld();
            var pin = world.Map.AddPin(Vector3.zero, Minimap.PinType.Icon3, name, save, false);
            // A pin that cannot be classified maps to the empty string.
            Assert.Equal(expected, PinCategories.TryClassify(pin, out var category) ? category.ToString() : "");
        }

        [Fact]
        public void AFloraPatchSplitsWhenTheBushJoiningItGoes()
        {
            using var world = new MappingWorld();
            // Three bushes 6 m apart form one patch whose pin sits at the middle one: z = (0 + 6 +
            // 12) / 3 = 6.
            world.Bush(new Vector3(10f, 0f, 0f));
            var middle = world.Bush(new Vector3(10f, 0f, 6f));
            world.Bush(new Vector3(10f, 0f, 12f));
            MappingWorld.Scan();
            Assert.Equal(new Vector3(10f, 0f, 6f), world.Pin("$item_raspberries x 3").m_pos);

            // Without the middle bush the outer two are 12 m apart and no longer join. The patch
            // splits into two single pins at z = 0 and z = 12.
            UnityEngine.Object.Destroy(middle.gameObject);
            MappingWorld.Scan();
            Assert.Equal(new[] { 0f, 12f }, world.Pins.Where(x => x.m_name == "$item_raspberries").Select(x => x.m_pos.z).OrderBy(x => x));
            Assert.Null(world.Pin("$item_raspberries x 3"));
        }

        [Fact]
        public void TooltipTextTellsWhatIsKnownOfEachObject()
        {
            Game.NewScene();
            // The distance 12.4 formats as Distance: 12 m, and that line is cut off so only the
            // state lines remain. A snapshot with no members has no state.
            string Text(bool merged, params PinTooltipContent.Member[] members)
            {
                var snapshot = new PinTooltipContent.Snapshot { Name = "Pin", Distance = 12.4f, HasState = members.Length > 0, MergedFlora = merged };
                snapshot.Members.AddRange(members);
                return PinTooltipContent.Format(snapshot, ModUtils.L10N.Translate).Text.Replace("Distance: 12 m", "").TrimStart('\n');
            }
            // By default a member has no detail kind, is not ready and has no respawn time.
            PinTooltipContent.Member Member(PinTooltipContent.ObjectState state, PinTooltipContent.DetailKind kind = PinTooltipContent.DetailKind.None,
                bool ready = false, double? respawn = null) => new PinTooltipContent.Member { State = state, Kind = kind, Ready = ready, RespawnSeconds = respawn };
            const PinTooltipContent.ObjectState loaded = PinTooltipContent.ObjectState.Loaded;
            const PinTooltipContent.DetailKind pickable = PinTooltipContent.DetailKind.Pickable;

            Assert.Equal("", Text(false));
            Assert.Equal("HP: 3.5 / 5\nLevel: 2\nLast known state", Text(false, new PinTooltipContent.Member
                { State = PinTooltipContent.ObjectState.Cached, Kind = PinTooltipContent.DetailKind.Creature, Health = 3.5f, MaxHealth = 5f, Level = 2 }));
            Assert.Equal("Ready to pick", Text(false, Member(loaded, pickable, ready: true)));
            // Respawn seconds round up to whole minutes: 61 s shows as 2 min, and 90 s below does
            // too.
            Assert.Equal("Grows back in 2 min", Text(false, Member(loaded, pickable, respawn: 61)));
            Assert.Equal("Picked", Text(false, Member(loaded, pickable)));
            Assert.Equal("Sections left: 3 / 5", Text(false, new PinTooltipContent.Member { State = loaded, Kind = PinTooltipContent.DetailKind.Sections, Remaining = 3, Total = 5 }));
            Assert.Equal("HP: 20 / 40", Text(false, new PinTooltipContent.Member { State = loaded, Kind = PinTooltipContent.DetailKind.Health, Health = 20f, MaxHealth = 40f }));
            // With merged flora the lines count the ready members and give the next respawn, here
            // 300 s as 5 min.
            Assert.Equal("Ready: 1 / 2\nNext grows back in 5 min", Text(true, Member(loaded, pickable, ready: true), Member(loaded, pickable, respawn: 300)));
            // Of four members, only three count as known. Only the loaded ready one counts as
            // ready, even though the removed one is flagged ready. Members that are not loaded add
            // the last line.
            Assert.Equal("Ready (known): 1 / 3\nNext grows back in 2 min\nSome objects are not loaded",
                Text(true, Member(loaded, pickable, ready: true), Member(PinTooltipContent.ObjectState.Current, pickable, respawn: 90),
                    Member(PinTooltipContent.ObjectState.Removed, pickable, ready: true), Member(PinTooltipContent.ObjectState.NoData)));
            Assert.Equal("Not linked to an object", Text(false, Member(PinTooltipContent.ObjectState.NoLink)));
        }
    }
}
