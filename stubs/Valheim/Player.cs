// Stand-in for Valheim's Character, Humanoid and Player (inventory, equipped tool, hovering, use, building): written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Imitates the game's character classes for the plug-in. Humanoid keeps one inventory and a single
/// right-hand item. Player, when it is the local player, runs hover, use and place mode each frame
/// from the equipped tool's piece table. The placement ghost follows a raycast, and a spot is
/// judged only by reach and the piece's ground-only rule. Placing instantiates the prefab and takes
/// the required items from the inventory, and removing goes through the piece's own wear or network
/// removal when it has one.
/// </summary>
public class Character : MonoBehaviour
{
    public string m_name = "";
    public Transform m_eye;

    [NonSerialized]
    public ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_eye == null)
        {
            m_eye = transform;
        }
    }

    public Vector3 GetEyePoint()
    {
        return m_eye != null ? m_eye.position : transform.position;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public class Humanoid : Character
{
    // Stand-in only: the size of the inventory made at Awake.
    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;

    [NonSerialized]
    public Inventory m_inventory;
    [NonSerialized]
    public ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    // Takes an equipable item from the inventory into the right hand.
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable())
        {
            return false;
        }
        if (m_rightItem != null && m_rightItem != item)
        {
            UnequipItem(m_rightItem, triggerEquipEffects);
        }
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        item.m_equipped = false;
        if (m_rightItem == item)
        {
            m_rightItem = null;
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public float m_maxPlaceDistance = 8f;
    public float m_maxInteractDistance = 5f;
    // Stand-in only: place without paying the pieces' requirements (the game's debug "no cost").
    public bool m_noPlacementCost;

    [NonSerialized]
    public PieceTable m_buildPieces;
    [NonSerialized]
    public GameObject m_placementGhost;
    [NonSerialized]
    public GameObject m_placementMarkerInstance;
    [NonSerialized]
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    [NonSerialized]
    public int m_placeRotation;
    [NonSerialized]
    public int m_placeRayMask;
    [NonSerialized]
    public int m_removeRayMask;
    [NonSerialized]
    public int m_interactMask;
    [NonSerialized]
    public GameObject m_hovering;
    [NonSerialized]
    public long m_playerID;
    // Stand-in only: the prefab the ghost was made from.
    [NonSerialized]
    public GameObject m_placementGhostSource;
    [NonSerialized]
    private float m_lastUseInteract;

    public enum PlacementStatus
    {
        Valid,
        Invalid,
        BlockedbyPlayer,
        NoBuildZone,
        PrivateZone,
        MoreSpace,
        NoTeleportArea,
        ExtensionMissingStation,
        WrongBiome,
        NeedCultivated,
        NeedDirt,
        NotInDungeon
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
        m_playerID = ZDOMan.instance != null ? ZDOMan.GetSessionID() : 1L;
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
        DestroyPlacementGhost();
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null && (m_localPlayer == null || m_localPlayer == this))
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    // Equipping a tool with a piece table puts the player in place mode.
    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        bool equipped = base.EquipItem(item, triggerEquipEffects);
        UpdateBuildTable();
        return equipped;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        base.UnequipItem(item, triggerEquipEffects);
        UpdateBuildTable();
    }

    private void UpdateBuildTable()
    {
        PieceTable table = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        if (table != m_buildPieces)
        {
            m_buildPieces = table;
            DestroyPlacementGhost();
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer)
        {
            return;
        }
        bool takeInput = TakeInput();
        UpdateBuildTable();
        UpdateHover();
        if (takeInput)
        {
            UpdateInteract();
        }
        UpdatePlacement(takeInput);
    }

    // False while a menu, window or text input has the keyboard.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        bool blocked = Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
            || Minimap.IsOpen() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible() || Game.IsPaused();
        return !blocked;
    }

    private Transform AimTransform()
    {
        return GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
    }

    // The nearest interactable or hoverable thing under the crosshair within reach.
    private void UpdateHover()
    {
        m_hovering = null;
        Transform aim = AimTransform();
        RaycastHit[] hits = Physics.RaycastAll(aim.position, aim.forward, 50f, m_interactMask);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.transform.IsChildOf(transform) || (m_placementGhost != null && hit.collider.transform.IsChildOf(m_placementGhost.transform)))
            {
                continue;
            }
            if (Vector3.Distance(GetEyePoint(), hit.point) <= m_maxInteractDistance)
            {
                m_hovering = hit.collider.gameObject;
            }
            return;
        }
    }

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    // Use: a press interacts once, holding it interacts again with hold set every 0.2 s.
    private void UpdateInteract()
    {
        bool alt = ZInput.GetButton("AltPlace");
        if (ZInput.GetButtonDown("Use"))
        {
            m_lastUseInteract = Time.time;
            if (m_hovering != null)
            {
                Interact(m_hovering, false, alt);
            }
        }
        else if (ZInput.GetButton("Use") && m_hovering != null && Time.time - m_lastUseInteract >= 0.2f)
        {
            m_lastUseInteract = Time.time;
            Interact(m_hovering, true, alt);
        }
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public bool InPlaceMode()
    {
        return m_buildPieces != null;
    }

    public bool InRepairMode()
    {
        Piece selected = InPlaceMode() ? m_buildPieces.GetSelectedPiece() : null;
        return selected != null && selected.m_repairPiece;
    }

    // Stand-in only: selects a piece of the current table.
    public bool SetSelectedPiece(Piece piece)
    {
        return m_buildPieces != null && piece != null && m_buildPieces.SetSelected(piece.gameObject);
    }

    // Place mode: the ghost follows the crosshair; the wheel turns it, Attack places, Remove removes.
    private void UpdatePlacement(bool takeInput)
    {
        if (!InPlaceMode())
        {
            DestroyPlacementGhost();
            return;
        }
        if (takeInput)
        {
            HandleRadialInput();
            Piece selected = m_buildPieces.GetSelectedPiece();
            float scroll = ZInput.GetMouseScrollWheel();
            if (selected != null && selected.m_canRotate && scroll != 0f)
            {
                m_placeRotation += scroll > 0f ? 1 : -1;
            }
        }
        UpdatePlacementGhost(false);
        if (!takeInput)
        {
            return;
        }
        if (ZInput.GetButtonDown("Attack"))
        {
            Piece selected = m_buildPieces.GetSelectedPiece();
            if (selected != null)
            {
                TryPlacePiece(selected);
            }
        }
        else if (ZInput.GetButtonDown("Remove"))
        {
            RemovePiece();
        }
    }

    // The game's radial menu input; the stand-in opens nothing.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void HandleRadialInput()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = InPlaceMode() ? m_buildPieces.GetSelectedPiece() : null;
        if (selected == null)
        {
            DestroyPlacementGhost();
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        if (m_placementGhost == null || m_placementGhostSource != selected.gameObject)
        {
            SetupPlacementGhost(selected);
        }
        Transform aim = AimTransform();
        RaycastHit hit;
        if (!Physics.Raycast(aim.position, aim.forward, out hit, 50f, m_placeRayMask)
            || Vector3.Distance(GetEyePoint(), hit.point) > m_maxPlaceDistance)
        {
            m_placementGhost.SetActive(false);
            if (m_placementMarkerInstance != null)
            {
                m_placementMarkerInstance.SetActive(false);
            }
            m_placementStatus = PlacementStatus.Invalid;
            SetPlacementGhostValid(false);
            return;
        }
        Quaternion rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        m_placementGhost.transform.SetPositionAndRotation(hit.point, rotation);
        m_placementGhost.SetActive(true);
        if (m_placementMarkerInstance != null)
        {
            m_placementMarkerInstance.SetActive(true);
            m_placementMarkerInstance.transform.SetPositionAndRotation(hit.point, Quaternion.LookRotation(hit.normal));
        }
        Piece onPiece = hit.collider.GetComponentInParent<Piece>();
        // Only Valid or Invalid is ever set here, while the game also rejects spots for no-build
        // zones, private areas, missing stations and the other statuses listed above.
        m_placementStatus = selected.m_groundOnly && onPiece != null ? PlacementStatus.Invalid : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    // The ghost: a copy of the piece without a ZDO, on the ghost layer so rays pass it.
    private void SetupPlacementGhost(Piece selected)
    {
        DestroyPlacementGhost();
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Object.Instantiate(selected.gameObject);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        m_placementGhost.name = selected.gameObject.name;
        m_placementGhostSource = selected.gameObject;
        int ghostLayer = LayerMask.NameToLayer("ghost");
        foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = ghostLayer;
        }
        if (m_placementMarkerInstance == null)
        {
            m_placementMarkerInstance = new GameObject("PlacementMarker");
        }
    }

    private void DestroyPlacementGhost()
    {
        if (m_placementGhost != null)
        {
            Object.Destroy(m_placementGhost);
        }
        m_placementGhost = null;
        m_placementGhostSource = null;
        if (m_placementMarkerInstance != null)
        {
            m_placementMarkerInstance.SetActive(false);
        }
    }

    /// <summary>
    /// Does nothing in this stub, while the game marks the ghost so that an invalid spot shows it
    /// as invalid.
    /// </summary>
    public void SetPlacementGhostValid(bool valid)
    {
    }

    public bool HaveRequirements(Piece piece)
    {
        if (m_noPlacementCost)
        {
            return true;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem != null && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem != null && requirement.m_amount > 0)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
            }
        }
    }

    // Places the selected piece where the ghost stands, when the spot is valid and the player has the requirements.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null || !m_placementGhost.activeSelf || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "Invalid placement");
            return false;
        }
        if (!HaveRequirements(piece))
        {
            Message(MessageHud.MessageType.Center, "Missing requirements");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
        if (!m_noPlacementCost)
        {
            ConsumeResources(piece.m_resources);
        }
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject go = Object.Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null)
        {
            placed.SetCreator(GetPlayerID());
            placed.m_placeEffect.Create(pos, rot, go.transform);
        }
    }

    // Removes the piece under the crosshair within reach.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        if (m_buildPieces != null && !m_buildPieces.m_canRemovePieces)
        {
            return false;
        }
        Transform aim = AimTransform();
        RaycastHit hit;
        if (!Physics.Raycast(aim.position, aim.forward, out hit, 50f, m_removeRayMask)
            || Vector3.Distance(GetEyePoint(), hit.point) > m_maxPlaceDistance)
        {
            return false;
        }
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null || !piece.m_canBeRemoved)
        {
            return false;
        }
        WearNTear wear = piece.GetComponent<WearNTear>();
        ZNetView view = piece.GetComponent<ZNetView>();
        if (wear != null)
        {
            wear.Remove();
        }
        else if (view != null && view.IsValid())
        {
            view.ClaimOwnership();
            view.Destroy();
        }
        else
        {
            Object.Destroy(piece.gameObject);
        }
        return true;
    }
}
