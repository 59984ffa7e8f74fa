/*
 * Builds the mod's runtime assets from embedded resources and registers its prefabs with the game.
 * Every texture, sprite, mesh and material made here goes into Owned, and item prefabs go into
 * ItemPrefabs, so Release can destroy them and pull the items out of ObjectDB.m_items in one pass.
 * CreateStorage calls Release first and then makes an inactive holder under the scene, so each
 * scene load starts from empty lists. RegisterScene writes into ZNetScene's hash-keyed prefab
 * table through reflection. RegisterItems adds the recorded prefabs to ObjectDB and rebuilds its
 * lookups only when something was actually added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AdvancedBackpacks
{
    internal static class Assets
    {
        /// <summary>
        /// Holder object: anything parented here stays inactive in the hierarchy while the holder
        /// is inactive.
        /// </summary>
        internal static GameObject Storage;
        internal static readonly List<GameObject> ItemPrefabs = new List<GameObject>();
        /// <summary>
        /// Release destroys every object added here, so created Unity objects must be added to
        /// avoid outliving a scene reload.
        /// </summary>
        internal static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();

        internal static void CreateStorage(ZNetScene scene)
        {
            Release();
            Storage = new GameObject("Advanced Backpacks storage");
            // Deactivated before parenting, so objects later placed under it do not run their
            // components in the scene.
            Storage.SetActive(false);
            Storage.transform.SetParent(scene.transform, false);
        }

        internal static void Release()
        {
            if (ItemPrefabs.Count > 0 && ObjectDB.instance != null && ObjectDB.instance.m_items != null)
            {
                // Also drops null entries; Unity's == null is true for destroyed prefabs, which
                // would otherwise linger in the list.
                ObjectDB.instance.m_items.RemoveAll(delegate (GameObject i) { return i == null || ItemPrefabs.Contains(i); });
            }
            ItemPrefabs.Clear();
            foreach (UnityEngine.Object o in Owned) if (o != null) UnityEngine.Object.Destroy(o);
            Owned.Clear();
            if (Storage != null) UnityEngine.Object.Destroy(Storage);
            Storage = null;
        }

        internal static void RegisterScene(ZNetScene scene, GameObject prefab)
        {
            // The private dictionary is keyed by the stable hash of the prefab name, computed the
            // same way on the next line.
            Dictionary<int, GameObject> named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            int hash = prefab.name.GetStableHashCode();
            // A second prefab with the same name, or the same hash, throws rather than overwriting
            // the existing entry.
            if (named.ContainsKey(hash)) throw new InvalidOperationException("Prefab name collision: " + prefab.name);
            named.Add(hash, prefab);
            scene.m_prefabs.Add(prefab);
        }

        internal static GameObject Need(ZNetScene scene, string name)
        {
            // Throws instead of returning null, so a missing dependency fails here rather than
            // later at first use.
            return scene.GetPrefab(name) ?? throw new InvalidOperationException("Prefab missing: " + name);
        }

        internal static void RegisterItems(ObjectDB db)
        {
            // Does nothing before an ObjectDB with an item list exists or before any prefab was
            // recorded.
            if (db == null || db.m_items == null || ItemPrefabs.Count == 0) return;
            bool changed = false;
            foreach (GameObject p in ItemPrefabs)
            {
                if (p != null && !db.m_items.Contains(p)) { db.m_items.Add(p); changed = true; }
            }
            // Skips the rebuild when every prefab was already present, for example on a repeated
            // call.
            if (!changed) return;
            try
            {
                // Private method invoked by reflection. A failure is only logged, and the items
                // added above stay in m_items.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
            }
            catch (Exception e)
            {
                AdvancedBackpacksPlugin.Log.LogError("ObjectDB.UpdateRegisters failed: " + e);
            }
        }

        internal static Stream Resource(string name)
        {
            // Names are prefixed, so Resource("x.png") looks up "advancedbackpacks.x.png".
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("advancedbackpacks." + name)
                ?? throw new FileNotFoundException("Embedded resource missing: " + name);
        }

        private static byte[] Bytes(string resource)
        {
            using (Stream s = Resource(resource))
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        internal static Texture2D LoadTexture(string resource)
        {
            // LoadImage replaces the 2x2 size with the decoded image's dimensions. The true
            // argument requests mipmaps.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(t, Bytes(resource))) throw new InvalidDataException(resource);
            t.name = "AB " + resource; t.wrapMode = TextureWrapMode.Clamp;
            Owned.Add(t);
            return t;
        }

        internal static Sprite LoadIcon(string resource)
        {
            // No mipmaps here, since the texture only backs an icon sprite.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(t, Bytes(resource))) throw new InvalidDataException(resource);
            t.name = "AB " + resource;
            Owned.Add(t);
            // The sprite covers the whole texture with its pivot at the centre. Both the texture
            // and the sprite are tracked for Release.
            Sprite s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
            Owned.Add(s);
            return s;
        }

        internal static void ReadMeshes(string resource, out Mesh visual, out Mesh collision)
        {
            using (BinaryReader reader = new BinaryReader(Resource(resource)))
            {
                // The first eight bytes must equal the expected ASCII tag, otherwise the resource
                // is rejected.
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "COAHS100")
                    throw new InvalidDataException(resource + ": bad header");
                // After the four counts, the file holds visual positions, normals, UVs, indices,
                // collider positions and collider indices. The read calls below must follow
                // exactly that order.
                int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32(), colliderVertexCount = reader.ReadInt32(), colliderIndexCount = reader.ReadInt32();
                Func<int, Vector3[]> v3 = delegate (int count) {
                    Vector3[] a = new Vector3[count];
                    for (int i = 0; i < count; i++) a[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    return a;
                };
                Func<int, int[]> tri = delegate (int count) {
                    int[] a = new int[count];
                    for (int i = 0; i < count; i++) a[i] = reader.ReadInt32();
                    return a;
                };
                // The two v3 calls consume positions first and normals second.
                Vector3[] ver = v3(vertexCount), nor = v3(vertexCount);
                Vector2[] uv = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++) uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                visual = new Mesh();
                visual.name = "AB " + resource;
                // The default 16-bit index format can address only 65535 vertices. With 70000
                // vertices, for example, it switches to 32-bit. This must be set before triangles
                // are assigned.
                if (vertexCount > 65000) visual.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // Triangles are assigned last because Unity checks indices against the vertex
                // count already set.
                visual.vertices = ver; visual.normals = nor; visual.uv = uv; visual.triangles = tri(indexCount);
                visual.RecalculateBounds(); visual.RecalculateTangents();
                collision = new Mesh();
                collision.name = "AB " + resource + " collider";
                // The file supplies only positions and indices for the collider, so normals are
                // recalculated afterwards.
                collision.vertices = v3(colliderVertexCount); collision.triangles = tri(colliderIndexCount);
                collision.RecalculateBounds(); collision.RecalculateNormals();
                Owned.Add(visual); Owned.Add(collision);
            }
        }

        private static void SetTexture(Material m, string name, Texture t) { if (m.HasProperty(name)) m.SetTexture(name, t); }
        private static void SetFloat(Material m, string name, float v) { if (m.HasProperty(name)) m.SetFloat(name, v); }

        internal static Material Surface(string colour, string normal, string glow, float glowStrength)
        {
            ZNetScene scene = ZNetScene.instance;
            // The golem is optional and may be null, while the Jotun prefab is required.
            GameObject golem = scene.GetPrefab("StoneGolem");
            GameObject jotun = Need(scene, "JotunWarrior");
            // Source material is chosen in this order: the Jotun renderer named "bodymale", then
            // any Jotun renderer, then any golem renderer, and finally a built-in shader.
            Material source = jotun.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(delegate (SkinnedMeshRenderer r) { return r.name == "bodymale"; })
                .Select(delegate (SkinnedMeshRenderer r) { return r.sharedMaterial; })
                .FirstOrDefault(delegate (Material m) { return m != null; });
            if (source == null)
                source = jotun.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(delegate (SkinnedMeshRenderer r) { return r.sharedMaterial; })
                    .FirstOrDefault(delegate (Material m) { return m != null; });
            if (source == null && golem != null)
                source = golem.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(delegate (SkinnedMeshRenderer r) { return r.sharedMaterial; })
                    .FirstOrDefault(delegate (Material m) { return m != null; });
            // Copying the material keeps the edits below off the game's shared material.
            Material material = source != null ? new Material(source) : new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse"));
            material.name = "AB " + colour;
            Owned.Add(material);

            Texture2D albedo = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(albedo, Bytes(colour))) throw new InvalidDataException(colour);
            albedo.name = "AB " + colour; albedo.wrapMode = TextureWrapMode.Clamp; albedo.filterMode = FilterMode.Bilinear; albedo.anisoLevel = 4;
            try
            {
                // Apply(false, true) drops the CPU-side copy. If either step throws, the texture
                // stays uncompressed and only a warning is logged.
                albedo.Compress(false);
                albedo.Apply(false, true);
            }
            catch (Exception e)
            {
                AdvancedBackpacksPlugin.Log.LogWarning("Texture compression skipped for " + colour + ": " + e.Message);
            }
            Owned.Add(albedo);

            // The final true loads the data as linear, because normal maps store directions rather
            // than colours.
            Texture2D bump = new Texture2D(2, 2, TextureFormat.RGBA32, true, true);
            if (!ImageConversion.LoadImage(bump, Bytes(normal))) throw new InvalidDataException(normal);
            bump.name = "AB " + normal; bump.wrapMode = TextureWrapMode.Clamp; bump.anisoLevel = 4;
            Owned.Add(bump);

            material.mainTexture = albedo; material.color = Color.white;

            // The normal map is used only when the shader has a _BumpMap slot.
            if (material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", bump);
                SetFloat(material, "_BumpScale", 1f);
                material.EnableKeyword("_NORMALMAP");
            }
            // Clears metallic, emission and tint settings inherited from the copied source and
            // sets a low gloss of 0.06.
            SetTexture(material, "_MetallicGlossMap", null);
            SetTexture(material, "_EmissionMap", null);
            material.DisableKeyword("_METALLICGLOSSMAP");
            material.DisableKeyword("_EMISSION");
            SetFloat(material, "_Metallic", 0f);
            SetFloat(material, "_MetalGloss", 0f);
            SetFloat(material, "_Glossiness", 0.06f);
            SetFloat(material, "_GlossMapScale", 0.06f);
            SetFloat(material, "_UseGlossmap", 0f);
            SetFloat(material, "_Hue", 0f);
            SetFloat(material, "_Saturation", 0f);
            SetFloat(material, "_Value", 0f);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            // Glow applies only when a glow resource is named and the shader supports emission. A
            // glowStrength of 2 gives an emission colour of (2, 2, 2, 1).
            if (glow != null && material.HasProperty("_EmissionMap") && material.HasProperty("_EmissionColor"))
            {
                material.SetTexture("_EmissionMap", LoadTexture(glow));
                material.SetColor("_EmissionColor", new Color(glowStrength, glowStrength, glowStrength, 1f));
                material.EnableKeyword("_EMISSION");
            }
            return material;
        }
    }
}
