using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The mod keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdvancedBackpacks.Tests
{
    /// <summary>A fresh game session for each test, started the way the example starts one.</summary>
    internal static class Game
    {
        private static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "advancedbackpacks-tests-" + Environment.ProcessId);
        internal static string ConfigFile { get { return Path.Combine(ConfigDir, AdvancedBackpacksPlugin.Id + ".cfg"); } }

        /// <summary>
        /// Ends the last session and its plugin, writes the config file (or none), lets the loader
        /// start the mod, starts a session less the prefabs named, and runs one frame.
        /// </summary>
        internal static Player Start(string config = null, params string[] leaveOut)
        {
            Engine.Reset();
            Paths.ConfigPath = ConfigDir;
            Directory.CreateDirectory(ConfigDir);
            if (config != null) File.WriteAllText(ConfigFile, config);
            else File.Delete(ConfigFile);
            new GameObject("BepInEx_Manager").AddComponent<AdvancedBackpacksPlugin>();
            Player player = Session.Start(leaveOut);
            Engine.RunFrames(1, 0.3f);
            return player;
        }

        /// <summary>A fresh session with the tier worn at 0,0 and the inventory opened, a frame run.</summary>
        internal static ItemDrop.ItemData Open(int tier)
        {
            Player player = Start();
            ItemDrop.ItemData pack = Pack(player, tier);
            player.EquipItem(pack, false);
            InventoryGui.instance.Show(null, 1);
            Engine.RunFrames(1, 0.1f);
            return pack;
        }

        internal static ItemDrop.ItemData Item(string prefab, int stack)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            return item;
        }

        internal static ItemDrop.ItemData Put(Inventory inv, string prefab, int stack, int x, int y)
        {
            ItemDrop.ItemData item = Item(prefab, stack);
            Assert.True(inv.AddItem(item, new Vector2i(x, y)));
            return item;
        }

        internal static ItemDrop.ItemData Pack(Player player, int tier, int x = 0, int y = 0, string rows = null)
        {
            ItemDrop.ItemData pack = Item("AdvancedBackpack" + tier, 1);
            if (rows != null) pack.m_customData[Backpacks.RowsKey] = rows;
            Assert.True(player.GetInventory().AddItem(pack, new Vector2i(x, y)));
            return pack;
        }

        /// <summary>Saved rows as a backpack keeps them: the stacks at their columns in row y.</summary>
        internal static string Rows(int y, params (string prefab, int stack, int x)[] stacks)
        {
            var inv = new Inventory("rows", null, 8, 9);
            foreach (var s in stacks) Put(inv, s.prefab, s.stack, s.x, y);
            var pkg = new ZPackage();
            inv.Save(pkg);
            return pkg.GetBase64();
        }

        internal static Inventory Load(string saved)
        {
            var inv = new Inventory("loaded", null, 8, 9);
            inv.Load(new ZPackage(saved));
            return inv;
        }

        internal static ItemDrop.ItemData At(Player player, int x, int y) { return player.GetInventory().GetItemAt(x, y); }

        internal static string Name(ItemDrop.ItemData item) { return item?.m_dropPrefab.name; }

        internal static float Weight(Inventory inv) { return (float)AccessTools.Field(typeof(Inventory), "m_totalWeight").GetValue(inv); }

        internal static T Field<T>(Type type, object owner, string name) { return (T)AccessTools.Field(type, name).GetValue(owner); }

        internal static string Console(Action run)
        {
            TextWriter before = System.Console.Out;
            var capture = new StringWriter();
            System.Console.SetOut(capture);
            try { run(); }
            finally { System.Console.SetOut(before); }
            return capture.ToString();
        }

        /// <summary>
        /// Loads another mod from plugins/ as the loader would, lets the mod look for it afresh
        /// while run runs, and has it not see the mod again afterwards.
        /// </summary>
        internal static void Installed(string mod, string looked, string found, Action run)
        {
            Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "plugins", mod + ".dll"));
            Set(looked, false);
            try { run(); }
            finally { Set(looked, true); Set(found, null); }
        }

        private static void Set(string field, object value) { AccessTools.Field(typeof(Backpacks), field).SetValue(null, value); }

        internal static ItemDrop[] Dropped(string prefab)
        {
            return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => Name(d.m_itemData) == prefab).ToArray();
        }
    }
}
