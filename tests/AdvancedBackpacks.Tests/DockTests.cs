/*
 * Tests the dock's inventory rules. It checks per-cell caps, cells that refuse items, and pickups
 * that fill the dock before the main grid. Items in the dock count for crafting and can be removed
 * from there. The dock is written into the backpack's custom data and survives a save and reload.
 * It also checks how caps and dead cells vary by tier.
 */
using System.Linq;
using Xunit;

namespace AdvancedBackpacks.Tests
{
    public class DockTests
    {
        /// <summary>
        /// Counts by the item's name token, "$item_" plus the lowercased prefab, so the count
        /// includes stacks held in the dock.
        /// </summary>
        private static int Count(Inventory inv, string prefab) { return inv.CountItems("$item_" + prefab.ToLowerInvariant(), -1, false); }

        [Fact]
        public void The_dock_takes_pickups_first_and_feeds_crafting()
        {
            ItemDrop.ItemData pack = Game.Open(4);
            Player player = Player.m_localPlayer;
            Inventory inv = player.GetInventory(), dock = Backpacks.ExtrasOf(pack);
            InventoryGrid grid = InventoryGui.instance.ContainerGrid;
            Assert.Same(dock, grid.GetInventory());

            Assert.True(inv.AddItem(Game.Item("GreydwarfEye", 30)));
            Assert.True(inv.AddItem(Game.Item("Obsidian", 5)));
            // Dock cell 0,0 takes up to its cap of 20 eyes; the other 10 go to the main grid.
            Assert.Equal(20, dock.GetItemAt(0, 0).m_stack);
            // The 1 is the backpack itself, then the 10 leftover eyes, then the obsidian, which no
            // dock cell accepts.
            Assert.Equal(new[] { 1, 10, 5 }, inv.GetAllItems().Select(i => i.m_stack));
            // Adding straight to the dock without a cell fails even for FineWood, which cell 1
            // accepts.
            Assert.False(dock.AddItem(Game.Item("FineWood", 5)));
            Assert.False(dock.CanAddItem(Game.Item("FineWood", 5), 0));

            ItemDrop.ItemData fine = Game.Put(inv, "FineWood", 50, 7, 3);
            Assert.True(grid.DropItem(inv, fine, 50, new Vector2i(1, 0)));
            // Dropping 50 onto cell 1,0 moves only the 40 that fit under its cap; the other 10
            // stay behind in the same item.
            Assert.Equal(40, dock.GetItemAt(1, 0).m_stack);
            Assert.Equal(10, fine.m_stack);
            // The backpack weighs 1. The 20 eyes at 0.1 each and the 40 FineWood at 2 each are
            // scaled by the portal factor 0.6. 1 + 1.2 + 48 = 50.2.
            Assert.Equal(1f + 20 * 0.1f * 0.6f + 40 * 2f * 0.6f, pack.GetWeight(-1), 3);
            // Obsidian is refused by cell 2,0, FineWood by the dead cell 3,0, and a backpack by
            // any cell.
            Assert.False(grid.DropItem(inv, inv.GetItemAt(2, 0), 5, new Vector2i(2, 0)));
            Assert.False(grid.DropItem(inv, fine, 5, new Vector2i(3, 0)));
            Assert.False(grid.DropItem(inv, Game.Pack(player, 1, 6, 0), 1, new Vector2i(2, 0)));
            ItemDrop.ItemData wood = Game.Put(inv, "Wood", 10, 5, 3);
            Assert.True(grid.DropItem(inv, wood, 5, new Vector2i(0, 1)));
            // A cell that already holds Wood refuses FineWood.
            Assert.False(grid.DropItem(inv, fine, 5, new Vector2i(0, 1)));
            Game.Put(inv, "Wood", 50, 6, 3);
            // Moving dock wood back fails when the target cell 6,3 holds a full stack of Wood, and
            // the dock keeps all 5.
            Assert.False(InventoryGui.instance.m_playerGrid.DropItem(dock, dock.GetItemAt(0, 1), 5, new Vector2i(6, 3)));
            Assert.Equal(5, dock.GetItemAt(0, 1).m_stack);

            // The two cores land in dock cell 2,0, as the reload check at the end shows.
            Assert.True(inv.AddItem(Game.Item("SurtlingCore", 2)));
            Assert.True(inv.HaveItem("$item_surtlingcore", false));
            Assert.Equal(30, Count(inv, "GreydwarfEye"));
            inv.RemoveItem("$item_greydwarfeye", 25, -1, false);
            // Removing 25 eyes empties the dock's 20 and takes 5 from the main grid, leaving 5.
            Assert.Null(dock.GetItemAt(0, 0));
            Assert.Equal(5, Count(inv, "GreydwarfEye"));
            // The dock is written back into the backpack's custom data at once, not only on save.
            Assert.Equal(40, Game.Load(pack.m_customData[Backpacks.ExtrasKey]).GetItemAt(1, 0).m_stack);

            var pkg = new ZPackage();
            player.Save(pkg);
            Session.SpawnPlayer().GetInventory().Load(new ZPackage(pkg.GetBase64()));
            Inventory loaded = Backpacks.ExtrasOf(Game.At(Player.m_localPlayer, 0, 0));
            // The player is saved and loaded into a new player; the backpack at 0,0 still holds 40
            // FineWood, 2 cores and 5 Wood in its dock.
            Assert.Equal(new[] { 40, 2, 5 }, new[] { loaded.GetItemAt(1, 0), loaded.GetItemAt(2, 0), loaded.GetItemAt(0, 1) }.Select(i => i.m_stack));
        }

        [Fact]
        public void An_add_into_a_dock_cell_is_trimmed_to_the_room_under_its_cap()
        {
            Inventory dock = Backpacks.ExtrasOf(Game.Open(4));
            Assert.True(dock.AddItem(Game.Item("GreydwarfEye", 15), 15, 0, 0, false));
            ItemDrop.ItemData more = Game.Item("GreydwarfEye", 10);
            // The second add counts as a success though only 5 of the 10 fit, trimming the stack
            // to the 5 left over.
            Assert.True(dock.AddItem(more, 10, 0, 0, false));
            Assert.Equal(20, dock.GetItemAt(0, 0).m_stack);
            Assert.Equal(5, more.m_stack);
            // With the cell at its cap of 20, a further add fails.
            Assert.False(dock.AddItem(more, 5, 0, 0, false));
        }

        [Fact]
        public void The_caps_follow_the_portal_sets_and_the_ship_cells()
        {
            Game.Start();
            // Tier 1 caps its first three cells at 10, 20 and 2, and tier 3 doubles these.
            Assert.Equal(new[] { 10, 20, 2 }, Enumerable.Range(0, 3).Select(x => Backpacks.SlotAt(1, x, 0).Caps[0]));
            Assert.Equal(new[] { 20, 40, 4 }, Enumerable.Range(0, 3).Select(x => Backpacks.SlotAt(3, x, 0).Caps[0]));
            Assert.Equal(Backpacks.Kind.Dead, Backpacks.SlotAt(3, 3, 0).Kind);
            Assert.Equal(Backpacks.Kind.Dead, Backpacks.SlotAt(2, 0, 1).Kind);
            Backpacks.Slot ship = Backpacks.SlotAt(3, 1, 1);
            // A ship cell has a cap for each material, and 0 for a material it refuses, here Wood.
            Assert.Equal(new[] { 6, 10, 25, 0 }, new[] { "LeatherScraps", "DeerHide", "YggdrasilWood", "Wood" }.Select(ship.CapOf));
        }
    }
}
