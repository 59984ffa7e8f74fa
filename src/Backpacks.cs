/*
 * Adds backpacks with levels to the local player's inventory. While one is equipped, Reconcile
 * calls Expand, which grows the player's inventory by the level's added rows and moves the
 * backpack's saved stacks onto them. Collapse reverses this, and Mirror keeps the backpack's
 * custom data in step after each change in between. Levels above 0 also carry a small slot-limited
 * side inventory, the dock, which is shown through a hidden proxy Container beside the player
 * grid; Harmony patches limit what may enter it and let counting, taking and pickups reach it.
 * Other patches lighten rows and stored contents, and collapse the rows around saves, tombstones
 * and resizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AdvancedBackpacks
{
    /// <summary>
    /// All state is static and tied to the local player. The worn* fields name the backpack whose
    /// rows are spliced into an inventory, and startRow, addedRows, nativeRows and tailShift
    /// describe that splice. busy is set while Expand or Collapse rewrite the inventory, so the
    /// change and resize hooks ignore those edits.
    /// </summary>
    internal static class Backpacks
    {
        /// <summary>
        /// Custom-data keys on the backpack item. RowsKey holds its added rows and ExtrasKey holds
        /// its dock, each as a base64 ZPackage of an Inventory. WornKey marks the backpack that was
        /// equipped at the last player save.
        /// </summary>
        internal const string RowsKey = "adv_bp";
        internal const string ExtrasKey = "adv_bpx";
        internal const string WornKey = "adv_bpw";
        /// <summary>
        /// GameObject name of the proxy Container. IsProxy recognises the proxy by this name alone.
        /// </summary>
        internal const string ProxyName = "AB_BackpackProxy";
        /// <summary>
        /// Weight multipliers: one per backpack level for the lighter rows, and one each for the
        /// dock's portal and ship cells. They stay null until Init runs, and RowFactor, SlotAt and
        /// ContentWeight read them.
        /// </summary>
        private static ConfigEntry<float> rowFactor1, rowFactor2, rowFactor3, rowFactor4, portalFactor, boatFactor;
        /// <summary>
        /// Backpack prefabs indexed by level. A prefab's position in this list is the level LevelOf
        /// reports, so the order decides which rows and dock a backpack gets.
        /// </summary>
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();
        /// <summary>
        /// Shared result for every unusable dock cell. Allowed and SwapFits refuse any item there,
        /// and GridPatch hides the cell.
        /// </summary>
        private static readonly Slot Dead = new Slot { Kind = Kind.Dead };
        /// <summary>
        /// Rules for one dock cell. Items and Caps are parallel arrays naming the prefabs the cell
        /// accepts and the most of each it may hold, and Factor scales their weight in
        /// ContentWeight.
        /// </summary>
        internal sealed class Slot
        {
            public Kind Kind;
            public string[] Items = new string[0];
            public int[] Caps = new int[0];
            public float Factor = 1f;
            /// <summary>
            /// Linear search by prefab name: the first match's cap wins, and an unlisted prefab
            /// gets 0, which Allowed treats as not accepted.
            /// </summary>
            public int CapOf(string prefab)
            {
                for (int i = 0; i < Items.Length; i++)
                    if (Items[i] == prefab)
                        return Caps[i];
                return 0;
            }
        }
        /// <summary>
        /// Portal row contents by column. SlotAt scales their base caps of 10, 20 and 2 by the
        /// number of portal sets.
        /// </summary>
        private static readonly string[] PortalItems = { "GreydwarfEye", "FineWood", "SurtlingCore" };
        /// <summary>
        /// Ship row contents by column, paired index for index with BoatCaps. For example, column 1
        /// accepts three prefabs, with a cap of 6, 10 or 25 depending on which of them is being
        /// placed.
        /// </summary>
        private static readonly string[][] BoatItems =
        {
            new[] { "Wood", "FineWood" },
            new[] { "LeatherScraps", "DeerHide", "YggdrasilWood" },
            new[] { "Resin", "ElderBark", "CeramicPlate" },
            new[] { "IronNails", "BronzeNails" },
        };
        /// <summary>
        /// Each inner array must be as long as the BoatItems column it belongs to, since CapOf
        /// indexes both arrays with one counter.
        /// </summary>
        private static readonly int[][] BoatCaps = { new[] { 20, 50 }, new[] { 6, 10, 25 }, new[] { 20, 40, 30 }, new[] { 100, 80 } };
        /// <summary>
        /// Attached to each dock Inventory through states. It links the dock back to its backpack
        /// and that backpack's level, and Mine uses its presence to tell a dock from any other
        /// inventory.
        /// </summary>
        internal sealed class State
        {
            public ItemDrop.ItemData Item;
            public int Level;
        }

        /// <summary>
        /// Weak keys let a dock's State disappear together with the Inventory, with no explicit
        /// removal.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, State> states = new ConditionalWeakTable<Inventory, State>();
        /// <summary>
        /// Per-backpack cache built by PairOf. Rows holds the added rows' stacks while they are not
        /// spliced into the player's inventory; Extras holds the dock, or null for a level without
        /// one.
        /// </summary>
        private sealed class Pair
        {
            public int Level;
            public Inventory Rows;
            public Inventory Extras;
        }
        /// <summary>
        /// Keyed by item instance. CarryAddPatch removes an entry so that the item's rewritten
        /// custom data is loaded again on next use.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Pair> pairs = new ConditionalWeakTable<ItemDrop.ItemData, Pair>();
        /// <summary>
        /// Records each player Inventory that already has Mirror subscribed, so wearing a backpack
        /// again does not add a second subscription.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, object> hooked = new ConditionalWeakTable<Inventory, object>();
        /// <summary>
        /// Reflection handles to private game members. AccessTools gives null for a missing member,
        /// and the calls through UpdateWeight, InvChanged, CloseContainer, CraftRecipe, AddAt and
        /// TotalWeight are skipped when their handle is null.
        /// </summary>
        private static readonly FieldInfo Elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly FieldInfo ContainerInventory = AccessTools.Field(typeof(Container), "m_inventory");
        private static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly FieldInfo InvList = AccessTools.Field(typeof(Inventory), "m_inventory");
        private static readonly FieldInfo TotalWeight = AccessTools.Field(typeof(Inventory), "m_totalWeight");
        private static readonly MethodInfo CloseContainer = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        private static readonly MethodInfo UpdateWeight = AccessTools.Method(typeof(Inventory), "UpdateTotalWeight");
        private static readonly MethodInfo InvChanged = AccessTools.Method(typeof(Inventory), "Changed");

        /// <summary>
        /// Must run before any backpack is weighed or any dock cell is described, since RowFactor
        /// and SlotAt read the entries bound here.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            rowFactor1 = config.Bind("Backpack", "LastRowWeight1", 0.8f, "Weight of what lies in the lighter rows of the inventory (the last row; the Superior and Masterwork Backpack also lighten the row they add) while the Basic Backpack is worn (1 = full weight, 0.8 = 20% lighter).");
            rowFactor2 = config.Bind("Backpack", "LastRowWeight2", 0.8f, "The same for the Enhanced Backpack.");
            rowFactor3 = config.Bind("Backpack", "LastRowWeight3", 0.8f, "The same for the Superior Backpack.");
            rowFactor4 = config.Bind("Backpack", "LastRowWeight4", 0.75f, "The same for the Masterwork Backpack (25% lighter).");
            portalFactor = config.Bind("Backpack", "PortalSlotWeight", 0.6f, "Weight of what lies in the portal slots (0.6 = 40% lighter).");
            boatFactor = config.Bind("Backpack", "ShipSlotWeight", 0.5f, "Weight of what lies in the ship slots (0.5 = 50% lighter).");
        }
        /// <summary>
        /// Maps a level to its lighter-row multiplier. Level 3 and any value not matched above,
        /// negative ones included, fall to the fourth entry.
        /// </summary>
        private static float RowFactor(int level)
        {
            switch (level)
            {
                case 0: return rowFactor1.Value;
                case 1: return rowFactor2.Value;
                case 2: return rowFactor3.Value;
                default: return rowFactor4.Value;
            }
        }
        /// <summary>
        /// The equipment type RestoreWorn checks. An equipped item of this type that is not a
        /// backpack stops it from putting the saved backpack back on.
        /// </summary>
        internal static ItemDrop.ItemData.ItemType SlotType { get { return ItemDrop.ItemData.ItemType.Utility; } }

        /// <summary>
        /// Inventory rows a level adds: none for levels 0 and 1, and one for levels 2 and 3. Levels
        /// without added rows still lighten the last native row, through LightFrom.
        /// </summary>
        internal static int Rows(int level) { return level >= 2 ? 1 : 0; }
        /// <summary>
        /// Portal sets per level. Level 0 has none, and therefore no dock at all; level 3 has two,
        /// which doubles the portal caps.
        /// </summary>
        internal static int PortalSets(int level)
        {
            switch (level)
            {
                case 0: return 0;
                case 3: return 2;
                default: return 1;
            }
        }
        internal static bool HasBoat(int level) { return level == 3; }
        /// <summary>
        /// Dock height: one row when there are portal sets, plus one ship row at level 3. Together
        /// with ExtrasWidth, levels 1 and 2 get a 3 by 1 dock and level 3 gets 4 by 2.
        /// </summary>
        internal static int ExtrasHeight(int level) { return (PortalSets(level) > 0 ? 1 : 0) + (HasBoat(level) ? 1 : 0); }
        internal static int ExtrasWidth(int level) { return HasBoat(level) ? 4 : 3; }

        /// <summary>
        /// Describes the dock cell at (x, y). The portal row is row 0 when the level has portal
        /// sets, and the ship row comes next. Portal caps are built on each call; at level 3, k is
        /// 2, so columns 0, 1 and 2 hold 20, 40 and 4. Portal columns past 2, ship columns past 3
        /// and any other row give Dead.
        /// </summary>
        internal static Slot SlotAt(int level, int x, int y)
        {
            int portalY = PortalSets(level) > 0 ? 0 : -1;
            int boatY = HasBoat(level) ? (portalY >= 0 ? 1 : 0) : -1;
            if (y == portalY)
            {
                if (x > 2) return Dead;
                int k = PortalSets(level);
                int[] caps = { 10 * k, 20 * k, 2 * k };
                return new Slot { Kind = Kind.Portal, Items = new[] { PortalItems[x] }, Caps = new[] { caps[x] }, Factor = portalFactor.Value };
            }
            if (y == boatY)
                return x <= 3
                    ? new Slot { Kind = Kind.Boat, Items = BoatItems[x], Caps = BoatCaps[x], Factor = boatFactor.Value }
                    : Dead;
            return Dead;
        }

        /// <summary>
        /// Matches the item's drop prefab against Prefabs, first by reference and then by name, and
        /// returns the list index as the level. Null items, items without a drop prefab and
        /// everything else give -1.
        /// </summary>
        internal static int LevelOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
                return -1;
            for (int i = 0; i < Prefabs.Count; i++)
                if (Prefabs[i] == item.m_dropPrefab || (Prefabs[i] != null && Prefabs[i].name == item.m_dropPrefab.name))
                    return i;
            return -1;
        }
        internal static bool IsBackpack(ItemDrop.ItemData item) { return LevelOf(item) >= 0; }

        /// <summary>
        /// Builds the 8-wide store for a backpack's rows while they are not spliced in. It is at
        /// least one row high even at levels that add none; Expand then moves whatever it loaded
        /// into the player's inventory. A failed read is logged and leaves the store empty.
        /// </summary>
        private static Inventory MakeRows(ItemDrop.ItemData item, int level)
        {
            var inv = new Inventory("Backpack", null, 8, Math.Max(1, Rows(level)));
            string saved;
            if (item.m_customData != null && item.m_customData.TryGetValue(RowsKey, out saved) && !string.IsNullOrEmpty(saved))
            {
                try { inv.Load(new ZPackage(saved)); }
                catch (Exception e) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: its rows could not be read (" + e.Message + ")"); }
            }
            return inv;
        }
        /// <summary>
        /// Builds the dock and registers its State before loading, so any patched Inventory method
        /// reached during Load already treats it as a dock. Its change callback writes the contents
        /// back to ExtrasKey after each change.
        /// </summary>
        private static Inventory MakeExtras(ItemDrop.ItemData item, int level)
        {
            var inv = new Inventory("Portal and ship", null, ExtrasWidth(level), ExtrasHeight(level));
            states.Add(inv, new State { Item = item, Level = level });
            string saved;
            if (item.m_customData != null && item.m_customData.TryGetValue(ExtrasKey, out saved) && !string.IsNullOrEmpty(saved))
            {
                try { inv.Load(new ZPackage(saved)); }
                catch (Exception e) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: its portal and ship slots could not be read (" + e.Message + ")"); }
            }
            inv.m_onChanged += delegate { ExtrasChanged(item, inv); };
            return inv;
        }
        /// <summary>
        /// Returns the cached Pair, or builds it once per item; non-backpacks give null. The Pair
        /// is stored before its inventories are built, so a nested PairOf call for the same item
        /// finds it instead of building a second one.
        /// </summary>
        private static Pair PairOf(ItemDrop.ItemData item)
        {
            int level = LevelOf(item);
            if (level < 0) return null;
            Pair p;
            if (pairs.TryGetValue(item, out p)) return p;
            p = new Pair { Level = level };
            pairs.Add(item, p);
            p.Rows = MakeRows(item, level);
            p.Extras = ExtrasHeight(level) > 0 ? MakeExtras(item, level) : null;
            return p;
        }
        /// <summary>
        /// Dock of a backpack, or null for non-backpacks and for level 0.
        /// </summary>
        internal static Inventory ExtrasOf(ItemDrop.ItemData item) { var p = PairOf(item); return p == null ? null : p.Extras; }

        /// <summary>
        /// Serialises the dock into ExtrasKey, then recomputes the local player's total weight,
        /// because WeightPatch counts the dock in the backpack's own weight. A failure is logged
        /// and leaves the previously saved value in place.
        /// </summary>
        private static void ExtrasChanged(ItemDrop.ItemData item, Inventory inv)
        {
            try
            {
                var pkg = new ZPackage();
                inv.Save(pkg);
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                item.m_customData[ExtrasKey] = pkg.GetBase64();
                Player p = Player.m_localPlayer;
                if (p != null && UpdateWeight != null)
                    UpdateWeight.Invoke(p.GetInventory(), null);
            }
            catch (Exception e) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: contents not saved (" + e.Message + ")"); }
        }

        /// <summary>
        /// Weight the backpack adds to itself. Stacks in its row store are scaled by the level's
        /// row factor, and dock stacks by the factor of the cell they occupy. With default
        /// settings, a 10-unit stack adds 5 in a ship cell and 6 in a portal cell. While the
        /// backpack is worn its rows sit in the player's inventory, so only the dock counts.
        /// </summary>
        internal static float ContentWeight(ItemDrop.ItemData item)
        {
            var p = PairOf(item);
            if (p == null)
                return 0f;
            float w = 0f;
            float last = RowFactor(p.Level);
            foreach (var stack in p.Rows.GetAllItems())
                w += stack.GetWeight(-1) * last;
            if (p.Extras != null)
                foreach (var stack in p.Extras.GetAllItems())
                    w += stack.GetWeight(-1) * SlotAt(p.Level, stack.m_gridPos.x, stack.m_gridPos.y).Factor;
            return w;
        }

        /// <summary>
        /// First equipped backpack in the player's inventory, or null. EquipPatch keeps at most one
        /// equipped at a time.
        /// </summary>
        internal static ItemDrop.ItemData Equipped(Player player)
        {
            if (player == null) return null;
            foreach (var stack in player.GetInventory().GetEquippedItems())
                if (IsBackpack(stack)) return stack;
            return null;
        }
        /// <summary>
        /// True only for inventories made by MakeExtras; the dock patches below use it to tell the
        /// dock apart.
        /// </summary>
        private static bool Mine(Inventory inv, out State state) { return states.TryGetValue(inv, out state); }

        /// <summary>
        /// Rows the player has without a backpack, read from the player's "invrows" unique key and
        /// clamped to 0 through 9. A missing or unparsable value gives 4.
        /// </summary>
        private static int NativeRows(Player player)
        {
            string saved;
            int rows;
            return player.TryGetUniqueKeyValue("invrows", out saved) && int.TryParse(saved, out rows) ? Mathf.Clamp(rows, 0, 9) : 4;
        }
        /// <summary>
        /// Optional external type looked up once by name. extraSlotsLooked stops repeated searches,
        /// and extraSlotsHeight stays null when the type or its property is missing.
        /// </summary>
        private static bool extraSlotsLooked;
        private static PropertyInfo extraSlotsHeight;
        /// <summary>
        /// Unscaled time before which Expand's row-limit warning stays silent.
        /// </summary>
        private static float nextWarn;
        /// <summary>
        /// Row count of the optional external type, used as the splice point when that type exists.
        /// When the type is absent or reading it fails, the current inventory height is used
        /// instead.
        /// </summary>
        private static int PlayerRows(Player player)
        {
            if (!extraSlotsLooked)
            {
                extraSlotsLooked = true;
                Type core = AccessTools.TypeByName("ExtraSlots.Slots");
                if (core != null)
                    extraSlotsHeight = AccessTools.Property(core, "InventoryHeightPlayer");
            }
            if (extraSlotsHeight != null)
            {
                try { return (int)extraSlotsHeight.GetValue(null, null); }
                catch (Exception e) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: the height of the Extra Slots inventory could not be read (" + e.Message + ")"); }
            }
            return player.GetInventory().GetHeight();
        }

        /// <summary>
        /// Splice description written by Expand and read until Collapse. startRow is the first
        /// added row, addedRows is how many rows were added, nativeRows is the size to restore, and
        /// tailShift is how far rows below the splice were pushed down.
        /// </summary>
        private static int startRow;
        private static int addedRows;
        private static int nativeRows;
        /// <summary>
        /// Set while Expand or Collapse rewrite the inventory. Reconcile, Mirror, SizePatch,
        /// SavePatch, TombPatch and DockPickupPatch stand aside while it is true.
        /// </summary>
        private static bool busy;
        private static int tailShift;
        /// <summary>
        /// Throttle for UpdatePatch, which runs its checks at most every quarter second.
        /// </summary>
        private static float nextCheck;

        /// <summary>
        /// True for items on an added row. When no rows are added the range is empty, so nothing is
        /// in the window.
        /// </summary>
        private static bool InWindow(ItemDrop.ItemData item) { return item.m_gridPos.y >= startRow && item.m_gridPos.y < startRow + addedRows; }
        /// <summary>
        /// Backpack, player and inventory of the current splice; Forget clears all three together.
        /// </summary>
        private static ItemDrop.ItemData wornItem;
        private static Player wornPlayer;
        private static Inventory wornInventory;
        /// <summary>
        /// The lighter rows run from the row above the splice to the splice's last row. With 4
        /// native rows, level 3 adds row 4, so rows 3 and 4 are lighter. Level 1 adds none, so
        /// LightFrom and LightTo are both 3, the last native row.
        /// </summary>
        private static int LightFrom { get { return Math.Max(0, startRow - 1); } }
        private static int LightTo { get { return startRow + addedRows - 1; } }
        private static bool IsLightRow(int y) { return wornItem != null && y >= LightFrom && y <= LightTo; }
        private static bool InLightRow(ItemDrop.ItemData item) { return IsLightRow(item.m_gridPos.y); }

        /// <summary>
        /// Raises the inventory's private change notification with two false arguments. Expand and
        /// Collapse edit the item list directly, which raises none by itself. Failures are logged.
        /// </summary>
        private static void Notify(Inventory inv)
        {
            try { if (InvChanged != null) InvChanged.Invoke(inv, new object[] { false, false }); }
            catch (Exception e) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: the inventory could not be refreshed (" + e.Message + ")"); }
        }
        private static void Forget() { wornItem = null; wornPlayer = null; wornInventory = null; }

        /// <summary>
        /// Splices a backpack's rows into the player's inventory. It refuses when native plus added
        /// rows would pass 9, warning at most once a minute. Without the external row type, rows at
        /// or below the splice point are first pushed down by the added count, so rows another
        /// extension keeps under the native ones stay below the backpack's. Saved stacks then land
        /// on the added rows; at levels without added rows they are added anywhere, or dropped in
        /// front of the player.
        /// </summary>
        private static void Expand(Player player, ItemDrop.ItemData item)
        {
            var p = PairOf(item);
            if (p == null || player == null || InventoryGui.instance == null)
                return;
            Inventory inv = player.GetInventory();
            int added = Rows(p.Level);
            int moved = 0;
            int native = NativeRows(player);
            if (native + added > 9)
            {
                if (Time.unscaledTime > nextWarn)
                {
                    nextWarn = Time.unscaledTime + 60f;
                    AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: the inventory already has " + native + " rows, the backpack's rows do not fit under the limit of 9.");
                }
                return;
            }

            // busy keeps the resize and change hooks from reacting to the edits below, and the
            // finally clears it even when a step throws.
            busy = true;
            try
            {
                int playerRows = PlayerRows(player);
                // The private item list is edited directly, so neither the add patches nor the
                // game's placement logic act on these moves.
                var invList = (List<ItemDrop.ItemData>)InvList.GetValue(inv);
                // Example: with 4 native rows, a 4-row inventory and a level-3 backpack, startRow
                // is 4, one row is added and the inventory is resized to 5 rows.
                startRow = extraSlotsHeight != null ? playerRows : Mathf.Min(native, inv.GetHeight());
                addedRows = added;
                nativeRows = native;
                tailShift = extraSlotsHeight != null ? 0 : added;
                if (tailShift > 0)
                {
                    int shifted = 0;
                    foreach (var it in invList)
                        if (it.m_gridPos.y >= startRow) { it.m_gridPos = new Vector2i(it.m_gridPos.x, it.m_gridPos.y + tailShift); shifted++; }
                    if (inv.GetHeight() > native)
                        AdvancedBackpacksPlugin.Log.LogInfo("Advanced Backpacks: " + (inv.GetHeight() - native) + " row(s) of another mod under the inventory (Better Archery's quiver?) moved down by " + tailShift + " (" + shifted + " stack(s)).");
                }
                player.SetInventorySize(native + added);
                var list = (List<ItemDrop.ItemData>)InvList.GetValue(p.Rows);
                foreach (var stack in list.ToList())
                {
                    // Stacks taken out of the backpack never return to the inventory marked as
                    // equipped.
                    stack.m_equipped = false;
                    if (added == 0)
                    {
                        if (!inv.AddItem(stack))
                            ItemDrop.DropItem(stack, stack.m_stack, player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
                        moved++;
                    }
                    else
                    {
                        // A saved stack keeps its column, and its row is clamped into the added
                        // range, then offset by startRow. With startRow 4, a stack saved at column
                        // 2, row 0 lands at (2, 4).
                        stack.m_gridPos = new Vector2i(stack.m_gridPos.x, Mathf.Clamp(stack.m_gridPos.y, 0, added - 1) + startRow);
                        invList.Add(stack);
                        moved++;
                    }
                }
                // The backpack's row store is emptied, so these stacks now exist only in the
                // player's inventory until Collapse moves them back.
                list.Clear();
                wornItem = item;
                wornPlayer = player;
                wornInventory = inv;
                object h;
                // Mirror is attached once per inventory and stays attached. It checks
                // wornInventory itself, so it does nothing while no backpack is spliced.
                if (!hooked.TryGetValue(inv, out h))
                {
                    hooked.Add(inv, null);
                    inv.m_onChanged += Mirror;
                }
            }
            finally
            {
                busy = false;
            }
            // Raised after busy is cleared, so the change hooks no longer stand aside when it
            // fires.
            Notify(inv);
            InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            if (grid != null)
                LightMarks(grid, inv);
            AdvancedBackpacksPlugin.Log.LogInfo("Advanced Backpacks: " + added + " row(s) added to the inventory (" + native + " -> " + (native + added) + "), the lighter rows are " + LightFrom + "-" + LightTo + ", " + moved + " stack(s) put back.");
        }

        /// <summary>
        /// Undoes the splice. With release false, stacks on the added rows go back into the row
        /// store, shifted to start at row 0, and are saved to RowsKey. With release true they are
        /// taken out and re-added once the inventory has shrunk, or dropped in front of the player,
        /// which leaves the saved rows empty. Rows pushed down by Expand are pulled back up, and
        /// the native size is restored. The splice is forgotten even if a step fails.
        /// </summary>
        private static void Collapse(bool release = false)
        {
            ItemDrop.ItemData item = wornItem;
            if (item == null) return;
            Player player = wornPlayer;
            Inventory inv = wornInventory;
            var p = PairOf(item);
            int back = 0, dropped = 0;
            var toDrop = new List<ItemDrop.ItemData>();
            busy = true;
            try
            {
                if (inv != null && p != null)
                {
                    var invList = (List<ItemDrop.ItemData>)InvList.GetValue(inv);
                    var rowsList = (List<ItemDrop.ItemData>)InvList.GetValue(p.Rows);
                    foreach (var stack in invList.Where(i => InWindow(i) && i != item).ToList())
                    {
                        // Stacks that are still equipped are unequipped before they leave the
                        // inventory list.
                        if (stack.m_equipped && player != null) player.UnequipItem(stack, false);
                        stack.m_equipped = false;
                        invList.Remove(stack);
                        if (release) { toDrop.Add(stack); back++; }
                        else { stack.m_gridPos = new Vector2i(stack.m_gridPos.x, stack.m_gridPos.y - startRow); rowsList.Add(stack); back++; }
                    }
                    // If the backpack itself lies on an added row, it moves to the first free cell
                    // above the splice, scanning row by row. Setting y to startRow together with
                    // break ends both loops at that first cell.
                    if (InWindow(item))
                        for (int y = 0; y < startRow; y++)
                            for (int x = 0; x < inv.GetWidth(); x++)
                                if (inv.GetItemAt(x, y) == null) { item.m_gridPos = new Vector2i(x, y); y = startRow; break; }
                    var pkg = new ZPackage();
                    p.Rows.Save(pkg);
                    if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                    item.m_customData[RowsKey] = pkg.GetBase64();
                }
                // Rows below the splice return to where they were before Expand pushed them down.
                if (inv != null && tailShift > 0)
                    foreach (var it in (List<ItemDrop.ItemData>)InvList.GetValue(inv))
                        if (it.m_gridPos.y >= startRow + addedRows) it.m_gridPos = new Vector2i(it.m_gridPos.x, it.m_gridPos.y - tailShift);
                tailShift = 0;
                if (player != null && InventoryGui.instance != null)
                    player.SetInventorySize(nativeRows);
                // Released stacks are re-added only after the resize, so they are placed within
                // the native rows. Those that do not fit are dropped in front of the player.
                foreach (var stack in toDrop)
                {
                    if (inv == null || !inv.AddItem(stack))
                        if (player != null && stack.m_stack > 0)
                        {
                            ItemDrop.DropItem(stack, stack.m_stack, player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
                            dropped++;
                        }
                }
            }
            finally
            {
                busy = false;
                Forget();
            }
            if (inv != null) Notify(inv);
            AdvancedBackpacksPlugin.Log.LogInfo("Advanced Backpacks: rows " + (release ? "emptied into the inventory (" + (back - dropped) + " stack(s) put in, " + dropped + " dropped)" : "taken back into the backpack, " + back + " stack(s)") + "; the inventory has " + nativeRows + " rows again.");
        }

        /// <summary>
        /// Brings the splice in line with what the local player has equipped. A splice that belongs
        /// to another player object is forgotten without collapsing. When the equipped backpack is
        /// already spliced nothing happens. Otherwise the old splice is released into the
        /// inventory, and the newly equipped backpack, if there is one, is expanded.
        /// </summary>
        internal static void Reconcile(Player player)
        {
            if (busy || player == null || player != Player.m_localPlayer)
                return;
            if (wornItem != null && (wornPlayer == null || wornPlayer != player))
                Forget();
            ItemDrop.ItemData worn = Equipped(player);
            if (worn != null && worn == wornItem)
                return;
            if (wornItem != null)
                Collapse(true);
            if (worn != null)
                Expand(player, worn);
        }

        /// <summary>
        /// Keeps RowsKey equal to what is on the added rows after each inventory change. The row
        /// stacks are moved temporarily to start at row 0 and placed in a scratch 8 by 9 inventory
        /// for saving. The finally restores every position, even if saving throws.
        /// </summary>
        private static void Mirror()
        {
            if (busy || wornItem == null || wornInventory == null)
                return;
            try
            {
                // The worn backpack is left out even when it lies on an added row, so it is never
                // saved inside its own rows.
                var rows = ((List<ItemDrop.ItemData>)InvList.GetValue(wornInventory)).Where(i => InWindow(i) && i != wornItem).ToList();
                var before = rows.Select(i => i.m_gridPos).ToList();
                var copy = new Inventory("copy", null, 8, 9);
                var list = (List<ItemDrop.ItemData>)InvList.GetValue(copy);
                for (int i = 0; i < rows.Count; i++)
                {
                    rows[i].m_gridPos = new Vector2i(before[i].x, before[i].y - startRow);
                    list.Add(rows[i]);
                }
                var pkg = new ZPackage();
                try { copy.Save(pkg); }
                finally
                {
                    for (int i = 0; i < rows.Count; i++)
                        rows[i].m_gridPos = before[i];
                }
                if (wornItem.m_customData == null) wornItem.m_customData = new Dictionary<string, string>();
                wornItem.m_customData[RowsKey] = pkg.GetBase64();
            }
            catch (Exception e) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: the rows were not copied (" + e.Message + ")"); }
        }

        /// <summary>
        /// Sets WornKey on the equipped backpack and removes it from every other backpack in the
        /// inventory, so the save records which one was worn.
        /// </summary>
        private static void MarkWorn(Player player)
        {
            try
            {
                ItemDrop.ItemData worn = Equipped(player);
                foreach (var stack in player.GetInventory().GetAllItems())
                    if (IsBackpack(stack))
                    {
                        if (stack == worn)
                        {
                            if (stack.m_customData == null) stack.m_customData = new Dictionary<string, string>();
                            stack.m_customData[WornKey] = "1";
                        }
                        else if (stack.m_customData != null)
                            stack.m_customData.Remove(WornKey);
                    }
            }
            catch (Exception e) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: the worn backpack was not marked (" + e.Message + ")"); }
        }

        /// <summary>
        /// Retry window for RestoreWorn. restoreFor is the player the window was opened for, and
        /// restoreUntil is the unscaled time it closes; setting restoreUntil to 0 ends it early.
        /// </summary>
        private static Player restoreFor;
        private static float restoreUntil;
        /// <summary>
        /// Re-equips the backpack that carries WornKey, trying for 15 seconds after a new player
        /// object is first seen. The window ends once any backpack is equipped, when no backpack
        /// carries the mark, or when another item of SlotType is equipped. While the player is dead
        /// or teleporting, or the GUI is absent, it waits and retries on a later update.
        /// </summary>
        private static void RestoreWorn(Player player)
        {
            if (restoreFor != player)
            {
                restoreFor = player;
                restoreUntil = Time.unscaledTime + 15f;
            }
            if (Time.unscaledTime > restoreUntil)
                return;
            if (Equipped(player) != null)
            {
                restoreUntil = 0f;
                return;
            }
            if (player.IsDead() || player.IsTeleporting() || InventoryGui.instance == null)
                return;
            Inventory inv = player.GetInventory();
            ItemDrop.ItemData back = inv.GetAllItems().FirstOrDefault(i => IsBackpack(i) && i.m_customData != null && i.m_customData.ContainsKey(WornKey));
            if (back == null)
            {
                restoreUntil = 0f;
                return;
            }
            if (inv.GetEquippedItems().Any(i => i.m_shared.m_itemType == SlotType && !IsBackpack(i)))
            {
                restoreUntil = 0f;
                return;
            }   
            if (player.EquipItem(back, false))
            {
                restoreUntil = 0f;
                AdvancedBackpacksPlugin.Log.LogInfo("Advanced Backpacks: " + back.m_shared.m_name + " was worn at the last save and is put back on.");
            }
        }

        /// <summary>
        /// Drop prefab name, used to match slot lists and to compare stacks in the dock.
        /// </summary>
        private static string PrefabOf(ItemDrop.ItemData item) { return item.m_dropPrefab != null ? item.m_dropPrefab.name : ""; }

        /// <summary>
        /// How many of amount may go into dock cell (x, y). The answer is zero for any backpack, a
        /// Dead cell, a prefab the cell does not list, or a cell that holds a different prefab;
        /// otherwise it is the room left under the cap. Example: at level 1, column 1 caps FineWood
        /// at 20, so with 15 there, offering 10 allows 5.
        /// </summary>
        private static int Allowed(Inventory inv, State state, ItemDrop.ItemData item, int amount, int x, int y)
        {
            if (IsBackpack(item))
                return 0;
            Slot slot = SlotAt(state.Level, x, y);
            if (slot.Kind == Kind.Dead)
                return 0;
            int cap = slot.CapOf(PrefabOf(item));
            if (cap <= 0)
                return 0;
            ItemDrop.ItemData at = inv.GetItemAt(x, y);
            if (at != null && PrefabOf(at) != PrefabOf(item))
                return 0;
            int already = at != null ? at.m_stack : 0;
            return Mathf.Max(0, Mathf.Min(amount, cap - already));
        }
        /// <summary>
        /// True when the worn backpack would be placed on one of its own added rows, which the add
        /// and swap patches refuse.
        /// </summary>
        private static bool InOwnRows(Inventory inv, ItemDrop.ItemData item, int y)
        {
            return wornItem != null && item == wornItem && inv == wornInventory && y >= startRow && y < startRow + addedRows;
        }

        /// <summary>
        /// Custom data carried from a consumed backpack, from CarryPatch to CarryAddPatch; null
        /// outside a backpack craft.
        /// </summary>
        private static readonly FieldInfo CraftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static Dictionary<string, string> carried;
        /// <summary>
        /// Backpack recipes are recognised by a prefab-name prefix defined in Items.
        /// </summary>
        private static bool IsPackPrefab(GameObject prefab)
        {
            return prefab != null && prefab.name.StartsWith(Items.PackPrefix, StringComparison.Ordinal);
        }

        private static Container proxy;
        /// <summary>
        /// Only the spliced inventory has a dock. Any other inventory, and any moment when no
        /// backpack is worn, gives null.
        /// </summary>
        private static Inventory DockOf(Inventory inv)
        {
            if (wornItem == null || inv == null || inv != wornInventory) return null;
            return ExtrasOf(wornItem);
        }
        /// <summary>
        /// Match rule for dock counting and taking: the same shared name, the same quality unless
        /// quality is negative, and, when world level matching is on, a world level at least the
        /// game's current one.
        /// </summary>
        private static bool DockHolds(ItemDrop.ItemData it, string name, int quality, bool worldLevel)
        {
            return it.m_shared.m_name == name && (quality < 0 || it.m_quality == quality) && (!worldLevel || it.m_worldLevel >= Game.m_worldLevel);
        }
        /// <summary>
        /// Total the dock could accept of the item's stack, summed cell by cell. Each cell is
        /// judged on its own, so the sum can exceed the stack. An inventory that is not a dock
        /// gives 0.
        /// </summary>
        private static int DockRoom(Inventory dock, ItemDrop.ItemData item)
        {
            State state;
            if (!states.TryGetValue(dock, out state)) return 0;
            int total = 0;
            for (int y = 0; y < dock.GetHeight(); y++)
                for (int x = 0; x < dock.GetWidth(); x++)
                    total += Allowed(dock, state, item, item.m_stack, x, y);
            return total;
        }

        /// <summary>
        /// Returns the single proxy Container, created inactive on first use and reparented to the
        /// current player. Its private inventory is pointed at the worn backpack's dock, so the GUI
        /// shows the dock as an open container. Name and size follow the dock on each call; a null
        /// dock leaves the previous settings in place.
        /// </summary>
        private static Container Proxy(Player player, ItemDrop.ItemData item)
        {
            if (proxy == null)
            {
                var go = new GameObject(ProxyName);
                go.SetActive(false);
                go.transform.SetParent(player.transform, false);
                proxy = go.AddComponent<Container>();
            }
            if (proxy.transform.parent != player.transform)
                proxy.transform.SetParent(player.transform, false);
            Inventory inv = ExtrasOf(item);
            if (inv != null)
            {
                ContainerInventory.SetValue(proxy, inv);
                proxy.m_name = inv.GetName();
                proxy.m_width = inv.GetWidth();
                proxy.m_height = inv.GetHeight();
            }
            return proxy;
        }
        internal static bool IsProxy(Container container)
        {
            return container != null && container.gameObject.name == ProxyName;
        }
        /// <summary>
        /// Dock UI, built once by BuildDock: a toggle button and a frame that receives the
        /// container grid. The home* fields hold the grid's layout from before Park moved it, and
        /// chestScale holds the chest panel's scale, both for Unpark.
        /// </summary>
        private static GameObject dock, frame;
        private static RectTransform dockRt, frameRt;
        private static RectTransform chestPanel;
        private static Image toggleIcon;
        private static Sprite portalSprite;
        private static CanvasGroup dockGroup;
        /// <summary>
        /// Dock fade level. It is reset to 1 whenever the dock is shown, and lowered to 0 over a
        /// quarter second once the dock is no longer needed.
        /// </summary>
        private static float dockFade = 1f;
        private static bool parked, logged;
        private static Transform homeParent;
        private static int homeIndex;
        private static Vector2 homeAMin, homeAMax, homePivot, homeSize, homePos;
        private static Vector3 homeScale, chestScale;
        /// <summary>
        /// Optional external field, looked up once in DockPatch and set back to null after a failed
        /// write so the write is not tried again.
        /// </summary>
        private static bool archeryLooked;
        private static FieldInfo archeryContainerOpen;
        /// <summary>
        /// Layout sizes in the dock's local units: frame padding, toggle button side, gap between
        /// button and frame, and the vertical gap below the player panel.
        /// </summary>
        private const float Pad = 8f, ButtonSize = 50f, Gap = 6f, DockGap = 22f;

        /// <summary>
        /// Whether the frame is collapsed down to the toggle alone. It is kept in PlayerPrefs so it
        /// survives restarts; a read error counts as shown, and a write error is ignored.
        /// </summary>
        private static bool Hidden
        {
            get { try { return PlayerPrefs.GetInt("AB_BackpackDockHidden", 0) == 1; } catch { return false; } }
            set { try { PlayerPrefs.SetInt("AB_BackpackDockHidden", value ? 1 : 0); PlayerPrefs.Save(); } catch { } }
        }

        /// <summary>
        /// Creates the dock under the player panel's parent and on the same layer, and leaves it
        /// inactive for Refresh to show. The frame copies the container panel's skin: the largest
        /// Image outside the container grid, with alpha above 0.3, whose object and sprite names
        /// contain none of the listed words. When no such Image exists, a plain dark colour is
        /// used.
        /// </summary>
        private static void BuildDock(InventoryGui gui)
        {
            var parent = gui.m_player.parent as RectTransform;
            if (parent == null)
                return;
            int layer = gui.m_player.gameObject.layer;
            dock = new GameObject("AB_BackpackDock", typeof(RectTransform));
            dock.layer = layer;
            dockRt = dock.GetComponent<RectTransform>();
            dockRt.SetParent(parent, false);
            dockRt.anchorMax = dockRt.anchorMin = new Vector2(0.5f, 0.5f);
            dockRt.pivot = new Vector2(0f, 1f);
            dockRt.sizeDelta = new Vector2(ButtonSize, ButtonSize);
            dock.AddComponent<DockFollower>();
            dockGroup = dock.AddComponent<CanvasGroup>();
            // As the last sibling, the dock draws above the other children of the same parent.
            dockRt.SetAsLastSibling();

            frame = new GameObject("frame", typeof(RectTransform));
            frame.layer = layer;
            frameRt = frame.GetComponent<RectTransform>();
            frameRt.SetParent(dockRt, false);
            frameRt.anchorMax = frameRt.anchorMin = new Vector2(0f, 1f);
            frameRt.pivot = new Vector2(0f, 1f);
            frameRt.anchoredPosition = new Vector2(ButtonSize + Gap, 0f);
            var bg = frame.AddComponent<Image>();
            bg.color = new Color(0.10f, 0.07f, 0.04f, 0.92f);
            try
            {
                InventoryGrid grid = gui.ContainerGrid;
                var skins = gui.m_container.GetComponentsInChildren<Image>(true)
                    .Where(i => i.sprite != null && (grid == null || !i.transform.IsChildOf(grid.transform)))
                    .ToList();
                Func<Image, bool> bad = i =>
                {
                    string n = (i.name + " " + i.sprite.name).ToLowerInvariant();
                    foreach (string w in new[] { "darken", "blob", "shadow", "glow", "select", "icon", "scroll", "handle", "bar", "highlight", "button", "tab", "weight" })
                        if (n.Contains(w))
                            return true;
                    return false;
                };
                var panel = skins.Where(i => !bad(i) && i.color.a > 0.3f).OrderByDescending(i => i.rectTransform.rect.width * i.rectTransform.rect.height).FirstOrDefault();
                if (panel != null)
                {
                    bg.sprite = panel.sprite;
                    bg.type = panel.type;
                    bg.color = panel.color;
                    bg.pixelsPerUnitMultiplier = panel.pixelsPerUnitMultiplier;
                    if (panel.material != null)
                        bg.material = panel.material;
                }
                else
                    AdvancedBackpacksPlugin.Log.LogInfo("Advanced Backpacks: no panel skin found in the container panel, plain colours for the dock.");
            }
            catch (Exception e) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: the dock skin was not found (" + e.Message + ")"); }

            if (portalSprite == null)
                portalSprite = Assets.LoadIcon("dock_icon.png");
            var toggle = new GameObject("toggle", typeof(RectTransform)) { layer = layer };
            RectTransform btn = toggle.GetComponent<RectTransform>();
            btn.SetParent(dockRt, false);
            btn.anchorMax = btn.anchorMin = new Vector2(0f, 1f);
            btn.pivot = new Vector2(0f, 1f);
            btn.anchoredPosition = Vector2.zero;
            btn.sizeDelta = new Vector2(ButtonSize, ButtonSize);
            toggleIcon = toggle.AddComponent<Image>();
            toggleIcon.sprite = portalSprite;
            toggleIcon.preserveAspect = true;
            var button = toggle.AddComponent<Button>();
            button.targetGraphic = toggleIcon;
            ColorBlock cb = button.colors;
            cb.highlightedColor = new Color(1.25f, 1.20f, 1.10f, 1f);
            cb.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
            button.colors = cb;
            // The click only flips the saved flag; Refresh applies it to the frame and the icon on
            // its next run.
            button.onClick.AddListener(delegate
            {
                Hidden = !Hidden;
                GameObject snd = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_gui_button") : null;
                if (snd != null && Utils.GetMainCamera() != null)
                    UnityEngine.Object.Instantiate(snd, Utils.GetMainCamera().transform.position, Quaternion.identity);
            });
            dock.SetActive(false);
        }

        /// <summary>
        /// Moves the container grid into the dock frame and sizes it to the dock. The chest panel
        /// is scaled to zero rather than deactivated, which hides it while it keeps running. Its
        /// original layout is recorded once per GUI, so that Unpark can put everything back.
        /// </summary>
        private static void Park(InventoryGui gui, Inventory inv)
        {
            InventoryGrid grid = gui.ContainerGrid;
            if (grid == null)
                return;
            var rt = (RectTransform)grid.transform;
            // The home layout is captured only while not parked, so a repeated Park does not
            // record the dock's own layout as home.
            if (!parked || homeParent == null)
            {
                homeParent = rt.parent;
                homeIndex = rt.GetSiblingIndex();
                homeAMin = rt.anchorMin;
                homeAMax = rt.anchorMax;
                homePivot = rt.pivot;
                homeSize = rt.sizeDelta;
                homePos = rt.anchoredPosition;
                homeScale = rt.localScale;
                chestPanel = gui.m_container;
                chestScale = chestPanel.localScale;
                parked = true;
                if (!logged)
                {
                    logged = true;
                    AdvancedBackpacksPlugin.Log.LogInfo("Advanced Backpacks dock: inventory panel " + Describe(gui.m_player) + ", its grid " + Describe((RectTransform)gui.m_playerGrid.transform) + ", the chest panel " + Describe(gui.m_container) + ", the chest grid " + Describe(rt) + " (element space " + grid.m_elementSpace + ").");
                }
            }
            if (rt.parent != frameRt)
                rt.SetParent(frameRt, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.localScale = Vector3.one;
            // Grid size follows the dock's cells. With an element space of 70, a 4 by 2 dock gives
            // a 280 by 140 grid, a 296 by 156 frame and a 352 by 156 dock.
            var size = new Vector2(inv.GetWidth() * grid.m_elementSpace, inv.GetHeight() * grid.m_elementSpace);
            rt.sizeDelta = size;
            rt.anchoredPosition = new Vector2(Pad, -Pad);
            frameRt.sizeDelta = size + new Vector2(2f * Pad, 2f * Pad);
            dockRt.sizeDelta = new Vector2(ButtonSize + Gap + frameRt.sizeDelta.x, Mathf.Max(ButtonSize, frameRt.sizeDelta.y));
            // Scaling the chest panel to zero hides it while it stays active.
            chestPanel.localScale = Vector3.zero;
        }

        /// <summary>
        /// Puts the grid back under its recorded parent, at its old sibling index and layout, and
        /// restores the chest panel's scale. It does nothing unless Park has run since the last
        /// Unpark.
        /// </summary>
        private static void Unpark(InventoryGui gui)
        {
            if (!parked)
                return;
            parked = false;
            InventoryGrid grid = gui.ContainerGrid;
            if (grid != null && homeParent != null)
            {
                var rt = (RectTransform)grid.transform;
                rt.SetParent(homeParent, false);
                rt.SetSiblingIndex(homeIndex);
                rt.anchorMin = homeAMin;
                rt.anchorMax = homeAMax;
                rt.pivot = homePivot;
                rt.sizeDelta = homeSize;
                rt.anchoredPosition = homePos;
                rt.localScale = homeScale;
            }
            if (chestPanel != null)
                chestPanel.localScale = chestScale;
        }
        /// <summary>
        /// Layout summary for the one-time log line in Park.
        /// </summary>
        private static string Describe(RectTransform rt)
        {
            return rt.name + " [anchors " + rt.anchorMin + rt.anchorMax + " pivot " + rt.pivot + " size " + rt.rect.size + " pos " + rt.anchoredPosition + "]";
        }

        /// <summary>
        /// Moves the active dock to the left edge of the player grid, at the lower of the player
        /// panel's bottom and the grid root's bottom, then DockGap further down. Index 0 of
        /// GetWorldCorners is the bottom-left corner, and the dock's top-left pivot hangs the dock
        /// below that point.
        /// </summary>
        internal static void PlaceDock()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || dockRt == null || !dock.activeSelf)
                return;
            var pc = new Vector3[4];
            var gc = new Vector3[4];
            var gr = new Vector3[4];
            gui.m_player.GetWorldCorners(pc);
            ((RectTransform)gui.m_playerGrid.transform).GetWorldCorners(gc);
            float bottom = pc[0].y;
            if (gui.m_playerGrid.m_gridRoot != null)
            {
                gui.m_playerGrid.m_gridRoot.GetWorldCorners(gr);
                bottom = Mathf.Min(bottom, gr[0].y);
            }
            dockRt.position = new Vector3(gc[0].x, bottom, pc[0].z);
            dockRt.anchoredPosition += new Vector2(0f, -DockGap);
        }

        /// <summary>
        /// Shows the dock while the proxy is the open container and the worn backpack has a dock,
        /// parking the chest grid inside it. When a real container is open instead, the dock hides
        /// at once and the grid is unparked. With no container open, the dock fades out and stops
        /// taking clicks. Runs from both the container-update and GUI-update patches.
        /// </summary>
        private static void Refresh(InventoryGui gui)
        {
            try
            {
                var current = CurrentContainer.GetValue(gui) as Container;
                ItemDrop.ItemData held = IsProxy(current) ? Equipped(Player.m_localPlayer) : null;
                Inventory inv = held != null ? ExtrasOf(held) : null;
                if (inv == null)
                {
                    if (current != null && !IsProxy(current))
                    {
                        Unpark(gui);
                        if (dock != null && dock.activeSelf)
                            dock.SetActive(false);
                        return;
                    }
                    if (dock != null && dock.activeSelf)
                    {
                        // Dividing the frame time by 0.25 takes the fade from 1 to 0 in a quarter
                        // second of unscaled time.
                        dockFade = Mathf.MoveTowards(dockFade, 0f, Time.unscaledDeltaTime / 0.25f);
                        dockGroup.alpha = dockFade;
                        dockGroup.blocksRaycasts = false;
                        if (dockFade <= 0f)
                            dock.SetActive(false);
                    }
                    return;
                }
                if (dock == null)
                    BuildDock(gui);
                if (dock == null)
                    return;
                dockFade = 1f;
                dockGroup.alpha = 1f;
                dockGroup.blocksRaycasts = true;
                if (!dock.activeSelf)
                    dock.SetActive(true);
                Park(gui, inv);
                bool hidden = Hidden;
                // Frame visibility is written only when it differs from the flag, so SetActive is
                // not called on every frame.
                if (frame.activeSelf == hidden)
                    frame.SetActive(!hidden);
                toggleIcon.color = hidden ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
            }
            catch (Exception e) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks dock: " + e.Message); }
        }

        /// <summary>
        /// Light-row marker sprite, built once by LightSprite, and empty-slot hint icons cached per
        /// prefab name.
        /// </summary>
        private static Sprite lightSprite;
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Dark tints: Burnt for the dock's item hints, and the more transparent LightTint for the
        /// marker on lighter rows.
        /// </summary>
        private static readonly Color Burnt = new Color(0.09f, 0.05f, 0.02f, 0.58f);
        private static readonly Color LightTint = new Color(0.09f, 0.05f, 0.02f, 0.26f);
        /// <summary>
        /// First icon of the named item prefab from ObjectDB. A null result is cached but not
        /// trusted, so a later call looks again, for example once ObjectDB exists.
        /// </summary>
        private static Sprite IconOf(string prefab)
        {
            Sprite s;
            if (icons.TryGetValue(prefab, out s) && s != null)
                return s;
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            s = drop != null && drop.m_itemData.m_shared.m_icons.Length > 0 ? drop.m_itemData.m_shared.m_icons[0] : null;
            icons[prefab] = s;
            return s;
        }
        /// <summary>
        /// Draws a 128 by 128 white mask once and keeps it across scenes. Texels map to shape units
        /// at 1.7 texels per unit. The alpha combines a trapezoid, minus a rectangular and a
        /// wedge-shaped cut-out, with a ring of radius 6.75 and half-width 1.75 centred 9 units
        /// above. Each edge is softened over about one texel by the ramp of 0.5 minus distance
        /// times 1.7.
        /// </summary>
        private static Sprite LightSprite()
        {
            if (lightSprite != null) return lightSprite;
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            var vx = new float[] { -17f, 17f, 10f, -10f };
            var vz = new float[] { -16f, -16f, 5f, 5f };
            for (int r = 0; r < 128; r++)
                for (int c = 0; c < 128; c++)
                {
                    float px = (c - 63.5f) / 1.7f;
                    float pz = (r - 63.5f) / 1.7f + 0.75f;
                    float sd = -1e9f;
                    for (int i = 0; i < 4; i++)
                    {
                        int j = (i + 1) % 4;
                        float nx = vx[j] - vx[i], nz = vz[j] - vz[i];
                        float len = Mathf.Sqrt(nx * nx + nz * nz);
                        // The largest signed distance to the four edges is negative inside the
                        // convex trapezoid and positive outside it.
                        sd = Mathf.Max(sd, -(nx * (pz - vz[i]) - nz * (px - vx[i])) / len);
                    }
                    float hull = Mathf.Clamp01(0.5f - sd * 1.7f);
                    float ring = Mathf.Clamp01(0.5f - (Mathf.Abs(Mathf.Sqrt(px * px + (pz - 9f) * (pz - 9f)) - 6.75f) - 1.75f) * 1.7f);
                    float a = Mathf.Abs(px), b = Mathf.Abs(pz + 2.25f);
                    float sideHole = Mathf.Clamp01(0.5f - Mathf.Max(a - 2.2f, b - 3.75f) * 1.7f);
                    float topHole = Mathf.Clamp01(0.5f - Mathf.Max((a - 6f * (pz + 13f) / 7f) * 0.759f, pz + 6f) * 1.7f);
                    tex.SetPixel(c, r, new Color(1f, 1f, 1f, Mathf.Max(hull * (1f - Mathf.Max(sideHole, topHole)), ring)));
                }
            tex.Apply();
            lightSprite = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
            lightSprite.hideFlags = HideFlags.HideAndDontSave;
            return lightSprite;
        }

        /// <summary>
        /// Paints the marker into empty cells of the lighter rows on the player grid. Grid elements
        /// are in row-major order, so index i is cell (i % width, i / width). Occupied cells, and
        /// inventories other than the spliced one, keep what the game drew.
        /// </summary>
        private static void LightMarks(InventoryGrid grid, Inventory inv)
        {
            var list = Elements.GetValue(grid) as List<InventoryElement>;
            if (list == null || wornItem == null || inv != wornInventory) return;
            int w = inv.GetWidth();
            Sprite light = LightSprite();
            for (int i = 0; i < list.Count; i++)
            {
                int x = i % w, y = i / w;
                if (!IsLightRow(y) || inv.GetItemAt(x, y) != null) continue;
                Image icon = list[i].m_icon;
                icon.enabled = true;
                icon.sprite = light;
                icon.color = LightTint;
            }
        }
        /// <summary>
        /// Cell kinds of the dock; Dead covers cells that take nothing.
        /// </summary>
        internal enum Kind { Portal, Boat, Dead }

        /// <summary>
        /// Read by CtrlDropPatch, which leaves the game's own handling alone whenever this private
        /// field holds an object.
        /// </summary>
        private static readonly FieldInfo DragGo = AccessTools.Field(typeof(InventoryGui), "m_dragGo");

        /// <summary>
        /// The positioned AddItem overload. DockPickupPatch invokes it so that AddAtPatch still
        /// limits each cell.
        /// </summary>
        private static readonly MethodInfo AddAt = AccessTools.Method(typeof(Inventory), "AddItem",
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });

        /// <summary>
        /// Runs at most every 0.25 seconds for the local player, RestoreWorn first and then
        /// Reconcile. Each has its own try, so a failure in one still lets the other run.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        internal static class UpdatePatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.unscaledTime < nextCheck)
                    return;
                nextCheck = Time.unscaledTime + 0.25f;
                try { RestoreWorn(__instance); }
                catch (Exception e) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: " + e); }
                try { Reconcile(__instance); }
                catch (Exception e) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: " + e); }
            }
        }

        /// <summary>
        /// Around a player save. The prefix marks the worn backpack and collapses the rows into it,
        /// so the saved inventory has its native size and the rows travel in the backpack's custom
        /// data. __state carries the worn backpack to the postfix, which splices the rows back in
        /// through Reconcile.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Save", new[] { typeof(ZPackage) })]
        internal static class SavePatch
        {
            private static void Prefix(Player __instance, out ItemDrop.ItemData __state)
            {
                __state = null;
                if (__instance == Player.m_localPlayer)
                    MarkWorn(__instance);
                if (__instance != Player.m_localPlayer || wornItem == null || busy)
                    return;
                __state = wornItem;
                Collapse(false);
            }
            private static void Postfix(Player __instance, ItemDrop.ItemData __state)
            {
                if (__state != null)
                    Reconcile(__instance);
            }
        }

        /// <summary>
        /// Runs first among prefixes and collapses the rows into the backpack before the tombstone
        /// is created.
        /// </summary>
        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        internal static class TombPatch
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer && wornItem != null && !busy)
                    Collapse(false);
            }
        }

        /// <summary>
        /// Handles a resize from elsewhere while a backpack is spliced. The requested count is
        /// reduced by the added rows, the splice is collapsed, and Reconcile splices it back after
        /// the resize. Example: a request for 6 rows with 1 added row becomes 5. Resizes made by
        /// Expand and Collapse pass through, because busy is set.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetInventorySize")]
        internal static class SizePatch
        {
            [HarmonyPriority(Priority.First + 100)]
            private static void Prefix(Player __instance, ref int rows)
            {
                if (busy || __instance != Player.m_localPlayer || wornItem == null)
                    return;
                rows = Mathf.Max(0, rows - addedRows);
                Collapse(false);
            }
            private static void Postfix(Player __instance)
            {
                Reconcile(__instance);
            }
        }

        /// <summary>
        /// After the worn inventory's total weight is computed, lowers it by the lighter rows'
        /// discount. Example: with factor 0.75, a 12-unit stack on a lighter row cuts 3 from the
        /// total. The backpack itself is excluded, a factor of 1 or more changes nothing, and the
        /// total never goes below 0.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "UpdateTotalWeight")]
        internal static class RowWeightPatch
        {
            private static void Postfix(Inventory __instance)
            {
                if (wornItem == null || __instance != wornInventory || TotalWeight == null)
                    return;
                float factor = RowFactor(LevelOf(wornItem));
                if (factor >= 1f)
                    return;
                float cut = 0f;
                foreach (var stack in (List<ItemDrop.ItemData>)InvList.GetValue(__instance))
                    if (InLightRow(stack) && stack != wornItem)
                        cut += stack.GetWeight(-1) * (1f - factor);
                TotalWeight.SetValue(__instance, Mathf.Max(0f, (float)TotalWeight.GetValue(__instance) - cut));
            }
        }

        /// <summary>
        /// Positioned add with an amount. It refuses the worn backpack on its own rows. For a dock
        /// it trims the amount to what Allowed gives for that cell, and refuses when nothing fits.
        /// Other inventories run unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        internal static class AddAtPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref int amount, int x, int y, ref bool __result)
            {
                if (InOwnRows(__instance, item, y)) { __result = false; return false; }
                State state;
                if (!Mine(__instance, out state)) return true;
                int n = Allowed(__instance, state, item, Mathf.Min(amount, item.m_stack), x, y);
                if (n <= 0) { __result = false; return false; }
                amount = n;
                return true;
            }
        }

        /// <summary>
        /// An add at a position takes the whole stack or nothing, so a dock cell must allow all of
        /// it.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        internal static class AddPosPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
            {
                if (InOwnRows(__instance, item, pos.y)) { __result = false; return false; }
                State state;
                if (!Mine(__instance, out state)) return true;
                if (Allowed(__instance, state, item, item.m_stack, pos.x, pos.y) < item.m_stack)
                { __result = false; return false; }
                return true;
            }
        }
        /// <summary>
        /// A dock never accepts an add without a position; items enter it only through a chosen
        /// cell.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
        internal static class AddAnywherePatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                State state;
                if (!Mine(__instance, out state)) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// A dock reports no room for anything, which matches the refusal above.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        internal static class CanAddPatch
        {
            private static void Postfix(Inventory __instance, ref bool __result)
            {
                State state;
                if (Mine(__instance, out state)) __result = false;
            }
        }

        /// <summary>
        /// Empty-slot and free-stack searches on a dock find nothing, so automatic placement and
        /// stacking never choose a dock cell.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
        internal static class EmptySlotPatch
        {
            private static bool Prefix(Inventory __instance, ref Vector2i __result)
            {
                State state;
                if (!Mine(__instance, out state)) return true;
                __result = new Vector2i(-1, -1);
                return false;
            }
        }

        /// <summary>
        /// Same for the free-stack lookup: a dock offers no stack to top up.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "FindFreeStackItem")]
        internal static class FreeStackItemPatch
        {
            private static bool Prefix(Inventory __instance, ref ItemDrop.ItemData __result)
            {
                State state;
                if (!Mine(__instance, out state)) return true;
                __result = null;
                return false;
            }
        }

        /// <summary>
        /// A dock reports no free stack space.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "FindFreeStackSpace")]
        internal static class FreeStackSpacePatch
        {
            private static bool Prefix(Inventory __instance, ref int __result)
            {
                State state;
                if (!Mine(__instance, out state)) return true;
                __result = 0;
                return false;
            }
        }

        /// <summary>
        /// A dock reports no empty slot.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
        internal static class HaveEmptyPatch
        {
            private static bool Prefix(Inventory __instance, ref bool __result)
            {
                State state;
                if (!Mine(__instance, out state)) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Counts on the worn inventory include matching dock stacks, so callers that count
        /// materials there also see the dock.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "CountItems")]
        internal static class DockCountPatch
        {
            private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
            {
                if (name == null) return;
                Inventory dock = DockOf(__instance);
                if (dock == null) return;
                foreach (ItemDrop.ItemData it in dock.GetAllItems())
                    if (DockHolds(it, name, quality, matchWorldLevel))
                        __result += it.m_stack;
            }
        }

        /// <summary>
        /// HaveItem on the worn inventory is also true when only the dock holds the item; quality
        /// is ignored here.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "HaveItem", new[] { typeof(string), typeof(bool) })]
        internal static class DockHavePatch
        {
            private static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
            {
                if (__result || name == null) return;
                Inventory dock = DockOf(__instance);
                if (dock == null) return;
                foreach (ItemDrop.ItemData it in dock.GetAllItems())
                    if (DockHolds(it, name, -1, matchWorldLevel)) { __result = true; return; }
            }
        }

        /// <summary>
        /// Takes from the dock first. The prefix removes matching dock stacks and lowers amount by
        /// what it took, so the game's own removal takes only the rest from the inventory. Example:
        /// 30 requested with 20 in the dock leaves 10 for the inventory. Running first means later
        /// prefixes see the reduced amount.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Inventory), "RemoveItem", new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
        internal static class DockTakePatch
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
            {
                if (name == null || amount <= 0) return;
                Inventory dock = DockOf(__instance);
                if (dock == null)
                {
                    // Logged when the worn backpack has a dock but this inventory, though the
                    // local player's, is not the spliced one.
                    if (wornItem != null && ExtrasOf(wornItem) != null && __instance == Player.m_localPlayer?.GetInventory())
                        AdvancedBackpacksPlugin.Log.LogInfo("Advanced Backpacks: take of " + amount + " x " + name + " - the dock is not seen (worn inventory differs)");
                    return;
                }
                int have = 0;
                foreach (ItemDrop.ItemData it in dock.GetAllItems())
                    if (DockHolds(it, name, itemQuality, worldLevelBased)) have += it.m_stack;
                if (have > 0)
                    AdvancedBackpacksPlugin.Log.LogInfo("Advanced Backpacks: take of " + amount + " x " + name + " (quality " + itemQuality + ", world level " + worldLevelBased + "), the dock holds " + have + ".");
                // ToList takes a snapshot, since RemoveItem can take stacks out of the dock while
                // the loop runs.
                foreach (ItemDrop.ItemData it in dock.GetAllItems().ToList())
                {
                    if (amount <= 0) return;
                    if (DockHolds(it, name, itemQuality, worldLevelBased))
                    {
                        int take = Math.Min(it.m_stack, amount);
                        if (dock.RemoveItem(it, take))
                            amount -= take;
                    }
                }
            }
        }

        /// <summary>
        /// An add without a position to the worn inventory fills the dock first, cell by cell in
        /// row-major order, through the positioned AddItem. If the dock takes the whole stack, the
        /// add reports success and the original is skipped. Any remainder, or an error, goes on to
        /// the inventory as usual. It is skipped while busy, so Expand and Collapse place stacks
        /// directly.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
        internal static class DockPickupPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (busy || item == null || item.m_stack <= 0 || AddAt == null) return true;
                Inventory dock = DockOf(__instance);
                if (dock == null || IsBackpack(item)) return true;
                State state;
                if (!states.TryGetValue(dock, out state)) return true;
                try
                {
                    // Both loops end early once the item's stack count reaches zero.
                    for (int y = 0; y < dock.GetHeight() && item.m_stack > 0; y++)
                        for (int x = 0; x < dock.GetWidth() && item.m_stack > 0; x++)
                        {
                            int n = Allowed(dock, state, item, item.m_stack, x, y);
                            if (n > 0)
                                AddAt.Invoke(dock, new object[] { item, n, x, y, false });
                        }
                }
                catch (Exception e) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: the dock could not take the pickup (" + e.Message + ")"); return true; }
                if (item.m_stack > 0) return true;
                __result = true;
                return false;
            }
        }

        /// <summary>
        /// CanAddItem on the worn inventory also succeeds when the dock could take the whole
        /// requested count.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        internal static class DockRoomPatch
        {
            private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
            {
                if (__result || item == null || IsBackpack(item)) return;
                Inventory dock = DockOf(__instance);
                if (dock == null) return;
                // A stack argument of 0 or less stands for the item's whole stack.
                if (DockRoom(dock, item) >= (stack <= 0 ? item.m_stack : stack)) __result = true;
            }
        }

        /// <summary>
        /// Every backpack's weight includes what it carries, through ContentWeight. The checks at
        /// the start return early for items that cannot be backpacks.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight")]
        internal static class WeightPatch
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (Prefabs.Count == 0 || __instance.m_dropPrefab == null)
                    return;
                if (LevelOf(__instance) >= 0)
                    __result += ContentWeight(__instance);
            }
        }

        /// <summary>
        /// A backpack lying on the worn one's added rows cannot be equipped. Otherwise, any other
        /// equipped backpack comes off first, which keeps one backpack equipped at a time. The
        /// postfix splices the new one in and, when the inventory is open with no container shown,
        /// opens its dock.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        internal static class EquipPatch
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!IsBackpack(item)) return true;
                Inventory inv = __instance.GetInventory();
                if (__instance == Player.m_localPlayer && wornItem != null && wornPlayer == __instance && item != wornItem
                    && InWindow(item) && inv.ContainsItem(item))
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Take it out of the backpack's rows first");
                    __result = false; return false;
                }
                foreach (var other in inv.GetEquippedItems().Where(i => i != item && IsBackpack(i)).ToList())
                {
                    __instance.UnequipItem(other, false);
                    if (__instance == Player.m_localPlayer)
                        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "One backpack at a time: " + other.m_shared.m_name + " taken off");
                }
                return true;
            }
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (__instance != Player.m_localPlayer || !IsBackpack(item) || !item.m_equipped)
                    return;
                Reconcile(Player.m_localPlayer);
                if (!InventoryGui.IsVisible() || ExtrasOf(item) == null)
                    return;
                InventoryGui gui = InventoryGui.instance;
                if (gui != null && CurrentContainer.GetValue(gui) == null)
                    gui.Show(Proxy(Player.m_localPlayer, item), 1);
            }
        }

        /// <summary>
        /// After a backpack comes off, Reconcile releases its rows. The dock closes if it is open
        /// and no backpack is left equipped.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        internal static class UnequipPatch
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (__instance != Player.m_localPlayer || !IsBackpack(item))
                    return;
                Reconcile(Player.m_localPlayer);
                if (!InventoryGui.IsVisible())
                    return;
                InventoryGui gui = InventoryGui.instance;
                if (gui != null
                    && IsProxy(CurrentContainer.GetValue(gui) as Container)
                    && Equipped(Player.m_localPlayer) == null
                    && CloseContainer != null)
                    CloseContainer.Invoke(gui, null);
            }
        }

        /// <summary>
        /// When a backpack is crafted from another backpack, the consumed one's saved rows and dock
        /// are kept and written onto the crafted item in CarryAddPatch. The first inventory stack
        /// whose name matches the resource is the one whose data is kept. The worn one's rows are
        /// not kept: they are in the inventory, and its release leaves them there.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        internal static class CarryPatch
        {
            private static void Prefix(InventoryGui __instance, Player player)
            {
                carried = null;
                var recipe = CraftRecipe != null ? CraftRecipe.GetValue(__instance) as Recipe : null;
                // carried is reset at the start of every craft, and only recipes whose output is a
                // backpack go on.
                if (recipe == null || recipe.m_item == null || !IsPackPrefab(recipe.m_item.gameObject))
                    return;
                foreach (var req in recipe.m_resources)
                {
                    if (req.m_resItem == null || !IsPackPrefab(req.m_resItem.gameObject))
                        continue;
                    foreach (ItemDrop.ItemData stack in player.GetInventory().GetAllItems())
                        if (stack.m_shared.m_name == req.m_resItem.m_itemData.m_shared.m_name)
                        {
                            carried = new Dictionary<string, string>();
                            string saved;
                            if (stack != wornItem && stack.m_customData != null && stack.m_customData.TryGetValue(RowsKey, out saved))
                                carried[RowsKey] = saved;
                            if (stack.m_customData != null && stack.m_customData.TryGetValue(ExtrasKey, out saved))
                                carried[ExtrasKey] = saved;
                            return;
                        }
                }
            }
        }

        /// <summary>
        /// Clears carried after every craft, whether or not a crafted item took it.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        internal static class CarryDonePatch
        {
            private static void Postfix()
            {
                carried = null;
            }
        }

        /// <summary>
        /// When the crafted backpack is created through this AddItem overload, the carried rows and
        /// dock are written into its custom data. Its cached Pair is then dropped, so PairOf
        /// reloads from that data.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
        internal static class CarryAddPatch
        {
            private static void Postfix(ItemDrop.ItemData __result)
            {
                if (carried == null || __result == null || !IsBackpack(__result))
                    return;
                if (__result.m_customData == null) __result.m_customData = new Dictionary<string, string>();
                foreach (var kv in carried)
                    __result.m_customData[kv.Key] = kv.Value;
                carried = null;
                pairs.Remove(__result);
            }
        }

        /// <summary>
        /// Opening the inventory without a container shows the worn backpack's dock through the
        /// proxy instead, when it has one.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Show", new[] { typeof(Container), typeof(int) })]
        internal static class ShowPatch
        {
            private static void Prefix(ref Container container)
            {
                if (container != null)
                    return;
                var player = Player.m_localPlayer;
                ItemDrop.ItemData worn = Equipped(player);
                if (worn == null || ExtrasOf(worn) == null)
                    return;
                try { container = Proxy(player, worn); }
                catch (Exception e) { AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: the dock could not be opened (" + e.Message + ")"); }
            }
        }

        /// <summary>
        /// IsOwner is always true for the proxy, and runs normally for every other container.
        /// </summary>
        [HarmonyPatch(typeof(Container), "IsOwner")]
        internal static class OwnerPatch
        {
            private static bool Prefix(Container __instance, ref bool __result)
            {
                if (!IsProxy(__instance))
                    return true;
                __result = true;
                return false;
            }
        }

        /// <summary>
        /// SetInUse is skipped entirely for the proxy.
        /// </summary>
        [HarmonyPatch(typeof(Container), "SetInUse")]
        internal static class InUsePatch
        {
            private static bool Prefix(Container __instance)
            {
                return !IsProxy(__instance);
            }
        }

        /// <summary>
        /// StackAll is skipped entirely for the proxy.
        /// </summary>
        [HarmonyPatch(typeof(Container), "StackAll")]
        internal static class StackAllPatch
        {
            private static bool Prefix(Container __instance)
            {
                return !IsProxy(__instance);
            }
        }

        /// <summary>
        /// Handles dropping a whole stack onto another stack of the same item that can stack, with
        /// matching quality when quality matters. Such a drop goes ahead only when each stack fits
        /// where the other was: the dragged stack at the target cell, and the target stack at the
        /// dragged stack's old cell. All other drops run unchanged.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        internal static class SwapPatch
        {
            private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
            {
                Inventory target = __instance.GetInventory();
                ItemDrop.ItemData swap = target?.GetItemAt(pos.x, pos.y);
                if (swap == null || item == null || fromInventory == null || swap == item || item.m_stack != amount)
                    return true;
                if (swap.m_shared.m_name != item.m_shared.m_name
                    || (item.m_shared.m_maxQuality > 1 && swap.m_quality != item.m_quality)
                    || swap.m_shared.m_maxStackSize == 1)
                    return true;
                if (SwapFits(target, item, pos.x, pos.y) && SwapFits(fromInventory, swap, item.m_gridPos.x, item.m_gridPos.y))
                    return true;
                __result = false;
                return false;
            }
            /// <summary>
            /// Like Allowed, but for a whole stack, regardless of what the cell holds now: the cap
            /// must cover the full stack. A non-dock inventory passes unless this is the worn
            /// backpack on its own rows.
            /// </summary>
            private static bool SwapFits(Inventory inv, ItemDrop.ItemData item, int x, int y)
            {
                if (InOwnRows(inv, item, y)) return false;
                State state;
                if (!Mine(inv, out state)) return true;
                if (IsBackpack(item)) return false;
                Slot slot = SlotAt(state.Level, x, y);
                return slot.Kind != Kind.Dead && slot.CapOf(PrefabOf(item)) >= item.m_stack;
            }
        }

        /// <summary>
        /// While the dock is open, a move-modifier click on the player grid drops the item on the
        /// ground instead of moving it into the dock. Dragging, other grids and other containers
        /// are left to the game. Quest items, or a player who is absent or teleporting, make the
        /// click do nothing.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        internal static class CtrlDropPatch
        {
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
            {
                if (mod != InventoryGrid.Modifier.Move || item == null || grid != __instance.m_playerGrid)
                    return true;
                if (!IsProxy(CurrentContainer.GetValue(__instance) as Container))
                    return true;
                if (DragGo != null && DragGo.GetValue(__instance) != null)
                    return true;
                Player player = Player.m_localPlayer;
                if (player == null || player.IsTeleporting() || item.m_shared.m_questItem)
                    return false;
                if (player.DropItem(grid.GetInventory(), item, item.m_stack))
                    __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                return false;
            }
        }

        /// <summary>
        /// Refresh runs before each container update. Afterwards, if the optional external type
        /// with an IsContainerOpen field exists, that field is set to false while the proxy is
        /// open; a failed write turns this off for good.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        internal static class DockPatch
        {
            private static void Prefix(InventoryGui __instance) { Refresh(__instance); }
            private static void Postfix(InventoryGui __instance)
            {
                if (!archeryLooked)
                {
                    archeryLooked = true;
                    Type t = AccessTools.TypeByName("BetterArchery.BetterArchery");
                    if (t != null)
                        archeryContainerOpen = AccessTools.Field(t, "IsContainerOpen");
                    if (archeryContainerOpen != null)
                        AdvancedBackpacksPlugin.Log.LogInfo("Advanced Backpacks: Better Archery found - the backpack's row goes above its quiver rows, and the dock keeps its quiver in place.");
                }
                if (archeryContainerOpen == null)
                    return;
                if (!IsProxy(CurrentContainer.GetValue(__instance) as Container))
                    return;
                try { archeryContainerOpen.SetValue(null, false); }
                catch (Exception e)
                {
                    archeryContainerOpen = null;
                    AdvancedBackpacksPlugin.Log.LogWarning("Advanced Backpacks: Better Archery's quiver could not be kept in place (" + e.Message + ")");
                }
            }
        }

        /// <summary>
        /// Refreshes the dock again after each GUI update.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        internal static class DockOffPatch
        {
            private static void Postfix(InventoryGui __instance) { Refresh(__instance); }
        }

        /// <summary>
        /// For the player grid, draws the lighter-row markers. For a dock grid, Dead cells are
        /// hidden and each empty cell shows its accepted item's icon, darkened; cells that accept
        /// several items cycle through them every 1.4 seconds. Example: at 5.0 seconds a three-item
        /// cell shows item (int)(5.0 / 1.4) % 3, which is 0.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        internal static class GridPatch
        {
            private static void Postfix(InventoryGrid __instance)
            {
                Inventory backInv = __instance.GetInventory();
                if (backInv != null && InventoryGui.instance != null && __instance == InventoryGui.instance.m_playerGrid)
                {
                    LightMarks(__instance, backInv);
                    return;
                }
                State state;
                if (backInv == null || !Mine(backInv, out state)) return;
                var list = Elements.GetValue(__instance) as List<InventoryElement>;
                if (list == null) return;
                int w = backInv.GetWidth();
                for (int i = 0; i < list.Count; i++)
                {
                    InventoryElement el = list[i];
                    int x = i % w, y = i / w;
                    Slot slot = SlotAt(state.Level, x, y);
                    bool dead = slot.Kind == Kind.Dead;
                    if (el.gameObject.activeSelf == dead) el.gameObject.SetActive(!dead);
                    if (dead || backInv.GetItemAt(x, y) != null) continue;
                    Sprite s = IconOf(slot.Items[slot.Items.Length == 1 ? 0 : (int)(Time.unscaledTime / 1.4f) % slot.Items.Length]);
                    if (s == null) continue;
                    el.m_icon.enabled = true;
                    el.m_icon.sprite = s;
                    el.m_icon.color = Burnt;
                }
            }
        }
    }
}
