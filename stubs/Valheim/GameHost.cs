// Stand-in only (GameHost): boots the stand-in game as a listen server with a local player, and resets it for a new boot.
using UnityEngine;
using Object = UnityEngine.Object;

public static class GameHost
{
    public static ObjectDB ObjectDB;
    public static ZNet Net;
    public static ZNetScene Scene;
    public static Game Game;
    public static Player Player;
    public static Camera Camera;

    // Content, ObjectDB, Jotunn's OnVanillaPrefabsAvailable, ZNet, ZNetScene (with Jotunn's prefabs), the GUI, Game (its Start runs on the
    // first frame), then the local player at the origin holding the Hammer, and the main camera at its eye.
    public static void Boot()
    {
        GameContent.Build();

        GameObject db = new GameObject("_ObjectDB");
        db.SetActive(false);
        ObjectDB = db.AddComponent<ObjectDB>();
        ObjectDB.m_items.AddRange(GameContent.Items);
        db.SetActive(true);
        Jotunn.Managers.PrefabManager.Instance.RaiseVanillaPrefabsAvailable();

        GameObject net = new GameObject("_ZNet");
        Net = net.AddComponent<ZNet>();
        net.AddComponent<ZoneSystem>();

        GameObject sceneObject = new GameObject("_ZNetScene");
        sceneObject.SetActive(false);
        Scene = sceneObject.AddComponent<ZNetScene>();
        Scene.m_prefabs.AddRange(GameContent.NetPrefabs);
        sceneObject.SetActive(true);

        GameObject gui = new GameObject("_GameGUI");
        gui.AddComponent<MessageHud>();
        gui.AddComponent<Hud>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<Menu>();

        Game = new GameObject("_Game").AddComponent<Game>();

        // Flat ground at height 0.
        GameObject ground = new GameObject("Terrain");
        ground.layer = LayerMask.NameToLayer("terrain");
        BoxCollider groundBox = ground.AddComponent<BoxCollider>();
        groundBox.size = new Vector3(2000f, 1f, 2000f);
        groundBox.center = new Vector3(0f, -0.5f, 0f);

        GameObject playerObject = Object.Instantiate(GameContent.PlayerPrefab, Vector3.zero, Quaternion.identity);
        Player = playerObject.GetComponent<Player>();
        Player.SetLocalPlayer();
        Player.m_noPlacementCost = true;
        Equip("Hammer");

        GameObject cameraObject = new GameObject("Main Camera");
        cameraObject.tag = "MainCamera";
        cameraObject.transform.SetParent(Player.m_eye, false);
        Camera = cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<GameCamera>();
    }

    // A new stack of an ObjectDB item (its drop prefab set), or null for an unknown item.
    public static ItemDrop.ItemData MakeItem(string prefabName, int amount = 1)
    {
        GameObject prefab = global::ObjectDB.instance != null ? global::ObjectDB.instance.GetItemPrefab(prefabName) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return item;
    }

    // Puts items into the local player's inventory; the stack added, or null when it did not fit.
    public static ItemDrop.ItemData Give(string prefabName, int amount = 1)
    {
        ItemDrop.ItemData item = MakeItem(prefabName, amount);
        return item != null && Player.m_localPlayer != null && Player.m_localPlayer.GetInventory().AddItem(item) ? item : null;
    }

    // The local player takes an item (from its inventory, else a new one) into the right hand: a tool with a piece
    // table (the Hammer, the link tool) puts it in place mode.
    public static ItemDrop.ItemData Equip(string prefabName)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return null;
        }
        ItemDrop.ItemData item = player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && Utils.GetPrefabName(i.m_dropPrefab) == prefabName)
            ?? Give(prefabName);
        return item != null && player.EquipItem(item) ? item : null;
    }

    // Removes every object and clears the game's statics (and Jotunn's registrations).
    public static void Reset()
    {
        Host.Reset();
        Player.m_localPlayer = null;
        Player.s_players.Clear();
        Piece.s_allPieces.Clear();
        global::ObjectDB.instance = null;
        ZNetScene.instance = null;
        ZNet.instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        ZoneSystem.instance = null;
        WorldGenerator.instance = null;
        global::Game.instance = null;
        MessageHud.instance = null;
        Hud.instance = null;
        InventoryGui.instance = null;
        Menu.instance = null;
        GameCamera.instance = null;
        Jotunn.Managers.PrefabManager.Reset();
        Jotunn.Managers.ItemManager.Instance.Clear();
        Jotunn.Managers.PieceManager.Instance.Clear();
        GameContent.Clear();
        ObjectDB = null;
        Net = null;
        Scene = null;
        Game = null;
        Player = null;
        Camera = null;
    }
}
