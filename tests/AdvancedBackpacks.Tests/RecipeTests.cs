/*
 * Tests the backpack recipes at the workbench. Backpack recipes stay hidden until the player knows
 * a workbench level. A recipe without a station counts as known. Crafting an upgrade from a
 * backpack carries over the rows and dock data, while other results start with empty custom data.
 * Helpers add a game recipe at the same bench, list the available recipes, give items, and craft
 * by setting the private m_craftRecipe before DoCrafting.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AdvancedBackpacks.Tests
{
    public class RecipeTests
    {
        private static Recipe Tier(int tier)
        {
            // Single throws unless exactly one recipe has that name.
            return ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_AdvancedBackpack" + tier);
        }

        // A recipe of the game's own, at the same bench.
        private static Recipe Other(string result, string ingredient)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = ObjectDB.instance.GetItemPrefab(result).GetComponent<ItemDrop>();
            recipe.m_craftingStation = Tier(1).m_craftingStation;
            // Level 5 is above the workbench level 4 set later, but this recipe still shows in
            // both lists.
            recipe.m_minStationLevel = 5;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(ingredient).GetComponent<ItemDrop>() } };
            ObjectDB.instance.m_recipes.Add(recipe);
            return recipe;
        }

        private static List<Recipe> Available(Player player)
        {
            var available = new List<Recipe>();
            player.GetAvailableRecipes(ref available);
            return available;
        }

        [Fact]
        public void Backpack_recipes_show_once_the_workbench_level_is_known()
        {
            Player player = Game.Start();
            Recipe other = Other("Wood", "Resin");
            foreach (string material in new[] { "LeatherScraps", "DeerHide", "Thistle", "Resin" })
                player.GetInventory().AddItem(Game.Item(material, 1));

            // With no workbench level known, only the game's own recipe is listed.
            Assert.Equal(new[] { other }, Available(player));
            Assert.False(player.HaveRequirements(Tier(1), true, 1, 1));
            Assert.True(player.HaveRequirements(other, true, 1, 1));

            player.m_knownStations["$piece_workbench"] = 4;
            // Knowing level 4 shows tiers 1 to 3, whose levels are 3, 4 and 4, but not tier 4,
            // which needs level 5.
            Assert.Equal(new[] { Tier(1), Tier(2), Tier(3), other }, Available(player));
            Assert.True(player.HaveRequirements(Tier(1), true, 1, 1));
            // Tier 2 fails here because its first ingredient is a tier 1 backpack, which the
            // player lacks.
            Assert.False(player.HaveRequirements(Tier(2), true, 1, 1));
            Assert.False(player.HaveRequirements(Tier(4), true, 1, 1));
            // With the second argument false, tier 1 fails even though the check above passed with
            // the same items.
            Assert.False(player.HaveRequirements(Tier(1), false, 1, 1));
        }

        [Fact]
        public void A_recipe_with_no_station_counts_as_known()
        {
            Player player = Game.Start();
            Tier(4).m_craftingStation = null;
            // With its station removed, tier 4 is listed although the player knows no station at
            // all.
            Assert.Equal(new[] { Tier(4) }, Available(player));
            Give(player, ("AdvancedBackpack3", 1), ("LeatherScraps", 1), ("DeerHide", 1), ("Obsidian", 1));
            Assert.True(player.HaveRequirements(Tier(4), true, 1, 1));
        }

        private static void Craft(Player player, Recipe recipe)
        {
            // DoCrafting crafts whatever m_craftRecipe holds, so the test sets that private field
            // first.
            AccessTools.Field(typeof(InventoryGui), "m_craftRecipe").SetValue(InventoryGui.instance, recipe);
            InventoryGui.instance.DoCrafting(player);
        }

        private static void Give(Player player, params (string prefab, int amount)[] stacks)
        {
            foreach (var s in stacks) player.GetInventory().AddItem(Game.Item(s.prefab, s.amount));
        }

        [Fact]
        public void Crafting_an_upgrade_keeps_what_the_backpack_held()
        {
            Player player = Game.Start();
            string rows = Game.Rows(0, ("Obsidian", 7, 2));
            // The backpack gets a rows string and a dock value, so the copy of both can be checked
            // on the crafted upgrade.
            Game.Pack(player, 1, 0, 0, rows).m_customData[Backpacks.ExtrasKey] = "dock";
            Give(player, ("LeatherScraps", 20), ("DeerHide", 10), ("Dandelion", 20));

            Craft(player, Tier(2));
            ItemDrop.ItemData enhanced = player.GetInventory().GetAllItems().Single(i => Backpacks.IsBackpack(i));
            Assert.Equal("AdvancedBackpack2", Game.Name(enhanced));
            Assert.Equal(rows, enhanced.m_customData[Backpacks.RowsKey]);
            Assert.Equal("dock", enhanced.m_customData[Backpacks.ExtrasKey]);
            // The dock value is removed before equipping, so only the row is tested.
            enhanced.m_customData.Remove(Backpacks.ExtrasKey);

            player.EquipItem(enhanced, false);
            // Equipping the upgrade lays its saved row into the inventory, where the 7 obsidian
            // are counted.
            Assert.Equal(7, player.GetInventory().CountItems("$item_obsidian", -1, false));

            // Worn, its row is in the inventory and goes back there once the backpack is used up.
            player.EquipItem(Game.Pack(player, 3, 5, 2, Game.Rows(0, ("Resin", 5, 2))), false);
            Give(player, ("LeatherScraps", 20), ("DeerHide", 10), ("Obsidian", 40));
            Craft(player, Tier(4));
            // A frame of 0.3 s passes before the new backpack is equipped.
            Engine.RunFrames(1, 0.3f);
            player.EquipItem(player.GetInventory().GetAllItems().Single(i => Game.Name(i) == "AdvancedBackpack4"), false);
            // The 5 resin from the used-up tier 3 backpack's row stay in the inventory after tier
            // 4 is equipped.
            Assert.Equal(5, player.GetInventory().CountItems("$item_resin", -1, false));
        }

        [Fact]
        public void Only_a_backpack_crafted_from_a_backpack_carries_its_data()
        {
            Player player = Game.Start();
            Game.Pack(player, 1, 0, 0, Game.Rows(0, ("Obsidian", 7, 2)));

            Craft(player, Tier(2));
            // A tier 2 backpack added directly, rather than crafted, starts with empty custom
            // data.
            Assert.Empty(player.GetInventory().AddItem("AdvancedBackpack2", 1, 1, 0, 0L, "", new Vector2i(-1, -1), true, false, false).m_customData);
            Craft(player, Other("Wood", "AdvancedBackpack1"));
            // A non-backpack result gets no custom data even when a backpack is one of its
            // ingredients.
            Assert.Empty(player.GetInventory().GetAllItems().Single(i => Game.Name(i) == "Wood").m_customData);
        }
    }
}
