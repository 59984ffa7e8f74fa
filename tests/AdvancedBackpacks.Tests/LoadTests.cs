/*
 * Tests loading and unloading the mod. The console log should report how many patches were
 * applied, with no failures. The config file should hold the default weights, and an edited config
 * should change a slot factor. A reset should remove only the mod's own Harmony patches. Backpack
 * items and recipes should be registered with every ObjectDB for as long as the scene exists. A
 * missing prefab should drop only what depends on it.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AdvancedBackpacks.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// An empty postfix, so the other owner's patch changes nothing in Player.Update.
        /// </summary>
        private static void Noop() { }

        [Fact]
        public void The_mod_loads_with_its_settings_and_removes_only_its_own_patches()
        {
            string log = Game.Console(() => Game.Start());
            Assert.Contains("loaded (39 patches)", log);
            Assert.DoesNotContain(" failed", log);
            string cfg = File.ReadAllText(Game.ConfigFile);
            foreach (string setting in new[] { "LastRowWeight1 = 0.8", "LastRowWeight2 = 0.8", "LastRowWeight3 = 0.8",
                "LastRowWeight4 = 0.75", "PortalSlotWeight = 0.6", "ShipSlotWeight = 0.5" })
                Assert.Contains(setting, cfg);

            // Starting again with the edited config text gives the portal slot the new factor 0.3.
            Game.Start(cfg.Replace("PortalSlotWeight = 0.6", "PortalSlotWeight = 0.3"));
            Assert.Equal(0.3f, Backpacks.SlotAt(3, 0, 0).Factor);

            var update = AccessTools.Method(typeof(Player), "Update");
            var other = new Harmony("other.mod");
            other.Patch(update, postfix: new HarmonyMethod(typeof(LoadTests), nameof(Noop)));
            try
            {
                Engine.Reset();
                // After the reset only the other owner's patch stays on Player.Update, and
                // UpdateTotalWeight has none at all.
                Assert.Equal(new[] { "other.mod" }, Harmony.GetPatchInfo(update).Owners);
                Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Inventory), "UpdateTotalWeight")).Owners);
            }
            finally { other.UnpatchAll("other.mod"); }
        }

        private static Recipe[] Ours(ObjectDB db)
        {
            // Matches by name prefix, so it finds every tier's recipe, in the order of m_recipes.
            return db.m_recipes.Where(r => r.name.StartsWith("Recipe_AdvancedBackpack")).ToArray();
        }
        private static GameObject[] OurItems(ObjectDB db)
        {
            // Skips null entries before reading names.
            return db.m_items.Where(i => i != null && i.name.StartsWith("AdvancedBackpack")).ToArray();
        }

        [Fact]
        public void The_items_and_recipes_come_and_go_with_the_scene()
        {
            Game.Start();
            string[] names = { "Basic Backpack", "Enhanced Backpack", "Superior Backpack", "Masterwork Backpack" };
            for (int tier = 1; tier <= 4; tier++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("AdvancedBackpack" + tier);
                Assert.Same(prefab, ObjectDB.instance.GetItemPrefab("AdvancedBackpack" + tier));
                ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
                Assert.Equal(names[tier - 1], data.m_shared.m_name);
                Assert.NotEmpty(data.m_shared.m_description);
                Assert.NotNull(data.m_shared.m_icons[0]);
                Assert.Equal(1f, data.m_shared.m_weight);
                Assert.Equal(18, (int)data.m_shared.m_itemType);
                Assert.Same(prefab, data.m_dropPrefab);
                Transform attach = prefab.transform.GetChild(0);
                Assert.Equal(4, attach.GetComponent<MeshFilter>().sharedMesh.vertices.Length);
                Assert.NotNull(attach.GetComponent<MeshRenderer>().sharedMaterial.mainTexture);
            }

            Recipe[] recipes = Ours(ObjectDB.instance);
            // The tiers need workbench levels 3, 4, 4 and 5 in turn.
            Assert.Equal(new[] { 3, 4, 4, 5 }, recipes.Select(r => r.m_minStationLevel));
            Assert.All(recipes, r => Assert.Equal("$piece_workbench", r.m_craftingStation.m_name));
            // Each upgrade uses the tier below as its first ingredient.
            for (int tier = 2; tier <= 4; tier++)
                Assert.Equal("AdvancedBackpack" + (tier - 1), recipes[tier - 1].m_resources[0].m_resItem.name);

            ObjectDB first = ObjectDB.instance;
            ObjectDB woken = new GameObject("ObjectDB 2").AddComponent<ObjectDB>();
            // A new ObjectDB already has the four items and recipes as soon as it is added.
            Assert.Equal(4, OurItems(woken).Length);
            Assert.Equal(4, Ours(woken).Length);
            woken.CopyOtherDB(first);
            // Copying from a DB that already has them leaves the count at four each.
            Assert.Equal(4, OurItems(woken).Length);
            Assert.Equal(4, Ours(woken).Length);
            // Copying from an empty DB does not remove them.
            woken.CopyOtherDB(new GameObject("empty").AddComponent<ObjectDB>());
            Assert.Equal(4, Ours(woken).Length);
            Assert.NotNull(woken.GetItemPrefab("AdvancedBackpack4"));

            Object.Destroy(ZNetScene.instance.gameObject);
            // Destroying the scene takes the items and recipes back out of the live ObjectDB.
            Assert.Empty(OurItems(ObjectDB.instance));
            Assert.Empty(Ours(ObjectDB.instance));
            Assert.True(ObjectDB.instance.GetItemPrefab("AdvancedBackpack4") == null);
        }

        [Fact]
        public void A_missing_template_or_ingredient_leaves_out_only_what_needs_it()
        {
            string log = Game.Console(() => Game.Start(null, "Guck"));
            // With Guck absent, as its log line says, only the third tier's recipe is left out,
            // and all four items are still there.
            Assert.Equal(new[] { "Recipe_AdvancedBackpack1", "Recipe_AdvancedBackpack2", "Recipe_AdvancedBackpack4" },
                Ours(ObjectDB.instance).Select(r => r.name));
            Assert.Equal(4, OurItems(ObjectDB.instance).Length);
            Assert.Contains("Guck does not exist", log);

            log = Game.Console(() => Game.Start(null, "Ruby"));
            // With Ruby absent, no item or recipe is registered at all.
            Assert.Empty(OurItems(ObjectDB.instance));
            Assert.Empty(Ours(ObjectDB.instance));
            Assert.Contains("Prefab missing: Ruby", log);
        }
    }
}
