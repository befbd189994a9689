/*
 * Tests navigation to a chosen map pin. NavigationTests builds on a MappingWorld, adds the enemy
 * HUD, the zone system and the additive particle shader, and chooses targets by clicking pins on
 * the large map with the navigation key held. The tests then check the chosen pin, the messages,
 * the particle guide that hovers along the way and the overlay with the target's name, distance
 * and health. Terrain is a box with a heightmap whose top lies at the given height. Disposing the
 * test disposes its world, which switches the module off.
 */
using System;
using System.Linq;
using Automatics.AutomaticMapping;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace Automatics.Tests
{
    // The mapping world with the enemy HUD, the terrain system and a particle shader; a target is
    // chosen by a click on its pin on the large map while the navigation key is held.
    public class NavigationTests : IDisposable
    {
        private readonly MappingWorld _world = new MappingWorld();

        public NavigationTests()
        {
            // The shader is added only when none of that name is loaded, because xUnit runs this
            // constructor for each test.
            if (!Shader.Find("Legacy Shaders/Particles/Additive"))
                Shader.Loaded.Add(new Shader("Legacy Shaders/Particles/Additive", "_TintColor"));
            Localization.instance.AddWord("piece_portal", "Portal");
            new GameObject("EnemyHud", typeof(EnemyHud));
            new GameObject("ZoneSystem", typeof(ZoneSystem));
        }

        public void Dispose() => _world.Dispose();

        private static void Ground(float height)
        {
            // The box is 500 by 10 by 500 and centred 5 m below the given height, so its top face
            // lies exactly at that height.
            var terrain = new GameObject("Terrain", typeof(Heightmap), typeof(BoxCollider));
            terrain.transform.position = new Vector3(0f, height - 5f, 0f);
            terrain.GetComponent<BoxCollider>().size = new Vector3(500f, 10f, 500f);
        }

        // Points at the pin on the large map, which is centred on the player, and clicks.
        private void Click(Minimap.PinData pin, bool navigationKey = true)
        {
            // The map's private screen-to-world conversion is reached through Harmony. Two points
            // one pixel apart at the screen centre give the metres per pixel.
            var toWorld = AccessTools.MethodDelegate<Func<Minimap, Vector3, Vector3>>(AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint"));
            _world.Map.SetMapMode(Minimap.MapMode.Large);
            Game.Frames(1);
            var center = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            float metresPerPixel = toWorld(_world.Map, center + Vector3.right).x - toWorld(_world.Map, center).x;
            var offset = pin.m_pos - _world.Player.transform.position;
            // The large map centres on the player, so the pin's east and north offset divided by
            // metres per pixel gives its pixel position. At 2 m per pixel, a pin 30 m east and 20
            // m north lands 15 px right and 10 px up.
            Input.mousePosition = center + new Vector3(offset.x, offset.z, 0f) / metresPerPixel;
            // Holding Left Alt turns the click into a navigation choice.
            if (navigationKey)
                Input.Press(KeyCode.LeftAlt);
            Input.Press(KeyCode.Mouse0);
            Game.Frames(1);
            Input.Release(KeyCode.Mouse0);
            Input.Release(KeyCode.LeftAlt);
            // The map goes back to small mode so the following frames run as they do in play.
            _world.Map.SetMapMode(Minimap.MapMode.Small);
        }

        /// <summary>
        /// Returns the guide's particle emission rate, which drops to zero once the player has
        /// arrived.
        /// </summary>
        private static float Rate => NavigationGuide.Particles.emission.rateOverTime.constantMax;

        [Fact]
        public void KeyAndClickOnAPinChoosesItAsTheTargetAndAgainClearsIt()
        {
            var home = _world.Map.AddPin(new Vector3(30f, 0f, 20f), Minimap.PinType.Icon0, "Home", true, false);
            // A click without the key checks the pin and chooses nothing. The navigation click
            // leaves the pin checked, and a second navigation click clears the target.
            Click(home, navigationKey: false);
            Assert.True(home.m_checked);
            Assert.Null(Navigation.TargetPin);

            Click(home);
            Assert.Same(home, Navigation.TargetPin);
            Assert.Equal("Navigating to Home.", _world.Messages.Last());
            Assert.True(home.m_checked);

            Click(home);
            Assert.Null(Navigation.TargetPin);
            Assert.Equal("Stopped navigating to Home.", _world.Messages.Last());
        }

        [Fact]
        public void TheGuideHoversOverTheGroundTowardTheTargetUntilArrival()
        {
            Ground(40f);
            // The player stands on a rock 2 m above the ground.
            _world.Player.transform.position = new Vector3(0f, 42f, 0f);
            var home = _world.Map.AddPin(new Vector3(0f, 40f, 50f), Minimap.PinType.Icon0, "Home", true, false);
            Click(home);
            Game.Frames(2);
            Assert.True(NavigationGuide.Root.activeSelf);
            // The emitter stays on the line toward the target, a little way ahead, and hovers over
            // the ground at 40 m rather than over the player's 42 m.
            Assert.Equal(100f, Rate);
            var emitter = NavigationGuide.Particles.transform.position;
            Assert.Equal(0f, emitter.x, 3);
            Assert.InRange(emitter.z, 0.8f, 18f);
            Assert.Equal(40f + NavigationGuide.HoverHeight, emitter.y, 3);

            var color = new Color(0.2f, 0.4f, 1f);
            // A change to the colour setting reaches the particles and every light of the guide
            // within a frame.
            _world.Set("navigation_guide_color", color);
            Game.Frames(1);
            Assert.Equal(color, NavigationGuide.Particles.main.startColor.colorMin);
            Assert.All(NavigationGuide.Root.GetComponentsInChildren<Light>(), x => Assert.Equal(color, x.color));

            // At 4 m from the target the guide stops emitting and its rate drops to zero, while
            // the target stays chosen.
            _world.Player.transform.position = new Vector3(0f, 40f, 46f);
            Game.Frames(1);
            Assert.False(NavigationGuide.Emitting);
            Assert.Equal(0f, Rate);

            Click(home);
            Game.Frames(1);
            Assert.False(NavigationGuide.Root.activeSelf);
        }

        [Fact]
        public void TheOverlayShowsTheTargetsNameDistanceAndHealthWhileInView()
        {
            // Giving the portal a creator makes it a built piece. The 50 health stored in its data
            // shows as a bar value of 0.5.
            var portal = _world.Spawn<TeleportWorld>("portal_wood", new Vector3(0f, 0f, 50f), typeof(BoxCollider), typeof(Piece), typeof(WearNTear));
            portal.GetComponent<Piece>().m_creator = 1L;
            portal.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 50f);
            MappingWorld.Scan();
            Click(_world.Pin("$piece_portal"));
            Game.Frames(1);

            var overlay = Navigation.Overlay.Root;
            Assert.True(overlay.activeSelf);
            Assert.Equal("Portal [50m]", overlay.transform.Find("Name").GetComponent<TMP_Text>().text);
            var value = AccessTools.FieldRefAccess<GuiBar, float>("m_value");
            Assert.Equal(0.5f, value(overlay.transform.Find("Health/health_fast").GetComponent<GuiBar>()));

            // Turning the camera away from the portal hides the overlay.
            GameCamera.instance.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            Game.Frames(1);
            Assert.False(overlay.activeSelf);
        }

        [Fact]
        public void RemovingTheTargetsPinClearsItAndSwitchingOffDisposesGuideAndOverlay()
        {
            _world.Creature("Boar", new Vector3(0f, 0f, 30f), "$enemy_boar");
            MappingWorld.Scan();
            var pin = _world.Pin("$enemy_boar");
            Click(pin);
            Game.Frames(2);
            Assert.True(NavigationGuide.Root.activeSelf);
            Assert.True(Navigation.Overlay.Root.activeSelf);

            // Removing the pin clears the target at once, with no frame in between, and hides both
            // the guide and the overlay.
            _world.Map.RemovePin(pin);
            Assert.Null(Navigation.TargetPin);
            Assert.False(NavigationGuide.Root.activeSelf);
            Assert.False(Navigation.Overlay.Root.activeSelf);

            MappingWorld.Scan();
            Click(_world.Pin("$enemy_boar"));
            Game.Frames(1);
            // The references are taken before switching off, so the check shows these same objects
            // destroyed rather than replaced.
            var (guide, overlay) = (NavigationGuide.Root, Navigation.Overlay.Root);
            Game.Switch("automatic_mapping", false);
            Assert.True(guide == null && overlay == null);
            Assert.Null(Navigation.TargetPin);
        }

        // The rock of a saved pin loads after the pin is chosen; the world then goes.
        [Fact]
        public void ASavedPinsObjectIsFoundOnceItLoadsAndTheTargetGoesWithItsWorld()
        {
            var prefab = new GameObject("rock4_copper");
            prefab.SetActive(false);
            prefab.AddComponent<MineRock5>().m_name = "$piece_deposit_copper";
            _world.Scene.m_prefabs.Add(prefab);
            // The pin is chosen while no rock is loaded. The rock then appears 1.4 m from the pin
            // and gets linked, which brings up the overlay.
            Click(_world.Map.AddPin(new Vector3(0f, 0f, 50f), Minimap.PinType.Icon2, "$piece_deposit_copper", true, false));
            Game.Frames(2);
            _world.Copper(new Vector3(1.4f, 0f, 50f));
            Game.Frames(2);
            Assert.True(Navigation.Overlay.Root.activeSelf);

            // A new world's scene replaces this one, which clears the target and leaves no active
            // guide.
            using var next = new MappingWorld();
            Game.Frames(2);
            Assert.Null(Navigation.TargetPin);
            Assert.False(NavigationGuide.Root && NavigationGuide.Root.activeSelf);
        }

        // Indoors the trail keeps the player's height; outdoors it follows the terrain, but over
        // the sea when the terrain lies below it.
        [Theory]
        [InlineData(20f, 30f, 31.5f)]
        [InlineData(40f, 5000f, 5001.5f)]
        [InlineData(null, 42f, 43.5f)]
        public void TheTrailHoversOverTheSurfaceUnderIt(float? ground, float playerHeight, float expected)
        {
            // In each row the expected height is 1.5 m above the player's height. The first row
            // puts terrain at 20 m under a player at 30 m, the second a player 5000 m up over
            // terrain at 40 m, and the third has no terrain.
            if (ground.HasValue)
                Ground(ground.Value);
            _world.Player.transform.position = new Vector3(0f, playerHeight, 0f);
            // Update is called directly with a target 50 m ahead and no pin chosen.
            NavigationGuide.Update(_world.Player, new Vector3(0f, playerHeight, 50f));
            Assert.Equal(expected, NavigationGuide.Particles.transform.position.y, 3);
        }
    }
}
