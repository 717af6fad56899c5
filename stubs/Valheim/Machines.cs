// Stand-in for Valheim's Container, Smelter, Windmill, Switch, Beehive, SapCollector, ResourceRoot, Interactable and Hoverable: written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

// A box of items whose contents live in its ZDO ("items", a saved Inventory) and are reloaded when the ZDO changes.
public class Container : MonoBehaviour, Interactable, Hoverable
{
    private const string ItemsKey = "items";

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;

    [NonSerialized]
    public Inventory m_inventory;
    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public Piece m_piece;
    [NonSerialized]
    private byte[] m_lastData;
    [NonSerialized]
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            Load();
        }
    }

    private void Update()
    {
        CheckForChanges();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // Reloads when another writer changed the stored contents.
    public void CheckForChanges()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        // The game keeps the contents as a base64 string under items and reloads when the ZDO's
        // data revision changes. This stub writes a byte array and compares the bytes.
        byte[] data = m_nview.GetZDO().GetByteArray(ItemsKey);
        if (ReferenceEquals(data, m_lastData) || (data != null && m_lastData != null && data.SequenceEqual(m_lastData)))
        {
            return;
        }
        if (data == null && m_lastData != null && m_lastData.Length == 0)
        {
            return;
        }
        Load();
    }

    // Byte array under "items"; older boxes kept a base64 string there.
    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        byte[] data = zdo.GetByteArray(ItemsKey);
        m_lastData = data ?? new byte[0];
        if (data == null || data.Length == 0)
        {
            string text = zdo.GetString(ItemsKey, string.Empty);
            if (!string.IsNullOrEmpty(text))
            {
                try
                {
                    data = Convert.FromBase64String(text);
                }
                catch (FormatException)
                {
                    data = null;
                }
            }
        }
        m_loading = true;
        try
        {
            if (data == null || data.Length == 0)
            {
                m_inventory.RemoveAll();
            }
            else
            {
                m_inventory.Load(new ZPackage(data));
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("Container " + m_name + " could not load its items: " + e.Message);
        }
        finally
        {
            m_loading = false;
        }
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        byte[] data = pkg.GetArray();
        m_nview.GetZDO().Set(ItemsKey, data);
        m_lastData = data;
    }

    private void OnContainerChanged()
    {
        if (!m_loading)
        {
            Save();
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player))
        {
            return false;
        }
        // Before a box opens, the game's container checks ward access, privacy and whether someone
        // else has it open, and asks the owner by RPC. This stub claims ownership and opens the
        // box at once.
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.ClaimOwnership();
        }
        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(this);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    // "Name ( Empty )" over the use line, which ends in a note.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        // The game builds this text from localization tokens; here the words are fixed English.
        // With the stub's Localization table as built, only $KEY_Use has a word, so $KEY_AltPlace
        // stays as written.
        string text = m_name + (m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( Empty )" : string.Empty)
            + "\n[<color=yellow><b>$KEY_Use</b></color>] Open (<color=yellow><b>$KEY_AltPlace</b></color> + <color=yellow><b>$KEY_Use</b></color>: stack all)";
        return Localization.instance.Localize(text);
    }

    public string GetHoverName()
    {
        return m_name;
    }

    // The piece was destroyed: everything inside drops to the ground.
    public void OnDestroyed()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        DropAllItems();
    }

    public void DropAllItems()
    {
        if (m_inventory == null)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
        m_inventory.RemoveAll();
    }
}

// A lever or hatch on a machine: using it runs m_onUse, hovering it shows m_onHover's text.
public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public delegate string TooltipCallback();

    public string m_name = "";
    public string m_hoverText = "";

    [NonSerialized]
    public Callback m_onUse;
    [NonSerialized]
    public TooltipCallback m_onHover;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_onUse == null)
        {
            return false;
        }
        return m_onUse(this, character, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return m_onUse != null && m_onUse(this, user, item);
    }

    public string GetHoverText()
    {
        // The game localizes only m_hoverText and returns a callback's text as the callback gives
        // it, because the smelter's hover methods localize their own lines there. This stub
        // localizes both, which is what turns $KEY_Use in the smelter hover lines into a key.
        return Localization.instance.Localize(m_onHover != null ? m_onHover() : m_hoverText);
    }

    public string GetHoverName()
    {
        return m_name;
    }
}

// Drives a smelter: its power scales the smelter's progress.
public class Windmill : MonoBehaviour
{
    // Stand-in only: the wind power the mill gets (0 to 1); the game reads the weather.
    public float m_windPower = 1f;

    public float GetPowerOutput()
    {
        return Mathf.Clamp01(m_windPower);
    }
}

// A furnace, kiln, refinery, spinning wheel or windmill: ore is queued, baked with fuel over m_secPerProduct
// seconds and the product spawned at the output point. The state lives in the ZDO; the owner runs it once a second.
public class Smelter : MonoBehaviour
{
    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public bool m_spawnStack;
    public bool m_requiresRoof;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Switch m_emptyOreSwitch;
    public Transform m_outputPoint;
    public Windmill m_windmill;
    public GameObject m_enabledObject;
    public GameObject m_haveFuelObject;
    public GameObject m_haveOreObject;
    public GameObject m_noOreObject;
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffect = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public bool m_haveRoof = true;

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        if (m_addOreSwitch != null)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = OnHoverAddOre;
        }
        if (m_addWoodSwitch != null)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        }
        if (m_emptyOreSwitch != null)
        {
            m_emptyOreSwitch.m_onUse = OnEmpty;
            m_emptyOreSwitch.m_onHover = OnHoverEmptyOre;
        }
        WearNTear wear = GetComponent<WearNTear>();
        if (wear != null)
        {
            wear.m_onDestroyed += OnDestroyed;
        }
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    private ZDO Zdo
    {
        get { return m_nview.GetZDO(); }
    }

    private static int ItemKey(int index)
    {
        return index == 0 ? ZDOVars.s_item0 : ("item" + index).GetStableHashCode();
    }

    // A machine without an ore switch bakes its first conversion from fuel alone.
    private bool FuelOnly
    {
        // In the game a smelter bakes only queued ore, so without ore it makes nothing. This
        // fuel-only mode belongs to the stub and changes UpdateSmelter, IsActive and
        // GetItemConversion.
        get { return m_addOreSwitch == null && m_conversion.Count > 0; }
    }

    // Seconds since the last call, from the ZDO's start time, which it moves to now.
    public double GetDeltaTime()
    {
        // The fallback clock used when there is no ZNet belongs to the stub; the game's
        // GetDeltaTime always reads ZNet.instance.
        DateTime now = ZNet.instance != null ? ZNet.instance.GetTime() : new DateTime(2020, 1, 1).AddSeconds(Time.time);
        long last = Zdo.GetLong(ZDOVars.s_startTime, now.Ticks);
        double delta = Math.Max(0.0, (now - new DateTime(last)).TotalSeconds);
        Zdo.Set(ZDOVars.s_startTime, now.Ticks);
        return delta;
    }

    public float GetAccumulator()
    {
        return Zdo.GetFloat(ZDOVars.s_accTime, 0f);
    }

    public void SetAccumulator(float time)
    {
        Zdo.Set(ZDOVars.s_accTime, time);
    }

    public float GetFuel()
    {
        return Zdo.GetFloat(ZDOVars.s_fuel, 0f);
    }

    public void SetFuel(float fuel)
    {
        Zdo.Set(ZDOVars.s_fuel, fuel);
    }

    public float GetBakeTimer()
    {
        return Zdo.GetFloat(ZDOVars.s_bakeTimer, 0f);
    }

    public void SetBakeTimer(float time)
    {
        Zdo.Set(ZDOVars.s_bakeTimer, time);
    }

    public int GetQueueSize()
    {
        return Zdo.GetInt(ZDOVars.s_queued, 0);
    }

    public string GetQueuedOre()
    {
        return GetQueueSize() > 0 ? Zdo.GetString(ItemKey(0), string.Empty) : string.Empty;
    }

    public void QueueOre(string name)
    {
        int size = GetQueueSize();
        Zdo.Set(ItemKey(size), name);
        Zdo.Set(ZDOVars.s_queued, size + 1);
    }

    public void RemoveOneOre()
    {
        int size = GetQueueSize();
        if (size <= 0)
        {
            return;
        }
        for (int i = 0; i < size - 1; i++)
        {
            Zdo.Set(ItemKey(i), Zdo.GetString(ItemKey(i + 1), string.Empty));
        }
        Zdo.Set(ItemKey(size - 1), string.Empty);
        Zdo.Set(ZDOVars.s_queued, size - 1);
    }

    // Finished products waiting to be spawned together (m_spawnStack).
    public int GetProcessedQueueSize()
    {
        return Zdo.GetInt(ZDOVars.s_spawnAmount, 0);
    }

    public void QueueProcessed(string ore)
    {
        if (!m_spawnStack)
        {
            Spawn(ore, 1);
            return;
        }
        string current = Zdo.GetString(ZDOVars.s_spawnOre, string.Empty);
        int amount = GetProcessedQueueSize();
        if (amount > 0 && current != ore)
        {
            SpawnProcessed();
            amount = 0;
        }
        amount++;
        Zdo.Set(ZDOVars.s_spawnOre, ore);
        Zdo.Set(ZDOVars.s_spawnAmount, amount);
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null || conversion.m_to == null || amount >= conversion.m_to.m_itemData.m_shared.m_maxStackSize)
        {
            SpawnProcessed();
        }
    }

    public void SpawnProcessed()
    {
        int amount = GetProcessedQueueSize();
        if (amount <= 0)
        {
            return;
        }
        string ore = Zdo.GetString(ZDOVars.s_spawnOre, string.Empty);
        Zdo.Set(ZDOVars.s_spawnAmount, 0);
        Zdo.Set(ZDOVars.s_spawnOre, string.Empty);
        Spawn(ore, amount);
    }

    // Drops the product of an ore at the output point.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null || conversion.m_to == null || stack <= 0)
        {
            return;
        }
        Transform point = m_outputPoint != null ? m_outputPoint : transform;
        m_produceEffect.Create(point.position, point.rotation);
        ItemDrop.DropItem(conversion.m_to.m_itemData, stack, point.position, point.rotation);
    }

    public bool IsItemAllowed(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion != null && conversion.m_from != null && conversion.m_from.gameObject.name == itemName)
            {
                return true;
            }
        }
        return false;
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion != null && conversion.m_from != null && conversion.m_from.gameObject.name == itemName)
            {
                return conversion;
            }
        }
        return FuelOnly && (string.IsNullOrEmpty(itemName) || m_conversion[0].m_from == null) ? m_conversion[0] : null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsActive()
    {
        bool fueled = m_maxFuel == 0 || GetFuel() > 0f;
        bool work = GetQueueSize() > 0 || FuelOnly;
        bool power = m_windmill == null || m_windmill.GetPowerOutput() > 0f;
        return fueled && work && power && (!m_requiresRoof || m_haveRoof);
    }

    // Owner only: burns fuel and bakes the queued ore second by second of the time that passed.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        // The game also rechecks its roof here to set m_haveRoof. In this stub nothing updates
        // m_haveRoof, so it keeps whatever it was set to, which is true by default.
        UpdateSmoke();
        UpdateState();
        if (!m_nview.IsOwner())
        {
            return;
        }
        float acc = GetAccumulator() + (float)GetDeltaTime();
        if (acc > 3600f)
        {
            acc = 3600f;
        }
        float power = m_windmill != null ? m_windmill.GetPowerOutput() : 1f;
        while (acc >= 1f)
        {
            acc -= 1f;
            string ore = FuelOnly ? (m_conversion[0].m_from != null ? m_conversion[0].m_from.gameObject.name : string.Empty) : GetQueuedOre();
            bool haveWork = FuelOnly || ore.Length > 0;
            float fuel = GetFuel();
            if (!haveWork || (m_maxFuel > 0 && fuel <= 0f) || m_secPerProduct <= 0f || (m_requiresRoof && !m_haveRoof) || power <= 0f)
            {
                continue;
            }
            if (m_maxFuel > 0)
            {
                fuel -= power * m_fuelPerProduct / m_secPerProduct;
                SetFuel(fuel < 0.0001f ? 0f : fuel);
            }
            float bake = GetBakeTimer() + power;
            if (bake >= m_secPerProduct)
            {
                bake = 0f;
                if (!FuelOnly)
                {
                    RemoveOneOre();
                }
                QueueProcessed(ore);
            }
            SetBakeTimer(bake);
        }
        if ((!FuelOnly && GetQueuedOre().Length == 0) || (m_maxFuel > 0 && GetFuel() <= 0f))
        {
            SpawnProcessed();
        }
        SetAccumulator(acc);
    }

    // Shows what the machine is doing: running, fuelled, holding ore.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateState()
    {
        bool active = IsActive();
        if (m_enabledObject != null)
        {
            m_enabledObject.SetActive(active);
        }
        if (m_haveFuelObject != null)
        {
            m_haveFuelObject.SetActive(m_maxFuel > 0 && GetFuel() > 0f);
        }
        if (m_haveOreObject != null)
        {
            m_haveOreObject.SetActive(GetQueueSize() > 0);
        }
        if (m_noOreObject != null)
        {
            m_noOreObject.SetActive(GetQueueSize() == 0);
        }
    }

    /// <summary>
    /// Empty in this stub. The game's UpdateSmoke checks whether the smoke outlet is blocked, and a
    /// blocked smelter stops working there.
    /// </summary>
    public void UpdateSmoke()
    {
    }

    public void RPC_AddOre(long sender, string name, bool effects)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(name) || GetQueueSize() >= m_maxOre)
        {
            return;
        }
        QueueOre(name);
        if (effects)
        {
            m_oreAddedEffects.Create(transform.position, transform.rotation);
        }
    }

    public void RPC_AddFuel(long sender, bool effects)
    {
        if (!m_nview.IsOwner() || GetFuel() + 1f > m_maxFuel)
        {
            return;
        }
        SetFuel(GetFuel() + 1f);
        if (effects)
        {
            m_fuelAddedEffects.Create(transform.position, transform.rotation);
        }
    }

    public void RPC_EmptyProcessed(long sender)
    {
        if (m_nview.IsOwner())
        {
            SpawnProcessed();
        }
    }

    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from == null)
            {
                continue;
            }
            ItemDrop.ItemData item = inventory.GetItem(conversion.m_from.m_itemData.m_shared.m_name);
            if (item != null)
            {
                return item;
            }
        }
        return null;
    }

    // Puts one ore from the user's inventory into the queue.
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user != null ? user.GetInventory() : null;
        if (inventory == null)
        {
            return false;
        }
        if (item == null)
        {
            item = FindCookableItem(inventory);
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, "You have nothing to add");
                return false;
            }
        }
        string prefab = item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : string.Empty;
        if (!IsItemAllowed(prefab))
        {
            user.Message(MessageHud.MessageType.Center, "Wrong item");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "It's full");
            return false;
        }
        // The game removes the ore and sends an add-ore RPC to the ZDO's owner. This stub claims
        // ownership and calls the handler itself. Its messages are fixed English where the game
        // shows localized message tokens.
        m_nview.ClaimOwnership();
        inventory.RemoveItem(item, 1);
        RPC_AddOre(0L, prefab, true);
        return true;
    }

    // Puts one fuel from the user's inventory into the machine.
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user != null ? user.GetInventory() : null;
        if (inventory == null || m_fuelItem == null)
        {
            return false;
        }
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuelName)
        {
            user.Message(MessageHud.MessageType.Center, "Wrong item");
            return false;
        }
        if (GetFuel() + 1f > m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, "It's full");
            return false;
        }
        item = item ?? inventory.GetItem(fuelName);
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "You have no " + fuelName);
            return false;
        }
        // As in OnAddOre, this stub claims ownership and calls the handler directly; the game
        // sends an add-fuel RPC to the owner.
        m_nview.ClaimOwnership();
        inventory.RemoveItem(item, 1);
        RPC_AddFuel(0L, true);
        return true;
    }

    public bool OnEmpty(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetProcessedQueueSize() <= 0)
        {
            return false;
        }
        // As in OnAddOre, this stub claims ownership and calls the handler directly; the game
        // sends an RPC to the owner.
        m_nview.ClaimOwnership();
        RPC_EmptyProcessed(0L);
        return true;
    }

    public string OnHoverAddOre()
    {
        return m_name + " ( " + GetQueueSize() + " / " + m_maxOre + " )\n[<color=yellow><b>$KEY_Use</b></color>] Add ore";
    }

    public string OnHoverAddFuel()
    {
        return m_name + " ( " + Mathf.CeilToInt(GetFuel()) + " / " + m_maxFuel + " )\n[<color=yellow><b>$KEY_Use</b></color>] Add fuel";
    }

    public string OnHoverEmptyOre()
    {
        return m_name + " ( " + GetProcessedQueueSize() + " ready )\n[<color=yellow><b>$KEY_Use</b></color>] Empty";
    }

    // The machine was destroyed: what it was holding drops to the ground.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        SpawnProcessed();
        Vector3 position = transform.position + Vector3.up;
        for (int i = 0; i < GetQueueSize(); i++)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Zdo.GetString(ItemKey(i), string.Empty)) : null;
            if (prefab != null)
            {
                ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, 1, position, Quaternion.identity);
            }
        }
        Zdo.Set(ZDOVars.s_queued, 0);
        int fuel = Mathf.FloorToInt(GetFuel());
        if (fuel > 0 && m_fuelItem != null)
        {
            ItemDrop.DropItem(m_fuelItem.m_itemData, fuel, position, Quaternion.identity);
        }
        SetFuel(0f);
    }
}

// Helpers for the producers: seconds since their last update, kept in the ZDO.
// What the beehive and the sap extractor share: their clock, their level and taking what they hold.
internal static class ProducerClock
{
    internal static float SinceLastUpdate(ZDO zdo)
    {
        DateTime now = ZNet.instance != null ? ZNet.instance.GetTime() : new DateTime(2020, 1, 1).AddSeconds(Time.time);
        long last = zdo.GetLong(ZDOVars.s_lastTime, now.Ticks);
        zdo.Set(ZDOVars.s_lastTime, now.Ticks);
        return (float)Math.Max(0.0, (now - new DateTime(last)).TotalSeconds);
    }

    internal static void AddLevel(ZNetView nview, int amount, int max)
    {
        ZDO zdo = nview.GetZDO();
        zdo.Set(ZDOVars.s_level, Mathf.Clamp(zdo.GetInt(ZDOVars.s_level, 0) + amount, 0, max));
    }

    // A tap drops what it holds at its spawn point; a hold does nothing.
    internal static bool Take(Humanoid character, bool repeat, string name, ZNetView nview, ItemDrop item, Transform spawnPoint, EffectList effect)
    {
        if (repeat)
        {
            return false;
        }
        int level = nview.GetZDO().GetInt(ZDOVars.s_level, 0);
        if (level <= 0)
        {
            character.Message(MessageHud.MessageType.Center, name + " has nothing to take");
            return true;
        }
        // The game's beehive and sap extractor first check ward access, then send an extract RPC
        // to the owner. This stub claims ownership and drops the whole level as one stack itself.
        nview.ClaimOwnership();
        if (item != null)
        {
            Vector3 point = (spawnPoint != null ? spawnPoint : nview.transform).position;
            effect.Create(point, Quaternion.identity);
            ItemDrop.DropItem(item.m_itemData, level, point, Quaternion.identity);
            nview.GetZDO().Set(ZDOVars.s_level, 0);
        }
        return true;
    }

    // "Beehive ( 2 / 4 )" over the use line.
    internal static string HoverText(string name, string state)
    {
        return Localization.instance.Localize(name + " ( " + state + " )\n[<color=yellow><b>$KEY_Use</b></color>] Extract");
    }
}

// Makes honey over time in its biome, up to m_maxHoney; using it takes the honey out.
public class Beehive : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Beehive";
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_secPerUnit = 60f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    public GameObject m_beeEffect;
    public EffectList m_spawnEffect = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        InvokeRepeating("UpdateBees", 0f, 1f);
    }

    public bool CheckBiome()
    {
        // With no WorldGenerator, any biome passes here. The game's beehive also needs open space
        // around it and stops when it is too covered; this stub checks only the biome.
        return WorldGenerator.instance == null || (WorldGenerator.instance.GetBiome(transform.position) & m_biome) != 0;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        bool working = CheckBiome();
        if (m_beeEffect != null)
        {
            m_beeEffect.SetActive(working);
        }
        if (!m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        float dt = ProducerClock.SinceLastUpdate(zdo);
        if (!working || m_secPerUnit <= 0f)
        {
            return;
        }
        float product = zdo.GetFloat(ZDOVars.s_product, 0f) + dt;
        if (product >= m_secPerUnit)
        {
            int units = (int)(product / m_secPerUnit);
            IncreseLevel(units);
            product -= units * m_secPerUnit;
        }
        zdo.Set(ZDOVars.s_product, product);
    }

    public int GetHoneyLevel()
    {
        return m_nview.GetZDO().GetInt(ZDOVars.s_level, 0);
    }

    public void IncreseLevel(int i)
    {
        ProducerClock.AddLevel(m_nview, i, m_maxHoney);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        return ProducerClock.Take(character, repeat, m_name, m_nview, m_honeyItem, m_spawnPoint, m_spawnEffect);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return string.Empty;
        }
        int level = GetHoneyLevel();
        string state = !CheckBiome() ? "Wrong biome" : level > 0 ? level + " / " + m_maxHoney : "Empty";
        return ProducerClock.HoverText(m_name, state);
    }

    public string GetHoverName()
    {
        return m_name;
    }
}

// Fills up with sap while it sits on a ResourceRoot with sap left, up to m_maxLevel; using it takes the sap out.
public class SapCollector : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Sap extractor";
    public float m_secPerUnit = 60f;
    public int m_maxLevel = 10;
    public ItemDrop m_spawnItem;
    public Transform m_spawnPoint;
    // How far the root it drains may be.
    public float m_rootRange = 3f;
    public EffectList m_spawnEffect = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public ResourceRoot m_root;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        FindRoot();
        InvokeRepeating("UpdateTick", 1f, 1f);
    }

    // The nearest live root within m_rootRange.
    public void FindRoot()
    {
        m_root = null;
        float best = m_rootRange;
        foreach (ResourceRoot root in Object.FindObjectsOfType<ResourceRoot>())
        {
            float distance = Vector3.Distance(root.transform.position, transform.position);
            if (distance <= best && root.m_nview != null && root.m_nview.IsValid())
            {
                best = distance;
                m_root = root;
            }
        }
    }

    public bool IsConnected()
    {
        return m_root != null && m_root.m_nview != null && m_root.m_nview.IsValid();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateTick()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        if (!IsConnected())
        {
            FindRoot();
        }
        if (!m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        float dt = ProducerClock.SinceLastUpdate(zdo);
        if (!IsConnected() || m_secPerUnit <= 0f)
        {
            return;
        }
        float product = zdo.GetFloat(ZDOVars.s_product, 0f) + dt;
        int units = (int)(product / m_secPerUnit);
        product -= units * m_secPerUnit;
        int made = 0;
        for (int i = 0; i < units && GetLevel() + made < m_maxLevel; i++)
        {
            if (!m_root.Drain(1f))
            {
                break;
            }
            made++;
        }
        if (made > 0)
        {
            IncreseLevel(made);
        }
        zdo.Set(ZDOVars.s_product, product);
    }

    public int GetLevel()
    {
        return m_nview.GetZDO().GetInt(ZDOVars.s_level, 0);
    }

    public void IncreseLevel(int i)
    {
        ProducerClock.AddLevel(m_nview, i, m_maxLevel);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        return ProducerClock.Take(character, repeat, m_name, m_nview, m_spawnItem, m_spawnPoint, m_spawnEffect);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return string.Empty;
        }
        int level = GetLevel();
        string state = !IsConnected() ? "Not connected" : level > 0 ? level + " / " + m_maxLevel : "Empty";
        return ProducerClock.HoverText(m_name, state);
    }

    public string GetHoverName()
    {
        return m_name;
    }
}

// A root holding sap that regrows at m_regenPerSec up to m_maxLevel; sap extractors drain it.
public class ResourceRoot : MonoBehaviour, Hoverable
{
    public string m_name = "Ancient root";
    public float m_maxLevel = 100f;
    public float m_regenPerSec = 0.1f;

    [NonSerialized]
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        InvokeRepeating("UpdateTick", 1f, 1f);
    }

    // Owner only: regrowth for the time that passed.
    public void UpdateTick()
    {
        if (m_nview == null || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        float dt = ProducerClock.SinceLastUpdate(zdo);
        float level = Mathf.Min(m_maxLevel, zdo.GetFloat(ZDOVars.s_level, m_maxLevel) + m_regenPerSec * dt);
        zdo.Set(ZDOVars.s_level, level);
    }

    public float GetLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_level, m_maxLevel) : 0f;
    }

    public bool CanDrain(float amount)
    {
        return GetLevel() > amount;
    }

    public bool Drain(float amount)
    {
        if (!CanDrain(amount))
        {
            return false;
        }
        m_nview.GetZDO().Set(ZDOVars.s_level, GetLevel() - amount);
        return true;
    }

    public string GetHoverText()
    {
        return m_name + " ( " + Mathf.FloorToInt(GetLevel()) + " / " + Mathf.FloorToInt(m_maxLevel) + " )";
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
