// Stand-in for a game session and its content: the prefabs the mod looks up (items with their
// icons, the Jotun and the golem with their materials, the workbench, a GUI sound), an ObjectDB
// and a ZNetScene that wake with them, the inventory GUI, a camera and the local player.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public static class Session
{
    // prefab: weight, stack size, item type
    private static readonly string[] ItemTable =
    {
        "Ruby:0.1:20:1", "LeatherScraps:0.5:50:1", "DeerHide:1:50:1", "Thistle:0.1:50:1", "Dandelion:0.1:50:1",
        "Guck:1:50:1", "Obsidian:2:50:1", "GreydwarfEye:0.1:100:1", "FineWood:2:50:1", "SurtlingCore:1:50:1",
        "Wood:2:50:1", "YggdrasilWood:2:50:1", "Resin:0.3:100:1", "ElderBark:2:50:1", "CeramicPlate:2:50:1",
        "IronNails:0.5:100:1", "BronzeNails:0.5:100:1", "BeltStrength:1:1:18",
    };

    /// <summary>
    /// Wakes ObjectDB and ZNetScene with the content, less the prefabs named, then builds the
    /// inventory GUI and spawns the local player.
    /// </summary>
    public static Player Start(params string[] leaveOut)
    {
        var holder = new GameObject("prefabs");
        holder.SetActive(false);
        var items = new List<GameObject>();
        foreach (string[] row in ItemTable.Select(r => r.Split(':')))
        {
            GameObject go = Prefab(holder, row[0]);
            ItemDrop.ItemData data = go.AddComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = "$item_" + row[0].ToLowerInvariant();
            data.m_shared.m_weight = float.Parse(row[1], CultureInfo.InvariantCulture);
            data.m_shared.m_maxStackSize = int.Parse(row[2]);
            data.m_shared.m_itemType = (ItemDrop.ItemData.ItemType)int.Parse(row[3]);
            data.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f)) };
            data.m_shared.m_icons[0].name = row[0];
            data.m_dropPrefab = go;
            items.Add(go);
        }
        GameObject ruby = items[0];
        ruby.AddComponent<MeshFilter>();
        ruby.AddComponent<MeshRenderer>();
        ruby.AddComponent<BoxCollider>();

        // Unity's Shader has no public constructor, and a real shader is looked up, for example
        // with Shader.Find. Here the stub's Shader is built directly from a name and a list of
        // property names.
        var shader = new Shader("Custom/Creature", "_MainTex", "_Color", "_BumpMap", "_BumpScale", "_EmissionMap", "_EmissionColor", "_Glossiness", "_Metallic");
        var others = new List<GameObject>();
        foreach (string creature in new[] { "JotunWarrior", "StoneGolem" })
        {
            GameObject go = Prefab(holder, creature);
            var body = new GameObject(creature == "JotunWarrior" ? "bodymale" : "body");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(shader) { name = creature };
            others.Add(go);
        }
        GameObject bench = Prefab(holder, "piece_workbench");
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        others.Add(bench);
        others.Add(Prefab(holder, "sfx_gui_button"));

        var db = new GameObject("ObjectDB");
        db.SetActive(false);
        db.AddComponent<ObjectDB>().m_items.AddRange(items.Where(i => !leaveOut.Contains(i.name)));
        db.SetActive(true);
        var scene = new GameObject("ZNetScene");
        scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs.AddRange(items.Concat(others).Where(i => !leaveOut.Contains(i.name)));
        scene.SetActive(true);

        new GameObject("Main Camera").AddComponent<Camera>();
        BuildGui();
        return SpawnPlayer();
    }

    /// <summary>A new local player with an empty inventory of 8 by 4.</summary>
    public static Player SpawnPlayer()
    {
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        return Player.m_localPlayer;
    }

    private static GameObject Prefab(GameObject holder, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        return go;
    }

    private static RectTransform Panel(Transform parent, string name, Vector2 position, Vector2 size)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        return rt;
    }

    // The player panel above the container panel, each with a skin and a grid.
    private static void BuildGui()
    {
        var canvas = new GameObject("GUI", typeof(RectTransform));
        canvas.SetActive(false);
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920, 1080);
        InventoryGui gui = canvas.AddComponent<InventoryGui>();
        gui.m_player = Panel(canvas.transform, "Player", new Vector2(-300, 200), new Vector2(600, 340));
        gui.m_container = Panel(canvas.transform, "Container", new Vector2(-300, -200), new Vector2(600, 300));
        var skin = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        skin.name = "panel";
        foreach (RectTransform panel in new[] { gui.m_player, gui.m_container })
        {
            Image bkg = Panel(panel, "Bkg", Vector2.zero, panel.sizeDelta).gameObject.AddComponent<Image>();
            bkg.sprite = skin;
            bkg.type = Image.Type.Sliced;
            InventoryGrid grid = Panel(panel, "Grid", new Vector2(0, -10), new Vector2(560, 280)).gameObject.AddComponent<InventoryGrid>();
            grid.m_gridRoot = Panel(grid.transform, "Root", Vector2.zero, new Vector2(560, 280));
            if (panel == gui.m_player) gui.m_playerGrid = grid; else gui.ContainerGrid = grid;
        }
        canvas.SetActive(true);
    }
}
