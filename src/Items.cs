/*
 * Builds the four backpack tiers at scene load by cloning the game's Ruby item and replacing its
 * visuals, collider and item data. Register clears the prefab list and calls Add once per tier. It
 * then registers the items with ObjectDB, builds the recipes and adds them. Add catches its own
 * errors, so a failed tier is logged and skipped, and Backpacks.Prefabs can end up with fewer than
 * four entries.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace AdvancedBackpacks
{
    internal static class Items
    {
        /// <summary>
        /// The factor that scales the pack mesh on the ground; the collider multiplies the unscaled
        /// mesh bounds by the same value so both match.
        /// </summary>
        internal const float GroundScale = 2f;
        internal const string PackPrefix = "AdvancedBackpack"; // the tiers: AdvancedBackpack1..4

        internal static void Register(ZNetScene scene)
        {
            var storage = Assets.Storage ?? throw new InvalidOperationException("Advanced Backpacks storage missing.");
            var names = new[] { "Basic Backpack", "Enhanced Backpack", "Superior Backpack", "Masterwork Backpack" };
            var texts = new[]
            {
                "A leather flap over a sack of dark stone-cloth, a wooden frame and a small stone heart on a strap. "
                    + "Worn like a charm, it makes the last row of your inventory 20% lighter.",
                "Wider straps, two side pockets and the heart on a leather cross. The last row of your inventory "
                    + "20% lighter, and a small dock of three slots made for the materials of a portal.",
                "A bedroll on top, runed stones and a plate on the front; the heart has begun to glow. "
                    + "One added row; it and the row above it are 20% lighter. And the portal slots.",
                "Iron fittings, thorned branches around a heart with cracks of embers. One added row; it and "
                    + "the row above it are 25% lighter. And slots for the materials of two portals and of a ship."
            };
            Backpacks.Prefabs.Clear(); // a fresh prefab set for this (and every) scene load
            for (int i = 0; i < 4; i++)
            {
                // For i = 0 this gives prefab AdvancedBackpack1, mesh pack_0.bin, colour
                // pack_0.jpg and icon item_pack0_icon.png; only i 2 and 3 get an emission texture,
                // such as pack_2_e.jpg.
                Add(scene, storage, PackPrefix + (i + 1), "pack_" + i + ".bin", "pack_" + i + ".jpg", "pack_n.jpg",
                    "item_pack" + i + "_icon.png", names[i], texts[i],
                    i >= 2 ? "pack_" + i + "_e.jpg" : null);
            }
            Assets.RegisterItems(ObjectDB.instance);
            // Recipes are built only after the tiers exist, because Build looks up each result and
            // ingredient in the scene and leaves out any recipe whose prefab is missing. It runs
            // before Register, which does nothing while no recipes are built.
            Recipes.Build(scene);
            Recipes.Register(ObjectDB.instance);
        }

        // The Ruby template is cloned whole, only its visuals are swapped for the pack's and its data is rewritten.
        private static void Add(ZNetScene scene, GameObject storage, string prefabName, string meshRes,
            string colour, string normal, string iconRes, string name, string description, string glow)
        {
            try
            {
                GameObject template = Assets.Need(scene, "Ruby");
                // The clone is parented under the storage object, and false keeps its local
                // transform rather than its world position.
                GameObject clone = UnityEngine.Object.Instantiate(template, storage.transform, false);
                clone.name = prefabName;

                // Children are removed from the last index down, because DestroyImmediate takes
                // each one out at once and would otherwise shift the indices still to be visited.
                for (int i = clone.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(clone.transform.GetChild(i).gameObject);
                foreach (Renderer renderer in clone.GetComponents<Renderer>()) // the Ruby's own visuals
                    UnityEngine.Object.DestroyImmediate(renderer);
                foreach (MeshFilter old in clone.GetComponents<MeshFilter>())
                    UnityEngine.Object.DestroyImmediate(old);
                foreach (Collider old in clone.GetComponents<Collider>())
                    UnityEngine.Object.DestroyImmediate(old);
                foreach (LODGroup lods in clone.GetComponents<LODGroup>())
                    UnityEngine.Object.DestroyImmediate(lods);

                Mesh body, rim;
                Assets.ReadMeshes(meshRes, out body, out rim);
                GameObject attach = new GameObject("attach");
                attach.transform.SetParent(clone.transform, false);
                attach.AddComponent<MeshFilter>().sharedMesh = body;
                // An emission strength of 1.5 is used only when a glow texture is given; otherwise
                // it is 0.
                Material surface = Assets.Surface(colour, normal, glow, glow != null ? 1.5f : 0f);
                foreach (string prop in new[] { "_Glossiness", "_MetalGloss" })
                    if (surface.HasProperty(prop)) surface.SetFloat(prop, 0.15f);
                if (surface.HasProperty("_Metallic")) surface.SetFloat("_Metallic", 0f);
                attach.AddComponent<MeshRenderer>().sharedMaterial = surface;
                attach.transform.localScale = Vector3.one * GroundScale;

                BoxCollider collider = clone.AddComponent<BoxCollider>();
                collider.center = body.bounds.center * GroundScale;
                // Vector3.Max keeps each axis at least 0.06 by 0.04 by 0.06, so a flat or empty
                // mesh still yields a usable collider.
                collider.size = Vector3.Max(body.bounds.size * GroundScale, new Vector3(0.06f, 0.04f, 0.06f));

                ItemDrop bag = clone.GetComponent<ItemDrop>();
                ItemDrop ruby = template.GetComponent<ItemDrop>();
                bag.m_itemData = ruby.m_itemData.Clone();
                // MemberwiseClone is protected, so it is called through reflection; the result is
                // a new shallow copy, and the edits below leave the Ruby's shared data unchanged.
                ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)AccessTools
                    .Method(typeof(object), "MemberwiseClone").Invoke(ruby.m_itemData.m_shared, null);
                shared.m_name = name;
                shared.m_description = description;
                shared.m_icons = new[] { Assets.LoadIcon(iconRes) };
                shared.m_weight = 1f;
                shared.m_maxStackSize = 1;
                shared.m_value = 0;
                shared.m_itemType = Backpacks.SlotType;
                shared.m_maxQuality = 1;
                shared.m_armor = 0f;
                shared.m_equipDuration = 1f;
                shared.m_teleportable = true;
                bag.m_itemData.m_shared = shared;
                // Points the drop prefab at the clone, so a dropped item spawns this backpack and
                // not the Ruby.
                bag.m_itemData.m_dropPrefab = clone;

                Assets.ItemPrefabs.Add(clone);
                Assets.RegisterScene(scene, clone);
                Backpacks.Prefabs.Add(clone);
            }
            catch (Exception e)
            {
                // The error is only logged, so the loop in Register goes on to the next tier.
                AdvancedBackpacksPlugin.Log.LogError("Advanced Backpacks item " + prefabName + " failed: " + e);
            }
        }
    }
}
