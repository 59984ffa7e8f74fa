/*
 * Tests the backpack dock in the inventory screen through the InventoryGui singleton. Each test
 * opens a backpack of a given tier with the Game helper. It then reads private fields by
 * reflection, such as the current container and a grid's element list, and finds the dock by its
 * child name under the player panel. The asserts cover the dock's layout and toggle, its ghost
 * icons, move-clicks both ways, the fade on hide, and how a real chest or an unequip takes the
 * dock away.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AdvancedBackpacks.Tests
{
    public class DockGuiTests
    {
        private static InventoryGui Gui { get { return InventoryGui.instance; } }
        /// <summary>
        /// Reads the private m_currentContainer, so a test can check whether the dock's proxy
        /// container is the one the screen is working on.
        /// </summary>
        private static Container Current { get { return Game.Field<Container>(typeof(InventoryGui), Gui, "m_currentContainer"); } }
        private static Transform Child(Transform parent, string name)
        {
            // Scans only the direct children and gives null when no name matches.
            return Enumerable.Range(0, parent.childCount).Select(parent.GetChild).FirstOrDefault(t => t.name == name);
        }
        /// <summary>
        /// Null when the player panel has no dock child; the Basic Backpack test relies on that.
        /// </summary>
        private static GameObject Dock { get { return Child(Gui.m_player.parent, "AB_BackpackDock")?.gameObject; } }
        private static List<InventoryElement> Cells(InventoryGrid grid) { return Game.Field<List<InventoryElement>>(typeof(InventoryGrid), grid, "m_elements"); }
        private static Vector3[] Corners(Transform t)
        {
            // GetWorldCorners fills them bottom-left, top-left, top-right, bottom-right, so index
            // 0 is a bottom-left corner and index 1 is a top-left corner.
            var corners = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(corners);
            return corners;
        }

        [Fact]
        public void The_dock_shows_below_the_inventory_with_its_toggle_marks_and_move_click()
        {
            ItemDrop.ItemData pack = Game.Open(4);
            Inventory inv = Player.m_localPlayer.GetInventory(), docked = Backpacks.ExtrasOf(pack);
            Container proxy = Current;
            // The proxy must be owned and not marked in use, or the screen would treat it like a
            // shared chest.
            Assert.True(Backpacks.IsProxy(proxy) && proxy.IsOwner() && !proxy.IsInUse());
            Assert.Same(docked, Gui.ContainerGrid.GetInventory());
            docked.AddItem(Game.Item("GreydwarfEye", 2), 2, 0, 0, false);
            Game.Put(inv, "GreydwarfEye", 3, 4, 0);
            // StackAll through the proxy leaves the player's 3 eyes where they are, so the docked
            // eyes are not pulled over by it.
            proxy.StackAll();
            Assert.Equal(3, inv.GetItemAt(4, 0).m_stack);
            Gui.OnSelectedItem(Gui.ContainerGrid, docked.GetItemAt(0, 0), new Vector2i(0, 0), InventoryGrid.Modifier.Move);
            // A move-click on the docked pair empties dock cell 0,0 and merges the eyes into the
            // player's stack: 3 + 2 = 5.
            Assert.True(docked.GetItemAt(0, 0) == null && inv.GetItemAt(4, 0).m_stack == 5);

            GameObject dock = Dock;
            Assert.True(dock.activeSelf);
            Vector3[] placed = Corners(dock.transform);
            // The dock's top-left corner lines up with the left edge of the player grid and sits
            // 22 units below the bottom of the player panel.
            Assert.Equal(Corners(Gui.m_playerGrid.transform)[0].x, placed[1].x, 3);
            Assert.Equal(Corners(Gui.m_player)[0].y - 22f, placed[1].y, 3);
            Rect grid = ((RectTransform)Gui.ContainerGrid.transform).rect;
            Assert.Equal(new[] { 280f, 140f }, new[] { grid.width, grid.height });
            // The container panel is squashed to zero width while the dock stands in for it.
            Assert.Equal(0f, Gui.m_container.localScale.x);

            Button toggle = Child(dock.transform, "toggle").GetComponent<Button>();
            GameObject frame = Child(dock.transform, "frame").gameObject;
            toggle.onClick.Invoke();
            // Each click needs a frame before the frame object's state is checked.
            Engine.RunFrames(1, 0.1f);
            Assert.False(frame.activeSelf);
            toggle.onClick.Invoke();
            Engine.RunFrames(1, 0.1f);
            Assert.True(frame.activeSelf);

            List<InventoryElement> cells = Cells(Gui.ContainerGrid);
            // Cell 3 is the dock's dead cell, so it is hidden rather than drawn empty.
            Assert.False(cells[3].gameObject.activeSelf);
            Assert.Equal("FineWood", cells[1].m_icon.sprite.name);
            // The empty cell 1 shows a faded FineWood hint icon at alpha 0.58.
            Assert.Equal(0.58f, cells[1].m_icon.color.a, 3);
            string shown = cells[5].m_icon.sprite.name;
            // After 1.4 s of frames, cell 5 shows a different hint sprite, so that hint cycles
            // through more than one item.
            Engine.RunFrames(14, 0.1f);
            Assert.NotEqual(shown, cells[5].m_icon.sprite.name);
            // 3 * 8 + 7 picks x 7 on row 3 of the eight-wide player grid, which shows its icon at
            // alpha 0.26.
            Image light = Cells(Gui.m_playerGrid)[3 * 8 + 7].m_icon;
            Assert.True(light.enabled);
            Assert.Equal(0.26f, light.color.a, 3);

            ItemDrop.ItemData wood = Game.Put(inv, "Wood", 5, 6, 0);
            // The dock takes no Wood here, so the move-click drops the stack into the world
            // instead of keeping it.
            Gui.OnSelectedItem(Gui.m_playerGrid, wood, wood.m_gridPos, InventoryGrid.Modifier.Move);
            Assert.False(inv.ContainsItem(wood));
            Assert.Single(Game.Dropped("Wood"));

            Gui.Hide();
            Engine.RunFrames(1, 0.1f);
            // After one 0.1 s frame the dock is still active at alpha 0.6, fading out; two more
            // frames deactivate it.
            Assert.True(dock.activeSelf);
            Assert.Equal(0.6f, dock.GetComponent<CanvasGroup>().alpha, 3);
            Engine.RunFrames(2, 0.1f);
            Assert.False(dock.activeSelf);
        }

        [Fact]
        public void A_real_container_puts_the_grid_back_at_once_and_the_dock_follows_the_backpack()
        {
            ItemDrop.ItemData pack = Game.Open(3);
            GameObject dock = Dock;
            var chest = new GameObject("chest").AddComponent<Container>();
            // A real chest takes over within one frame: the dock hides, the grid goes back under
            // m_container at full scale, and the grid shows the chest's own inventory.
            Gui.Show(chest, 1);
            Engine.RunFrames(1, 0.1f);
            Assert.False(dock.activeSelf);
            Assert.Same(Gui.m_container, Gui.ContainerGrid.transform.parent);
            Assert.Equal(1f, Gui.m_container.localScale.x);
            Assert.Same(chest.GetInventory(), Gui.ContainerGrid.GetInventory());

            Gui.Hide();
            // Showing the screen with no container brings the dock back.
            Gui.Show(null, 1);
            Engine.RunFrames(1, 0.1f);
            Assert.True(dock.activeSelf);
            Player.m_localPlayer.UnequipItem(pack, false);
            // Unequipping the backpack clears the current container, and equipping it again
            // restores the proxy.
            Assert.Null(Current);
            Player.m_localPlayer.EquipItem(pack, false);
            Assert.True(Backpacks.IsProxy(Current));
        }

        [Fact]
        public void A_Basic_Backpack_shows_no_dock()
        {
            // Tier 1 has no dock: there is no current container and no dock object.
            Game.Open(1);
            Assert.Null(Current);
            Assert.Null(Dock);
        }

        [Fact]
        public void Better_Archerys_container_flag_is_cleared_while_the_dock_shows()
        {
            // The code runs while Game.Installed has BetterArchery in place, so its static
            // IsContainerOpen field can be read and set by reflection.
            Game.Installed("BetterArchery", "archeryLooked", "archeryContainerOpen", () =>
            {
                Game.Open(2);
                var flag = AccessTools.Field(AccessTools.TypeByName("BetterArchery.BetterArchery"), "IsContainerOpen");
                flag.SetValue(null, true);
                Engine.RunFrames(1, 0.1f);
                // One frame with the dock showing resets the flag that was forced to true.
                Assert.False((bool)flag.GetValue(null));
            });
        }
    }
}
