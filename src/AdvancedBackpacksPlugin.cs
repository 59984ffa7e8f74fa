/*
 * Loads the mod, applies its Harmony patches and ties its build and teardown to the game's own
 * lifecycle. Awake sets up the shared log, initialises Backpacks with the config, then collects
 * patch classes: those found on Backpacks by attribute scan, plus a hand-made list.
 * ZNetScene.Awake builds the storage and the items. ZNetScene.OnDestroy drops the recipes and then
 * releases the assets. Each ObjectDB Awake or CopyOtherDB adds the items and recipes to that
 * database. OnDestroy removes every patch made under this Harmony id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AdvancedBackpacks
{
    [BepInPlugin(Id, "Advanced Backpacks", Version)]
    public sealed class AdvancedBackpacksPlugin : BaseUnityPlugin
    {
        public const string Id = "welbevik.advancedbackpacks";
        public const string Version = "1.0.3";

        /// <summary>
        /// Shared logger that Items and Recipes also write through; Awake assigns it first, before
        /// anything that might log.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            harmony = new Harmony(Id);
            Backpacks.Init(Config);
            // every [HarmonyPatch]-attributed nested class of Backpacks, plus the recipe patches and the lifecycle patches
            var types = typeof(Backpacks).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                .ToList();
            // These types are nested in Recipes and in the plugin, not in Backpacks, so the
            // attribute scan above never finds them and they are listed by hand.
            types.AddRange(new[] { typeof(Recipes.UnlockPatch), typeof(Recipes.ListPatch),
                typeof(RegisterPatch), typeof(UnregisterPatch), typeof(ObjectDbAwakePatch), typeof(ObjectDbCopyPatch) });
            foreach (var type in types)
            {
                // Each class is patched in its own try, so one failing patch is logged and the
                // remaining classes are still patched.
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.LogError("Patch " + type.Name + " failed: " + e); }
            }
            // The count covers every listed class, including any whose patch threw.
            Log.LogInfo("Advanced Backpacks " + Version + " loaded (" + types.Count + " patches).");
        }

        private void OnDestroy()
        {
            // Null-conditional because harmony stays null if Awake never reached its creation.
            harmony?.UnpatchSelf();
        }

        // Build everything when the registry is ready; tear our references down when it is recreated.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterPatch
        {
            /// <summary>
            /// Runs after ZNetScene.Awake, so the game prefabs exist; the storage must come first
            /// because Items.Register throws when Assets.Storage is null.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                try
                {
                    Assets.CreateStorage(__instance);
                    Items.Register(__instance);
                    // Log every prefix on Inventory.RemoveItem(string, ...).
                    var remove = AccessTools.Method(typeof(Inventory), "RemoveItem",
                        new[] { typeof(string), typeof(int), typeof(int), typeof(bool) });
                    // Stays null when no RemoveItem overload matches that signature, or when that
                    // overload has no patches.
                    var info = remove != null ? HarmonyLib.Harmony.GetPatchInfo(remove) : null;
                    if (info != null)
                        foreach (var p in info.Prefixes)
                            AdvancedBackpacksPlugin.Log.LogInfo("Inventory.RemoveItem(name) prefix: " + p.owner + ", priority "
                                + p.priority + ", " + p.PatchMethod.DeclaringType.Name);
                }
                catch (Exception e) { AdvancedBackpacksPlugin.Log.LogError("Advanced Backpacks registration failed: " + e); }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class UnregisterPatch
        {
            /// <summary>
            /// As a prefix it runs before the scene's own teardown; recipes leave the database list
            /// before Release destroys them with the other owned assets.
            /// </summary>
            private static void Prefix()
            {
                Recipes.Forget();
                Assets.Release();
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDbAwakePatch
        {
            /// <summary>
            /// Recipes.Register skips recipes the database already holds, so running after both
            /// Awake and CopyOtherDB adds each recipe only once.
            /// </summary>
            private static void Postfix(ObjectDB __instance) { Assets.RegisterItems(__instance); Recipes.Register(__instance); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDbCopyPatch
        {
            private static void Postfix(ObjectDB __instance) { Assets.RegisterItems(__instance); Recipes.Register(__instance); }
        }
    }
}
