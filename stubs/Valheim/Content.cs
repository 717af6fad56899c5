// Stand-in only (GameContent): the game's vanilla item, piece and player prefabs that the plug-in names, built in code like Unity assets.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static class GameContent
{
    // The inactive root of every prefab, so nothing on a prefab wakes up.
    public static GameObject Holder;
    public static readonly List<GameObject> Items = new List<GameObject>();
    // Network prefabs: the pieces and the sap root.
    public static readonly List<GameObject> NetPrefabs = new List<GameObject>();
    public static GameObject PlayerPrefab;
    public static PieceTable HammerTable;

    public const string RootPrefabName = "YggaShoot_small1";

    public static void Build()
    {
        Clear();
        Holder = new GameObject("_GameContent");
        Holder.SetActive(false);
        Object.DontDestroyOnLoad(Holder);

        GameObject tableObject = Child(Holder.transform, "_HammerPieceTable", Vector3.zero);
        HammerTable = tableObject.AddComponent<PieceTable>();
        HammerTable.m_categories.AddRange(new[] { Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting, Piece.PieceCategory.BuildingWorkbench, Piece.PieceCategory.Furniture });
        HammerTable.m_categoryLabels.AddRange(new[] { "Misc", "Crafting", "Building", "Furniture" });

        ItemDrop hammer = Item("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1, new Color(0.45f, 0.3f, 0.15f));
        hammer.m_itemData.m_shared.m_buildPieces = HammerTable;
        hammer.m_itemData.m_shared.m_description = "Builds and removes pieces.";
        Model(hammer.transform, new Vector3(0.1f, 0.6f, 0.1f), Vector3.up * 0.3f, new Color(0.45f, 0.3f, 0.15f));

        ItemDrop wood = Item("Wood", "Wood", ItemDrop.ItemData.ItemType.Material, 50, new Color(0.55f, 0.38f, 0.2f));
        ItemDrop stone = Item("Stone", "Stone", ItemDrop.ItemData.ItemType.Material, 50, new Color(0.5f, 0.5f, 0.5f));
        Item("Bronze", "Bronze", ItemDrop.ItemData.ItemType.Material, 30, new Color(0.7f, 0.45f, 0.2f));
        ItemDrop coal = Item("Coal", "Coal", ItemDrop.ItemData.ItemType.Material, 50, new Color(0.12f, 0.12f, 0.12f));
        ItemDrop copperOre = Item("CopperOre", "Copper ore", ItemDrop.ItemData.ItemType.Material, 30, new Color(0.6f, 0.35f, 0.25f));
        ItemDrop copper = Item("Copper", "Copper", ItemDrop.ItemData.ItemType.Material, 30, new Color(0.85f, 0.5f, 0.3f));
        ItemDrop tinOre = Item("TinOre", "Tin ore", ItemDrop.ItemData.ItemType.Material, 30, new Color(0.55f, 0.55f, 0.6f));
        ItemDrop tin = Item("Tin", "Tin", ItemDrop.ItemData.ItemType.Material, 30, new Color(0.8f, 0.8f, 0.85f));
        ItemDrop ironScrap = Item("IronScrap", "Scrap iron", ItemDrop.ItemData.ItemType.Material, 30, new Color(0.4f, 0.3f, 0.3f));
        ItemDrop iron = Item("Iron", "Iron", ItemDrop.ItemData.ItemType.Material, 30, new Color(0.6f, 0.6f, 0.65f));
        Item("Resin", "Resin", ItemDrop.ItemData.ItemType.Material, 50, new Color(0.8f, 0.55f, 0.1f));
        ItemDrop honey = Item("Honey", "Honey", ItemDrop.ItemData.ItemType.Consumable, 50, new Color(0.95f, 0.75f, 0.2f));
        honey.m_itemData.m_shared.m_food = 8f;
        ItemDrop sap = Item("Sap", "Sap", ItemDrop.ItemData.ItemType.Material, 50, new Color(0.5f, 0.7f, 0.9f));
        Item("Torch", "Torch", ItemDrop.ItemData.ItemType.Torch, 1, new Color(1f, 0.5f, 0.1f));
        ItemDrop tissue = Item("Softtissue", "Soft tissue", ItemDrop.ItemData.ItemType.Material, 50, new Color(0.85f, 0.6f, 0.7f));
        ItemDrop eitr = Item("Eitr", "Refined eitr", ItemDrop.ItemData.ItemType.Material, 50, new Color(0.3f, 0.5f, 1f));
        ItemDrop flax = Item("Flax", "Flax", ItemDrop.ItemData.ItemType.Material, 50, new Color(0.75f, 0.7f, 0.4f));
        ItemDrop thread = Item("LinenThread", "Linen thread", ItemDrop.ItemData.ItemType.Material, 50, new Color(0.9f, 0.9f, 0.8f));
        ItemDrop barley = Item("Barley", "Barley", ItemDrop.ItemData.ItemType.Material, 50, new Color(0.85f, 0.75f, 0.4f));
        ItemDrop flour = Item("BarleyFlour", "Barley flour", ItemDrop.ItemData.ItemType.Material, 20, new Color(0.95f, 0.92f, 0.85f));
        ItemDrop ice = Item("Ice", "Ice", ItemDrop.ItemData.ItemType.Material, 50, new Color(0.75f, 0.9f, 1f));
        ItemDrop shard = Item("IceShard", "Ice shard", ItemDrop.ItemData.ItemType.Material, 50, new Color(0.6f, 0.85f, 1f));
        ItemDrop feathers = Item("Feathers", "Feathers", ItemDrop.ItemData.ItemType.Material, 50, new Color(0.95f, 0.95f, 0.95f));

        // Building pieces.
        GameObject floor = PieceObject("wood_floor", "Wood floor", new Vector3(2f, 0.5f, 2f), Piece.PieceCategory.BuildingWorkbench, new Color(0.55f, 0.38f, 0.2f), Cost(wood, 2));
        GameObject chest = PieceObject("piece_chest_wood", "Chest", new Vector3(1.2f, 0.8f, 0.7f), Piece.PieceCategory.Furniture, new Color(0.5f, 0.33f, 0.18f), Cost(wood, 10));
        Container box = chest.AddComponent<Container>();
        box.m_name = "Chest";
        box.m_width = 5;
        box.m_height = 2;
        GameObject bench = PieceObject("piece_workbench", "Workbench", new Vector3(2f, 1f, 1f), Piece.PieceCategory.Crafting, new Color(0.6f, 0.42f, 0.25f), Cost(wood, 10));
        CraftingStation station = bench.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        station.m_icon = bench.GetComponent<Piece>().m_icon;

        // Machines: ore switch, fuel switch and output point sit on the body's faces.
        Smelter smelter = Machine("smelter", "Smelter", new Vector3(1.5f, 2f, 1.5f), coal, 20, 2, 30f, Cost(stone, 20),
            new Vector3(0.3f, 1.5f, 0.78f), new Vector3(-0.3f, 0.5f, 0.78f), new Vector3(0.9f, 0.3f, 0f), new Vector3(0.78f, 0.4f, 0f));
        Convert(smelter, copperOre, copper);
        Convert(smelter, tinOre, tin);

        Smelter blast = Machine("blastfurnace", "Blast furnace", new Vector3(2f, 2.5f, 2f), coal, 20, 2, 30f, Cost(stone, 20),
            new Vector3(0.4f, 1.8f, 1.03f), new Vector3(-0.4f, 0.6f, 1.03f), new Vector3(1.15f, 0.3f, 0f), new Vector3(1.03f, 0.5f, 0f));
        Convert(blast, ironScrap, iron);

        Smelter kiln = Machine("charcoal_kiln", "Charcoal kiln", new Vector3(2f, 2f, 2f), null, 0, 0, 30f, Cost(stone, 20),
            new Vector3(0f, 1f, 1.03f), null, new Vector3(0.3f, 0.8f, 1.1f), null);
        kiln.m_maxOre = 25;
        Convert(kiln, wood, coal);

        Smelter refinery = Machine("eitrrefinery", "Eitr refinery", new Vector3(2f, 2.5f, 2f), sap, 20, 1, 40f, Cost(stone, 20),
            new Vector3(0.4f, 2.53f, 0.4f), new Vector3(-0.4f, 0.8f, 1.03f), new Vector3(0.6f, 0.4f, 1.1f), null);
        Convert(refinery, tissue, eitr);

        Smelter wheel = Machine("piece_spinningwheel", "Spinning wheel", new Vector3(1f, 1.5f, 1.5f), null, 0, 0, 30f, Cost(wood, 10),
            new Vector3(0f, 1.53f, 0.3f), null, new Vector3(0.6f, 0.5f, 0f), new Vector3(0.53f, 0.5f, 0f));
        wheel.m_maxOre = 40;
        Convert(wheel, flax, thread);

        Smelter frost = Machine("piece_FrostKiln", "Frigid kiln", new Vector3(2f, 2f, 2f), ice, 20, 1, 30f, Cost(stone, 20),
            null, new Vector3(0f, 0.8f, 1.03f), new Vector3(0.3f, 0.6f, 1.1f), null);
        Convert(frost, null, shard);

        Smelter mill = Machine("windmill", "Windmill", new Vector3(3f, 5f, 3f), null, 0, 0, 30f, Cost(wood, 20),
            new Vector3(0f, 1f, -1.53f), null, new Vector3(0f, 1f, 1.6f), null);
        mill.m_maxOre = 50;
        mill.m_windmill = mill.gameObject.AddComponent<Windmill>();
        Convert(mill, barley, flour);

        // Producers.
        GameObject hive = PieceObject("piece_beehive", "Beehive", new Vector3(1f, 1.5f, 1f), Piece.PieceCategory.Misc, new Color(0.8f, 0.6f, 0.2f), Cost(wood, 10));
        Beehive bees = hive.AddComponent<Beehive>();
        bees.m_name = "Beehive";
        bees.m_honeyItem = honey;
        bees.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
        bees.m_spawnPoint = Child(hive.transform, "spawnpoint", new Vector3(0f, 0.5f, 0.6f)).transform;

        GameObject nest = PieceObject("piece_birdnest", "Bird nest", new Vector3(1f, 0.6f, 1f), Piece.PieceCategory.Misc, new Color(0.6f, 0.5f, 0.35f), Cost(wood, 10));
        Beehive birds = nest.AddComponent<Beehive>();
        birds.m_name = "Bird nest";
        birds.m_honeyItem = feathers;
        birds.m_maxHoney = 10;
        birds.m_biome = (Heightmap.Biome)(-1);
        birds.m_spawnPoint = Child(nest.transform, "spawnpoint", new Vector3(0.4f, 0.3f, 0.1f)).transform;

        GameObject collector = PieceObject("piece_sapcollector", "Sap extractor", new Vector3(0.6f, 1f, 0.6f), Piece.PieceCategory.Misc, new Color(0.4f, 0.45f, 0.5f), Cost(wood, 5));
        SapCollector extractor = collector.AddComponent<SapCollector>();
        extractor.m_name = "Sap extractor";
        extractor.m_spawnItem = sap;
        extractor.m_spawnPoint = Child(collector.transform, "spawnpoint", new Vector3(0f, 0.4f, 0.35f)).transform;

        GameObject root = Child(Holder.transform, RootPrefabName, Vector3.zero);
        root.layer = LayerMask.NameToLayer("static_solid");
        ZNetView rootView = root.AddComponent<ZNetView>();
        rootView.m_persistent = true;
        root.AddComponent<ResourceRoot>();
        BoxCollider rootCollider = root.AddComponent<BoxCollider>();
        rootCollider.size = new Vector3(1f, 3f, 1f);
        rootCollider.center = new Vector3(0f, 1.5f, 0f);
        Model(root.transform, new Vector3(1f, 3f, 1f), new Vector3(0f, 1.5f, 0f), new Color(0.35f, 0.3f, 0.2f));
        NetPrefabs.Add(root);

        // The hammer's table gets only the pieces built above, in the order they were added; the
        // game's hammer lists far more pieces.
        foreach (GameObject piece in new List<GameObject>(NetPrefabs))
        {
            if (piece.GetComponent<Piece>() != null)
            {
                HammerTable.m_pieces.Add(piece);
            }
        }

        // The player: a capsule on the character layer with its eye at 1.6 m.
        PlayerPrefab = Child(Holder.transform, "Player", Vector3.zero);
        PlayerPrefab.layer = LayerMask.NameToLayer("character");
        PlayerPrefab.AddComponent<ZNetView>();
        Player player = PlayerPrefab.AddComponent<Player>();
        player.m_name = "Player";
        player.m_eye = Child(PlayerPrefab.transform, "EyePos", new Vector3(0f, 1.6f, 0f)).transform;
        CapsuleCollider body = PlayerPrefab.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        NetPrefabs.Add(PlayerPrefab);
    }

    public static void Clear()
    {
        Items.Clear();
        NetPrefabs.Clear();
        PlayerPrefab = null;
        HammerTable = null;
        Holder = null;
    }

    private static GameObject Child(Transform parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    // A plain square icon of one colour with a darker rim.
    public static Sprite Icon(string name, Color color)
    {
        const int size = 64;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        Color rim = new Color(color.r * 0.6f, color.g * 0.6f, color.b * 0.6f, 1f);
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                bool edge = x < 4 || y < 4 || x >= size - 4 || y >= size - 4;
                pixels[y * size + x] = edge ? rim : color;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        texture.name = name;
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    // A box-shaped model child: a cube mesh scaled to the size.
    private static GameObject Model(Transform parent, Vector3 size, Vector3 center, Color color)
    {
        GameObject model = Child(parent, "model", center);
        model.layer = parent.gameObject.layer;
        model.transform.localScale = size;
        model.AddComponent<MeshFilter>().sharedMesh = Primitives.Make(PrimitiveType.Cube);
        Material material = new Material(Shader.Find("Standard"));
        material.color = color;
        model.AddComponent<MeshRenderer>().sharedMaterial = material;
        return model;
    }

    /// <summary>
    /// Unlike the game's item prefabs, these get no ZNetView and no collider and are kept in Items
    /// rather than NetPrefabs; only the hammer is given a model.
    /// </summary>
    private static ItemDrop Item(string prefabName, string displayName, ItemDrop.ItemData.ItemType type, int maxStack, Color color)
    {
        GameObject go = Child(Holder.transform, prefabName, Vector3.zero);
        go.layer = LayerMask.NameToLayer("item");
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = displayName;
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_icons = new[] { Icon(prefabName, color) };
        drop.m_itemData.m_dropPrefab = go;
        Items.Add(go);
        return drop;
    }

    private static Piece.Requirement[] Cost(ItemDrop item, int amount)
    {
        return new[] { new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true } };
    }

    // A piece: ZNetView, Piece and WearNTear on a body with a box collider and a cube model, pivot at the bottom.
    private static GameObject PieceObject(string prefabName, string displayName, Vector3 size, Piece.PieceCategory category, Color color, Piece.Requirement[] cost)
    {
        GameObject go = Child(Holder.transform, prefabName, Vector3.zero);
        go.layer = LayerMask.NameToLayer("piece");
        ZNetView view = go.AddComponent<ZNetView>();
        view.m_persistent = true;
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = displayName;
        piece.m_description = displayName;
        piece.m_category = category;
        piece.m_icon = Icon(prefabName, color);
        piece.m_resources = cost;
        go.AddComponent<WearNTear>();
        BoxCollider collider = go.AddComponent<BoxCollider>();
        collider.size = size;
        collider.center = new Vector3(0f, size.y / 2f, 0f);
        Model(go.transform, size, new Vector3(0f, size.y / 2f, 0f), color);
        NetPrefabs.Add(go);
        return go;
    }

    private static Switch MakeSwitch(Transform parent, string name, string label, Vector3 position)
    {
        GameObject go = Child(parent, name, position);
        go.layer = LayerMask.NameToLayer("piece");
        Switch sw = go.AddComponent<Switch>();
        sw.m_name = label;
        sw.m_hoverText = label;
        BoxCollider collider = go.AddComponent<BoxCollider>();
        collider.size = new Vector3(0.3f, 0.3f, 0.1f);
        return sw;
    }

    // A smelter-type machine; null positions leave that switch or point out.
    private static Smelter Machine(string prefabName, string displayName, Vector3 size, ItemDrop fuel, int maxFuel, int fuelPerProduct, float secPerProduct,
        Piece.Requirement[] cost, Vector3? orePosition, Vector3? fuelPosition, Vector3? outputPosition, Vector3? emptyPosition)
    {
        GameObject go = PieceObject(prefabName, displayName, size, Piece.PieceCategory.Crafting, new Color(0.45f, 0.42f, 0.4f), cost);
        Smelter smelter = go.AddComponent<Smelter>();
        smelter.m_name = displayName;
        smelter.m_fuelItem = fuel;
        smelter.m_maxFuel = maxFuel;
        smelter.m_fuelPerProduct = fuelPerProduct;
        smelter.m_secPerProduct = secPerProduct;
        if (orePosition.HasValue)
        {
            smelter.m_addOreSwitch = MakeSwitch(go.transform, "add_ore", "Add ore", orePosition.Value);
        }
        if (fuelPosition.HasValue)
        {
            smelter.m_addWoodSwitch = MakeSwitch(go.transform, "add_fuel", "Add fuel", fuelPosition.Value);
        }
        if (emptyPosition.HasValue)
        {
            smelter.m_emptyOreSwitch = MakeSwitch(go.transform, "empty", "Empty", emptyPosition.Value);
        }
        if (outputPosition.HasValue)
        {
            smelter.m_outputPoint = Child(go.transform, "output", outputPosition.Value).transform;
        }
        GameObject fire = Child(go.transform, "fire", new Vector3(0f, 0.3f, 0f));
        fire.SetActive(false);
        smelter.m_haveFuelObject = fuel != null ? fire : null;
        GameObject running = Child(go.transform, "running", Vector3.zero);
        running.SetActive(false);
        smelter.m_enabledObject = running;
        return smelter;
    }

    private static void Convert(Smelter smelter, ItemDrop from, ItemDrop to)
    {
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
    }
}
