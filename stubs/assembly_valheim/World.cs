// Stand-in for Valheim's assembly_valheim: not a game class but the host's world boot. It builds
// what the game would have loaded (network, scene with the vanilla prefabs, object database,
// keys, translations, windows and the local player) so example/ and the tests can play.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using ItemType = ItemDrop.ItemData.ItemType;

/// <summary>
/// Builds a complete, playable world in one call, in a fixed order. Boot resets the engine and
/// creates the network, Spanish translations and zone system. It then fills an inactive prefab
/// holder with box-shaped items and pieces, and hands them to an ObjectDB and a ZNetScene that are
/// filled while inactive and switched on afterwards. Last come the GUI and the local player, plus
/// any ZDOs and global keys from a byte array in the layout Save writes. Items must exist before
/// pieces, because Cost finds them by name under the holder, and recipes must come after pieces,
/// because they look up the workbench there. The remaining helpers step engine frames, add peers,
/// place pieces and create or give items against this booted world.
/// </summary>
public static class World
{
    /// <summary>This process's session id and the local player's id.</summary>
    public const long LocalId = 1001;

    /// <summary>Inactive holder of the vanilla prefabs (they never wake).</summary>
    public static GameObject PrefabHolder { get; private set; }

    private static Sprite s_icon;
    private static Shader s_pieceShader;

    /// <summary>A fresh world (everything else destroyed); with <paramref name="save"/>, its ZDOs and keys.</summary>
    public static void Boot(byte[] save = null)
    {
        Engine.Reset();
        s_pieceShader = Shader.Find("Custom/Piece") ?? Shader.Register("Custom/Piece",
            ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color),
            ("_BumpMap", ShaderPropertyType.Texture), ("_Cutoff", ShaderPropertyType.Range),
            ("_EmissionColor", ShaderPropertyType.Color), ("_Glossiness", ShaderPropertyType.Range),
            ("_Metallic", ShaderPropertyType.Range), ("_MetalColor", ShaderPropertyType.Color));
        s_icon = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));

        new GameObject("_ZNet").AddComponent<ZNet>().Init(LocalId);
        new Localization("Spanish");
        foreach (KeyValuePair<string, string> word in Words) Localization.instance.AddWord(word.Key, word.Value);
        ZoneSystem zone = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();

        PrefabHolder = new GameObject("_ValheimPrefabs");
        PrefabHolder.SetActive(false);
        List<GameObject> items = BuildItems();
        List<GameObject> pieces = BuildPieces();

        GameObject dbGo = new GameObject("_ObjectDB");
        dbGo.SetActive(false);
        ObjectDB db = dbGo.AddComponent<ObjectDB>();
        db.m_items.AddRange(items);
        db.m_recipes.AddRange(BuildRecipes(items));
        dbGo.SetActive(true);

        GameObject sceneGo = new GameObject("_ZNetScene");
        sceneGo.SetActive(false);
        ZNetScene scene = sceneGo.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(items);
        scene.m_prefabs.AddRange(pieces);
        sceneGo.SetActive(true);

        BuildGui();

        Player player = new GameObject("Player").AddComponent<Player>();
        player.m_playerID = LocalId;
        player.m_name = player.m_playerName;
        Player.m_localPlayer = player;

        if (save != null)
        {
            var pkg = new ZPackage(save);
            ZDOMan.instance.Load(pkg);
            for (int n = pkg.ReadInt(); n > 0; n--) zone.SetGlobalKey(pkg.ReadString());
        }
        Console.WriteLine("[World] Mundo listo: " + scene.m_prefabs.Count + " prefabs, " + db.m_recipes.Count
                          + " recetas, " + ZDOMan.instance.NrOfObjects() + " objetos.");
    }

    /// <summary>Creates the Game; its Start runs on the next frame.</summary>
    public static Game StartGame() => new GameObject("_Game").AddComponent<Game>();

    public static ZNetPeer AddPeer(long id, Vector3 refPos) => ZNet.instance.AddPeer(id, refPos);
    public static bool RemovePeer(long id) => ZNet.instance.RemovePeer(id);

    public static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++) Engine.Step();
    }

    public static void Advance(float seconds) => Engine.Advance(seconds);

    /// <summary>The world's ZDOs and global keys, for Boot(save).</summary>
    public static byte[] Save()
    {
        var pkg = new ZPackage();
        ZDOMan.instance.Save(pkg);
        List<string> keys = ZoneSystem.instance.GetGlobalKeys();
        pkg.Write(keys.Count);
        foreach (string key in keys) pkg.Write(key);
        return pkg.GetArray();
    }

    /// <summary>Builds a piece as a player would (creator; owner = a peer's session if given).</summary>
    public static GameObject Place(string prefabName, Vector3 position, long creator = LocalId, long owner = 0L)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (!prefab) throw new ArgumentException("Prefab desconocido: " + prefabName);
        GameObject go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        Piece piece = go.GetComponent<Piece>();
        if (piece) piece.SetCreator(creator);
        PrivateArea area = go.GetComponent<PrivateArea>();
        if (area) area.Setup("Jugador " + creator);
        ZNetView nview = go.GetComponent<ZNetView>();
        if (owner != 0L && nview && nview.IsValid()) nview.GetZDO().SetOwner(owner);
        return go;
    }

    /// <summary>A new item of that prefab.</summary>
    public static ItemDrop.ItemData CreateItem(string prefabName, int amount = 1)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        if (!prefab) throw new ArgumentException("Objeto desconocido: " + prefabName);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        return item;
    }

    /// <summary>Adds items to the local player's inventory; returns the added item (null if it did not fit).</summary>
    public static ItemDrop.ItemData GiveItem(string prefabName, int amount = 1)
    {
        ItemDrop.ItemData item = CreateItem(prefabName, amount);
        return Player.m_localPlayer.GetInventory().AddItem(item) ? item : null;
    }

    // ------------------------------------------------------------------ content

    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Mayús",
        ["item_wood"] = "Madera", ["item_finewood"] = "Madera fina", ["item_stone"] = "Piedra",
        ["item_surtlingcore"] = "Núcleo de surtling", ["item_iron"] = "Hierro", ["item_silver"] = "Plata",
        ["item_blackmetal"] = "Metal negro", ["item_frostwood"] = "Madera de escarcha",
        ["item_trophy_bonemass"] = "Trofeo de Bonemass", ["item_trophy_dragonqueen"] = "Trofeo de Moder",
        ["item_trophy_goblinshaman"] = "Trofeo de chamán fulingo", ["item_trophy_draugr"] = "Trofeo de draugr",
        ["item_trophy_jotunwitch"] = "Trofeo de bruja jotun", ["item_cookedmeat"] = "Carne asada",
        ["item_sword_iron"] = "Espada de hierro", ["item_chest_iron"] = "Coraza de hierro",
        ["item_hammer"] = "Martillo", ["item_pickaxe_antler"] = "Pico de asta", ["item_fishingbait"] = "Cebo de pesca",
        ["piece_stonepillar"] = "Columna de piedra", ["piece_stonewall1x1"] = "Muro de piedra 1x1",
        ["piece_table"] = "Mesa", ["piece_woodpole2"] = "Poste de madera",
        ["piece_chestblackmetal"] = "Baúl de metal negro", ["piece_workbench"] = "Banco de trabajo",
        ["piece_chestwood"] = "Baúl", ["piece_chestprivate"] = "Baúl personal",
        ["piece_guardstone"] = "Piedra de guarda", ["tool_cart"] = "Carro", ["piece_chest"] = "Baúl",
        ["piece_container_open"] = "Abrir", ["piece_container_empty"] = "Vacío",
        ["piece_guardstone_active"] = "Activa", ["piece_guardstone_inactive"] = "Inactiva",
        ["piece_guardstone_activate"] = "Activar o desactivar", ["piece_noaccess"] = "No tienes acceso",
        ["msg_cantopen"] = "No puedes abrirlo", ["msg_inuse"] = "Está en uso",
        ["msg_privatezone"] = "Zona protegida", ["msg_missingrequirement"] = "Faltan materiales",
        ["msg_missingstation"] = "Necesitas una estación de trabajo cerca", ["inventory_full"] = "Inventario lleno",
        ["msg_crafted"] = "Fabricaste",
        ["msg_ate"] = "Comiste", ["msg_cantuseitem"] = "No puedes usar eso", ["msg_youdied"] = "Has muerto"
    };

    private static Mesh Box(Vector3 size)
    {
        float x = size.x / 2f, z = size.z / 2f, h = size.y;
        var mesh = new Mesh { name = "box" };
        mesh.vertices = new[]
        {
            new Vector3(-x, 0, -z), new Vector3(x, 0, -z), new Vector3(x, 0, z), new Vector3(-x, 0, z),
            new Vector3(-x, h, -z), new Vector3(x, h, -z), new Vector3(x, h, z), new Vector3(-x, h, z)
        };
        mesh.triangles = new[]
        {
            0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4,
            1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A prefab under the holder: a networked object with a box model and collider.</summary>
    private static GameObject Prefab(string name, Vector3 size, Color color)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(PrefabHolder.transform, false);
        go.AddComponent<ZNetView>();
        GameObject model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = Box(size);
        var material = new Material(s_pieceShader) { name = name + "_mat" };
        material.SetColor("_Color", color);
        model.AddComponent<MeshRenderer>().sharedMaterial = material;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, size.y / 2f, 0f);
        box.size = size;
        return go;
    }

    private static GameObject Item(string name, string token, ItemType type, int maxStack, float food = 0f)
    {
        GameObject go = Prefab(name, new Vector3(0.3f, 0.2f, 0.3f), new Color(0.7f, 0.6f, 0.5f));
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$" + token;
        shared.m_description = "Objeto de Valheim: " + Words[token].ToLowerInvariant() + ".";
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_icons = new[] { s_icon };
        shared.m_food = food;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    private static List<GameObject> BuildItems()
    {
        return new List<GameObject>
        {
            Item("Wood", "item_wood", ItemType.Material, 50),
            Item("FineWood", "item_finewood", ItemType.Material, 50),
            Item("Stone", "item_stone", ItemType.Material, 50),
            Item("SurtlingCore", "item_surtlingcore", ItemType.Material, 20),
            Item("Iron", "item_iron", ItemType.Material, 30),
            Item("Silver", "item_silver", ItemType.Material, 30),
            Item("BlackMetal", "item_blackmetal", ItemType.Material, 30),
            Item("Frostwood", "item_frostwood", ItemType.Material, 50),
            Item("TrophyBonemass", "item_trophy_bonemass", ItemType.Trophy, 20),
            Item("TrophyDragonQueen", "item_trophy_dragonqueen", ItemType.Trophy, 20),
            Item("TrophyGoblinShaman", "item_trophy_goblinshaman", ItemType.Trophy, 20),
            Item("TrophyDraugr", "item_trophy_draugr", ItemType.Trophy, 20),
            Item("TrophyJotunWitch", "item_trophy_jotunwitch", ItemType.Trophy, 20),
            Item("CookedMeat", "item_cookedmeat", ItemType.Consumable, 20, 30f),
            Item("SwordIron", "item_sword_iron", ItemType.OneHandedWeapon, 1),
            Item("ArmorIronChest", "item_chest_iron", ItemType.Chest, 1),
            Item("Hammer", "item_hammer", ItemType.Tool, 1),
            Item("PickaxeAntler", "item_pickaxe_antler", ItemType.Tool, 1),
            Item("FishingBait", "item_fishingbait", ItemType.Material, 100)
        };
    }

    private static Piece.Requirement[] Cost(params (string item, int amount)[] cost)
    {
        return cost.Select(c => new Piece.Requirement
        {
            m_resItem = ObjectDBItem(c.item), m_amount = c.amount, m_amountPerLevel = 0, m_recover = true
        }).ToArray();
    }

    private static ItemDrop ObjectDBItem(string name)
    {
        Transform t = PrefabHolder.transform.Find(name);
        return t ? t.GetComponent<ItemDrop>() : null;
    }

    private static GameObject MakePiece(string name, string token, Vector3 size, Color color, string category,
        WearNTear.MaterialType material, float health, params (string, int)[] cost)
    {
        GameObject go = Prefab(name, size, color);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$" + token;
        piece.m_description = "Pieza de Valheim: " + Words[token].ToLowerInvariant() + ".";
        piece.m_icon = s_icon;
        piece.m_category = category;
        piece.m_resources = Cost(cost);
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_materialType = material;
        wear.m_health = health;
        return go;
    }

    private static Container Chest(GameObject go, string name, int w, int h, Container.PrivacySetting privacy)
    {
        Container container = go.AddComponent<Container>();
        container.m_name = name;
        container.m_width = w;
        container.m_height = h;
        container.m_privacy = privacy;
        return container;
    }

    private static List<GameObject> BuildPieces()
    {
        var stone = new Color(0.55f, 0.55f, 0.55f);
        var wood = new Color(0.55f, 0.4f, 0.25f);
        var pieces = new List<GameObject>
        {
            MakePiece("stone_pillar", "piece_stonepillar", new Vector3(1f, 4f, 1f), stone, "Building",
                WearNTear.MaterialType.Stone, 1500f, ("Stone", 5)),
            MakePiece("stone_wall_1x1", "piece_stonewall1x1", new Vector3(1f, 1f, 0.5f), stone, "Building",
                WearNTear.MaterialType.Stone, 1500f, ("Stone", 6)),
            MakePiece("piece_table", "piece_table", new Vector3(2f, 1f, 1f), wood, "Furniture",
                WearNTear.MaterialType.Wood, 400f, ("Wood", 4)),
            MakePiece("wood_pole2", "piece_woodpole2", new Vector3(0.2f, 2f, 0.2f), wood, "Building",
                WearNTear.MaterialType.Wood, 400f, ("Wood", 1)),
            MakePiece("piece_workbench", "piece_workbench", new Vector3(2f, 1.2f, 1f), wood, "Crafting",
                WearNTear.MaterialType.Wood, 400f, ("Wood", 10)),
            MakePiece("piece_chest_wood", "piece_chestwood", new Vector3(1.2f, 0.8f, 0.7f), wood, "Furniture",
                WearNTear.MaterialType.Wood, 400f, ("Wood", 10)),
            MakePiece("piece_chest_private", "piece_chestprivate", new Vector3(1f, 0.8f, 0.6f), wood, "Furniture",
                WearNTear.MaterialType.Wood, 400f, ("FineWood", 10), ("Iron", 2)),
            MakePiece("piece_chest_blackmetal", "piece_chestblackmetal", new Vector3(1.6f, 1f, 0.9f), stone, "Furniture",
                WearNTear.MaterialType.Iron, 1000f, ("BlackMetal", 6), ("FineWood", 10)),
            MakePiece("guard_stone", "piece_guardstone", new Vector3(0.8f, 1.6f, 0.8f), stone, "Misc",
                WearNTear.MaterialType.Stone, 1000f, ("FineWood", 5), ("SurtlingCore", 1)),
            MakePiece("Cart", "tool_cart", new Vector3(1.6f, 1.2f, 2.4f), wood, "Misc",
                WearNTear.MaterialType.Wood, 500f, ("Wood", 20), ("Iron", 5))
        };
        GameObject bench = pieces[4];
        CraftingStation station = bench.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        station.m_areaMarker = AreaMarker(bench.transform, station.m_rangeBuild);
        foreach (GameObject go in pieces.Skip(5)) go.GetComponent<Piece>().m_craftingStation = station;

        Chest(pieces[5], "$piece_chestwood", 5, 2, Container.PrivacySetting.Public);
        Chest(pieces[6], "$piece_chestprivate", 5, 2, Container.PrivacySetting.Private);
        Chest(pieces[7], "$piece_chestblackmetal", 6, 4, Container.PrivacySetting.Public);
        pieces[8].AddComponent<PrivateArea>().m_radius = 32f;
        pieces[9].AddComponent<Vagon>();
        Chest(pieces[9], "$tool_cart", 6, 3, Container.PrivacySetting.Public);

        GameObject tableGo = new GameObject("_HammerPieceTable");
        tableGo.transform.SetParent(PrefabHolder.transform, false);
        PieceTable table = tableGo.AddComponent<PieceTable>();
        table.m_pieces.AddRange(pieces);
        ObjectDBItem("Hammer").m_itemData.m_shared.m_buildPieces = table;
        // Not a networked object, but the scene is where Jötunn's GetPrefab looks for it.
        return pieces.Append(tableGo).ToList();
    }

    /// <summary>The workbench's range circle: an inactive child with a CircleProjector.</summary>
    private static GameObject AreaMarker(Transform parent, float radius)
    {
        GameObject segment = new GameObject("circle_segment");
        segment.transform.SetParent(PrefabHolder.transform, false);
        segment.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(0.5f, 0.05f, 0.1f));
        var material = new Material(Shader.Find("Sprites/Default")) { name = "circle_segment_mat" };
        segment.AddComponent<MeshRenderer>().sharedMaterial = material;

        GameObject marker = new GameObject("AreaMarker");
        marker.transform.SetParent(parent, false);
        CircleProjector projector = marker.AddComponent<CircleProjector>();
        projector.m_radius = radius;
        projector.m_nrOfSegments = 80;
        projector.m_prefab = segment;
        projector.CreateSegments();
        marker.SetActive(false);
        return marker;
    }

    private static List<Recipe> BuildRecipes(List<GameObject> items)
    {
        CraftingStation bench = PrefabHolder.transform.Find("piece_workbench")?.GetComponent<CraftingStation>();
        Recipe Make(string item, CraftingStation station, params (string, int)[] cost)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item;
            recipe.m_item = items.First(i => i.name == item).GetComponent<ItemDrop>();
            recipe.m_craftingStation = station;
            recipe.m_resources = Cost(cost);
            return recipe;
        }
        return new List<Recipe>
        {
            Make("Hammer", null, ("Wood", 3), ("Stone", 2)),
            Make("PickaxeAntler", bench, ("Wood", 10)),
            Make("SwordIron", bench, ("Wood", 2), ("Iron", 20)),
            Make("ArmorIronChest", bench, ("Iron", 20))
        };
    }

    private static void BuildGui()
    {
        GameObject root = new GameObject("_GUI", typeof(RectTransform));
        root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        ((RectTransform)root.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        root.AddComponent<MessageHud>();

        GameObject guiGo = new GameObject("InventoryGui", typeof(RectTransform));
        guiGo.transform.SetParent(root.transform, false);
        RectTransform guiRt = (RectTransform)guiGo.transform;
        guiRt.anchorMin = Vector2.zero;
        guiRt.anchorMax = Vector2.one;
        guiRt.sizeDelta = Vector2.zero;

        RectTransform container = (RectTransform)new GameObject("Player", typeof(RectTransform)).transform;
        container.SetParent(guiRt, false);
        container.anchorMin = container.anchorMax = new Vector2(0.5f, 0.5f);
        container.pivot = new Vector2(0.5f, 0.5f);
        container.sizeDelta = new Vector2(590f, 340f);
        container.anchoredPosition = new Vector2(0f, -120f);
        InventoryGrid playerGrid = new GameObject("PlayerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        playerGrid.transform.SetParent(container, false);
        InventoryGrid containerGrid = new GameObject("ContainerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        containerGrid.transform.SetParent(container, false);

        Transform split = new GameObject("SplitDialog", typeof(RectTransform)).transform;
        split.SetParent(guiRt, false);
        split.gameObject.SetActive(false);

        InventoryGui gui = guiGo.AddComponent<InventoryGui>();
        gui.m_container = container;
        gui.m_playerGrid = playerGrid;
        gui.m_containerGrid = containerGrid;
        gui.m_splitDialog = split;
        container.gameObject.SetActive(false);
    }
}
