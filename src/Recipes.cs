using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AdvancedBackpacks
{
    // What forging a tier costs at the workbench: scraps and hide plus a material of its own.
    // Every tier above the first also takes the one beneath it.
    internal static class Recipes
    {
        private const int Scraps = 20;
        private const int Hide = 10;

        /// <summary>
        /// A short builder for one ingredient: prefab name and amount.
        /// </summary>
        private static Tuple<string, int> Need(string prefab, int amount) { return Tuple.Create(prefab, amount); }

        private static readonly List<Recipe> all = new List<Recipe>();
        /// <summary>
        /// Lookup set for the patches below, so only our recipes are filtered or gated.
        /// </summary>
        private static readonly HashSet<Recipe> ours = new HashSet<Recipe>();
        private static readonly MethodInfo KnowLevel = AccessTools.Method(typeof(Player), "KnowStationLevel");

        // Whether the player knows the recipe's station at the level it requires.
        private static bool TierKnown(Player player, Recipe recipe)
        {
            // A recipe with no station, or a missing KnowStationLevel method, counts as known, so
            // it is never hidden.
            if (recipe.m_craftingStation == null || KnowLevel == null) return true;
            return (bool)KnowLevel.Invoke(player, new object[] { recipe.m_craftingStation.m_name, recipe.m_minStationLevel });
        }

        private static void Make(ZNetScene scene, CraftingStation station, string result, int level,
            params Tuple<string, int>[] needs)
        {
            GameObject producedPrefab = scene.GetPrefab(result);
            ItemDrop produced = producedPrefab != null ? producedPrefab.GetComponent<ItemDrop>() : null;
            // A missing result prefab drops only this recipe, with a warning.
            if (produced == null) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks recipe: " + result + " does not exist, its recipe is left out."); return; }
            var requirements = new List<Piece.Requirement>();
            foreach (var need in needs)
            {
                GameObject ingredientPrefab = scene.GetPrefab(need.Item1);
                ItemDrop ingredient = ingredientPrefab != null ? ingredientPrefab.GetComponent<ItemDrop>() : null;
                // One missing ingredient drops the whole recipe, since a partial cost would make
                // it cheaper.
                if (ingredient == null) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks recipe " + result + ": " + need.Item1 + " does not exist, the recipe is left out."); return; }
                // m_recover false: nothing is returned when the item is broken down.
                requirements.Add(new Piece.Requirement { m_resItem = ingredient, m_amount = need.Item2, m_recover = false });
            }
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + result;
            recipe.m_item = produced;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_minStationLevel = level;
            recipe.m_resources = requirements.ToArray();
            // Tracked in Assets.Owned as well, so Assets.Release destroys it with the other created
            // assets.
            Assets.Owned.Add(recipe);
            all.Add(recipe);
            ours.Add(recipe);
        }

        // Called from Items.Register, once the items exist.
        internal static void Build(ZNetScene scene)
        {
            // Cleared first so a new scene load does not keep recipes pointing at destroyed
            // prefabs.
            all.Clear();
            ours.Clear();
            GameObject benchPrefab = scene.GetPrefab("piece_workbench");
            CraftingStation station = benchPrefab != null ? benchPrefab.GetComponent<CraftingStation>() : null;
            if (station == null) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: the workbench was not found, no recipes."); return; }
            string t1 = Items.PackPrefix + 1, t2 = Items.PackPrefix + 2, t3 = Items.PackPrefix + 3, t4 = Items.PackPrefix + 4;
            // Tier 1 needs bench level 3; tiers 2 and 3 need level 4; tier 4 needs level 5. Each
            // higher tier takes one of the tier below.
            Make(scene, station, t1, 3, Need("LeatherScraps", Scraps), Need("DeerHide", Hide), Need("Thistle", Scraps));
            Make(scene, station, t2, 4, Need(t1, 1), Need("LeatherScraps", Scraps), Need("DeerHide", Hide), Need("Dandelion", Scraps));
            Make(scene, station, t3, 4, Need(t2, 1), Need("LeatherScraps", Scraps), Need("DeerHide", Hide), Need("Guck", 15));
            Make(scene, station, t4, 5, Need(t3, 1), Need("LeatherScraps", Scraps), Need("DeerHide", Hide), Need("Obsidian", 40));
            AdvancedBackpacksPlugin.Log.LogInfo("Advanced Backpacks: " + all.Count + " workbench recipes built.");
        }

        // Append our recipes to a database's recipe list, skipping those already there.
        internal static void Register(ObjectDB db)
        {
            // Does nothing before Build has produced recipes, so an early database wake adds
            // nothing.
            if (db == null || db.m_recipes == null || all.Count == 0) return;
            foreach (Recipe recipe in all)
                if (recipe != null && !db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
        }

        // Called before ZNetScene.OnDestroy destroys the prefabs: drop references to them still in the live DB.
        internal static void Forget()
        {
            if (ObjectDB.instance != null && ObjectDB.instance.m_recipes != null)
                ObjectDB.instance.m_recipes.RemoveAll(r => r == null || ours.Contains(r));
            all.Clear();
            ours.Clear();
        }

        // When discovering, one of our recipes counts only once its station level is known.
        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        internal static class UnlockPatch
        {
            private static void Postfix(Player __instance, Recipe recipe, bool discover, ref bool __result)
            {
                // Only the discovery check is gated; the normal crafting check keeps the game's
                // result.
                if (!discover || recipe == null || !ours.Contains(recipe)) return;
                __result = __result && TierKnown(__instance, recipe);
            }
        }

        // Our recipes stay off the available list until their station level is known.
        [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
        internal static class ListPatch
        {
            private static void Postfix(Player __instance, ref List<Recipe> available)
            {
                if (available == null || ours.Count == 0) return;
                // Only our recipes are removed; other entries in the list are untouched.
                available.RemoveAll(r => ours.Contains(r) && !TierKnown(__instance, r));
            }
        }
    }
}
