/*
 * Tests wearing a backpack that adds an inventory row. The saved row is laid out on equip and
 * collected again when the backpack is taken off, saved, or left in a tombstone. It checks how a
 * saved row is clamped, that only one backpack is worn at a time, and that the row respects Extra
 * Slots and the nine-row limit. It also checks that the last rows weigh less by the config factor
 * and that a resize by another mod keeps the row on top.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace AdvancedBackpacks.Tests
{
    public class WearTests
    {
        [Fact]
        public void A_Superior_Backpack_adds_a_row_with_its_saved_stacks()
        {
            Player player = Game.Start();
            ItemDrop.ItemData pack = Game.Pack(player, 3, 0, 0, Game.Rows(0, ("Obsidian", 7, 3)));
            player.EquipItem(pack, false);
            // Tier 3 adds one row to the four, and the saved Obsidian at x 3 appears on row 4.
            Assert.Equal(5, player.GetInventory().GetHeight());
            Assert.Equal("Obsidian", Game.Name(Game.At(player, 3, 4)));
        }

        [Fact]
        public void A_saved_row_is_clamped_into_the_window_and_levels_without_a_row_spill_it()
        {
            Player player = Game.Start();
            // The saved row index 3 is clamped into the single row this tier has, so the Obsidian
            // still ends up on row 4.
            ItemDrop.ItemData superior = Game.Pack(player, 3, 0, 0, Game.Rows(3, ("Obsidian", 7, 3)));
            player.EquipItem(superior, false);
            Assert.Equal("Obsidian", Game.Name(Game.At(player, 3, 4)));

            ItemDrop.ItemData enhanced = Game.Pack(player, 2, 1, 0, Game.Rows(0, ("Resin", 9, 3)));
            player.EquipItem(enhanced, false);
            // Tier 2 adds no row, so its saved Resin spills into the four main rows and all 9 are
            // still counted.
            Assert.Equal(4, player.GetInventory().GetHeight());
            Assert.Equal(9, player.GetInventory().CountItems("$item_resin", -1, false));
        }

        [Fact]
        public void Taking_it_off_empties_the_row_and_drops_what_does_not_fit()
        {
            Player player = Game.Start();
            Inventory inv = player.GetInventory();
            ItemDrop.ItemData pack = Game.Pack(player, 3);
            player.EquipItem(pack, false);
            // With i running from 1 to 30, i % 8 and i / 8 fill the main rows except 0,0, where
            // the backpack sits, and 7,3; that leaves one free cell.
            for (int i = 1; i < 31; i++) Game.Put(inv, "Obsidian", 50, i % 8, i / 8);
            Game.Put(inv, "Wood", 5, 0, 4);
            Game.Put(inv, "Resin", 5, 1, 4);

            player.UnequipItem(pack, false);
            Assert.Equal(4, inv.GetHeight());
            // On unequip the Wood from the row takes the one free cell, 7,3.
            Assert.Equal("Wood", Game.Name(Game.At(player, 7, 3)));
            // The Resin finds no cell and is dropped as a single stack of 5.
            Assert.Equal(5, Game.Dropped("Resin").Single().m_itemData.m_stack);
            Assert.DoesNotContain(inv.GetAllItems(), i => i.m_gridPos.y > 3);
        }

        [Fact]
        public void One_backpack_is_worn_at_a_time_and_none_from_the_worn_ones_row()
        {
            Player player = Game.Start();
            ItemDrop.ItemData superior = Game.Pack(player, 3);
            ItemDrop.ItemData masterwork = Game.Pack(player, 4, 1, 0);
            player.EquipItem(superior, false);
            // Equipping the masterwork takes the superior off, and the extra row remains.
            Assert.True(player.EquipItem(masterwork, false));
            Assert.False(superior.m_equipped);
            Assert.Equal(5, player.GetInventory().GetHeight());

            ItemDrop.ItemData nested = Game.Pack(player, 1, 4, 4);
            // A backpack lying in the worn backpack's row at 4,4 cannot be equipped.
            Assert.False(player.EquipItem(nested, false));
            Assert.Equal(new[] { masterwork }, player.GetInventory().GetEquippedItems());
        }

        [Fact]
        public void The_row_goes_where_Extra_Slots_says_and_never_past_nine_rows()
        {
            Player player = Game.Start();
            Game.Installed("ExtraSlots", "extraSlotsLooked", "extraSlotsHeight", () =>
                player.EquipItem(Game.Pack(player, 3, 0, 0, Game.Rows(0, ("Obsidian", 7, 1))), false));
            // With Extra Slots present, the row is placed at y 3, where its x 1 Obsidian ends up.
            Assert.Equal("Obsidian", Game.Name(Game.At(player, 1, 3)));

            player = Game.Start();
            player.m_uniqueKeys["invrows"] = "9";
            player.SetInventorySize(9);
            player.EquipItem(Game.Pack(player, 3), false);
            // At nine rows the backpack is worn but adds no tenth row.
            Assert.Equal(9, player.GetInventory().GetHeight());
        }

        [Fact]
        public void The_lighter_rows_weigh_the_config_factor()
        {
            Player player = Game.Start();
            Inventory inv = player.GetInventory();
            player.EquipItem(Game.Pack(player, 3), false);
            foreach (int y in new[] { 0, 3, 4 }) Game.Put(inv, "Wood", 10, 2, y);
            // Wood weighs 2 each. Row 0 counts 20 at full weight. Row 3 and the backpack row each
            // count 20 × 0.8 = 16. With the backpack's 1: 1 + 20 + 16 + 16 = 53.
            Assert.Equal(1f + 20f + 16f + 16f, Game.Weight(inv), 3);
            ItemDrop.ItemData loose = Game.Pack(player, 3, 5, 0, Game.Rows(0, ("Wood", 10, 1)));
            // A backpack not worn weighs 1 plus its row's 10 Wood at 0.8: 1 + 16 = 17.
            Assert.Equal(17f, loose.GetWeight(-1), 3);

            player = Game.Start("[Backpack]\nLastRowWeight3 = 1\n");
            inv = player.GetInventory();
            player.EquipItem(Game.Pack(player, 3), false);
            foreach (int y in new[] { 0, 3, 4 }) Game.Put(inv, "Wood", 10, 2, y);
            // LastRowWeight3 = 1 puts both rows at full weight: 1 + 20 + 20 + 20 = 61.
            Assert.Equal(61f, Game.Weight(inv), 3);
        }

        [Fact]
        public void A_save_keeps_the_row_in_the_backpack_and_a_new_player_puts_it_back_on()
        {
            Player player = Game.Start();
            ItemDrop.ItemData pack = Game.Pack(player, 3);
            player.EquipItem(pack, false);
            Game.Put(player.GetInventory(), "Obsidian", 7, 2, 4);
            var pkg = new ZPackage();
            player.Save(pkg);
            // Saving leaves the live inventory at five rows with the Obsidian still shown.
            Assert.Equal(5, player.GetInventory().GetHeight());
            Assert.Equal("Obsidian", Game.Name(Game.At(player, 2, 4)));
            Inventory saved = Game.Load(pkg.GetBase64());
            // The saved copy has no items past row 3, and the backpack is marked worn with "1".
            Assert.DoesNotContain(saved.GetAllItems(), i => i.m_gridPos.y > 3);
            Assert.Equal("1", saved.GetItemAt(0, 0).m_customData[Backpacks.WornKey]);

            Object.Destroy(player.gameObject);
            player = Session.SpawnPlayer();
            player.GetInventory().Load(new ZPackage(pkg.GetBase64()));
            // A new player loading that save puts the backpack back on within two 0.3 s frames,
            // row included.
            Engine.RunFrames(2, 0.3f);
            Assert.True(Game.At(player, 0, 0).m_equipped);
            Assert.Equal("Obsidian", Game.Name(Game.At(player, 2, 4)));

            Object.Destroy(player.gameObject);
            player = Session.SpawnPlayer();
            player.GetInventory().Load(new ZPackage(pkg.GetBase64()));
            player.EquipItem(Game.Put(player.GetInventory(), "BeltStrength", 1, 7, 0), false);
            Engine.RunFrames(60, 0.3f);
            // With BeltStrength equipped first, the backpack is still not equipped after 60
            // frames.
            Assert.False(Game.At(player, 0, 0).m_equipped);
        }

        [Fact]
        public void The_worn_backpack_is_moved_out_of_its_own_row_on_collapse()
        {
            Player player = Game.Start();
            ItemDrop.ItemData pack = Game.Pack(player, 3);
            player.EquipItem(pack, false);
            pack.m_gridPos = new Vector2i(5, 4);
            Game.Put(player.GetInventory(), "Obsidian", 7, 0, 0);
            player.Save(new ZPackage());
            // Saving moves the backpack out of its own row to the first free cell, 1,0, because
            // Obsidian fills 0,0.
            Assert.Equal(new Vector2i(1, 0), pack.m_gridPos);
            // The backpack's saved row is empty, since it was the only thing in that row.
            Assert.Empty(Game.Load(pack.m_customData[Backpacks.RowsKey]).GetAllItems());
        }

        [Fact]
        public void Death_puts_the_row_back_inside_the_backpack_before_the_tombstone()
        {
            Player player = Game.Start();
            player.EquipItem(Game.Pack(player, 3), false);
            Game.Put(player.GetInventory(), "Obsidian", 7, 2, 4);
            Inventory tomb = player.CreateTombStone().GetComponent<Container>().GetInventory();
            ItemDrop.ItemData pack = tomb.GetAllItems().Single();
            // The tombstone holds only the backpack, with the Obsidian inside its saved row at x
            // 2.
            Assert.Equal("Obsidian", Game.Name(Game.Load(pack.m_customData[Backpacks.RowsKey]).GetItemAt(2, 0)));
        }

        [Fact]
        public void A_resize_by_another_mod_keeps_the_row_on_top_of_the_new_size()
        {
            Player player = Game.Start();
            player.EquipItem(Game.Pack(player, 3), false);
            Game.Put(player.GetInventory(), "Obsidian", 7, 2, 4);
            player.m_uniqueKeys["invrows"] = "5";
            // After the resize to six rows, the backpack row moves to the new top row 5 with its
            // Obsidian.
            player.SetInventorySize(6);
            Assert.Equal(6, player.GetInventory().GetHeight());
            Assert.Equal("Obsidian", Game.Name(Game.At(player, 2, 5)));
        }
    }
}
