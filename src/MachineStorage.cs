/*
 * Gives smelter-type stations, and beehives, bird nests and sap collectors, a Container of their
 * own, and routes their work through it. Setup runs after each Smelter's Awake: it attaches the
 * container and maps its inventory to the smelter in a weak table. Harmony patches then use that
 * map to steer additions into the fuel and input slots, to queue ore from those slots on each
 * owner update, and to put finished products into the row-1 output slots. On/off and auto-resume
 * state are ints on the piece's ZDO, so every client reads the same state. The pause patch skips
 * updates while a toggleable machine is off.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RalroNix;

// Smelters, charcoal kilns, the spinning wheel, windmills and eitr refineries.
internal static class MachineStorage
{
    /// <summary>
    /// Each entry describes one machine type: the slot positions the storage logic uses, plus menu
    /// layout numbers. Going by the furnace entry, the six Columns line up with fuel, two inputs
    /// and three outputs: its InputLabel of 2.1 sits midway between inputs at 1.6 and 2.6, and its
    /// OutputLabel of 5.2 matches the middle output.
    /// </summary>
    internal sealed class MachineKind
    {
        public string Title;
        /// <summary>
        /// False means there is no fuel slot: IsFuel then rejects everything, and HasFuel treats
        /// fuel as always present.
        /// </summary>
        public bool HasFuel;
        /// <summary>
        /// Toggle kinds run only while the ZDO's OnKey is nonzero; the others, such as the spinning
        /// wheel and windmill, always count as running.
        /// </summary>
        public bool Toggle;
        /// <summary>
        /// Defaults to (0,0); only the frigid kiln moves it, to (1,0).
        /// </summary>
        public Vector2i FuelSlot = new Vector2i(0, 0);
        /// <summary>
        /// Metres that MachineDistancePatch adds to the window's auto-close distance.
        /// </summary>
        public float ExtraDistance;
        /// <summary>
        /// Row-0 positions of the input pile. An empty array makes Feed and the Spawn patch handle
        /// the machine as fuel-only.
        /// </summary>
        public Vector2i[] Inputs;
        public float[] Columns;
        public float Middle;
        public float FuelLabel;
        public float InputLabel;
        public float OutputLabel;
        public float Arrow1;
        public float Arrow2;
    }

    /// <summary>
    /// OnKey nonzero means switched on. ResumeKey nonzero marks a stop caused by running out of
    /// fuel, which TryResume may undo. Both read 0 when unset, so a toggleable machine starts off.
    /// </summary>
    internal const string OnKey = "drarovio_on";
    internal const string ResumeKey = "drarovio_resume";
    /// <summary>
    /// Read by TryResume; when false, a machine that ran dry stays off until toggled by hand.
    /// </summary>
    internal static bool AutoResume = true;

    /// <summary>
    /// Every kind puts its three output piles on row 1, and AddOutput fills them left to right.
    /// </summary>
    internal static readonly Vector2i[] OutputSlots = new[]
    {
        new Vector2i(0, 1), new Vector2i(1, 1), new Vector2i(2, 1)
    };
    private const float None = float.NaN;
    private static readonly Vector2i[] OneInput = new[] { new Vector2i(1, 0) };
    /// <summary>
    /// Several kinds share these arrays; the code only reads them, through foreach and AddRange.
    /// </summary>
    private static readonly Vector2i[] TwoInputs = new[] { new Vector2i(1, 0), new Vector2i(2, 0) };
    // Every menu is laid out from this per-kind table. NaN hides a label.
    private static readonly MachineKind FurnaceKind = new MachineKind
    {
        Title = "Furnace", HasFuel = true, Toggle = true, Inputs = TwoInputs,
        // Fuel | input | input, with the arrows and the output beside.
        Columns = new[] { 0f, 1.6f, 2.6f, 4.2f, 5.2f, 6.2f }, Middle = 3.1f,
        FuelLabel = 0f, InputLabel = 2.1f, OutputLabel = 5.2f, Arrow1 = 0.8f, Arrow2 = 3.4f
    };
    private static readonly MachineKind BlastFurnaceKind = new MachineKind
    {
        Title = "Blast furnace", HasFuel = true, Toggle = true, Inputs = TwoInputs,
        Columns = FurnaceKind.Columns, Middle = 3.1f,
        FuelLabel = 0f, InputLabel = 2.1f, OutputLabel = 5.2f, Arrow1 = 0.8f, Arrow2 = 3.4f
    };
    /// <summary>
    /// No fuel slot; its single input sits at (1,0), and the fuel and second-input columns are
    /// hidden.
    /// </summary>
    private static readonly MachineKind KilnKind = new MachineKind
    {
        Title = "Charcoal kiln", HasFuel = false, Toggle = true, Inputs = OneInput,
        ExtraDistance = 1f, Columns = new[] { None, 0f, None, 1.6f, 2.6f, 3.6f }, Middle = 1.8f,
        FuelLabel = None, InputLabel = 0f, OutputLabel = 2.6f, Arrow1 = 0.8f, Arrow2 = None
    };
    private static readonly MachineKind RefineryKind = new MachineKind
    {
        Title = "Eitr refinery", HasFuel = true, Toggle = true, Inputs = OneInput,
        Columns = new[] { 0f, 1.6f, None, 3.2f, 4.2f, 5.2f }, Middle = 2.6f,
        FuelLabel = 0f, InputLabel = 1.6f, OutputLabel = 4.2f, Arrow1 = 0.8f, Arrow2 = 2.4f
    };
    private static readonly MachineKind WheelKind = new MachineKind
    {
        Title = "Spinning wheel", HasFuel = false, Toggle = false, Inputs = OneInput,
        Columns = KilnKind.Columns, Middle = 1.8f,
        FuelLabel = None, InputLabel = 0f, OutputLabel = 2.6f, Arrow1 = 0.8f, Arrow2 = None
    };
    /// <summary>
    /// Fuel-only machine: fuel goes in (1,0), where other kinds have their first input, and it has
    /// no inputs. Feed therefore drives it from the fuel slot alone, and the Spawn patch uses its
    /// first conversion. Its fuel slot is laid out in the input column (0f), while the fuel column
    /// is hidden.
    /// </summary>
    private static readonly MachineKind FrostKilnKind = new MachineKind
    {
        Title = "Frigid kiln", HasFuel = true, Toggle = true,
        FuelSlot = new Vector2i(1, 0), Inputs = new Vector2i[0],
        ExtraDistance = 3f, Columns = new[] { None, 0f, None, 1.6f, 2.6f, 3.6f }, Middle = 1.8f,
        FuelLabel = None, InputLabel = 0f, OutputLabel = 2.6f, Arrow1 = 0.8f, Arrow2 = None
    };
    /// <summary>
    /// Two inputs, no fuel and no toggle, so it runs whenever it has input.
    /// </summary>
    private static readonly MachineKind WindmillKind = new MachineKind
    {
        Title = "Windmill", HasFuel = false, Toggle = false, Inputs = TwoInputs,
        Columns = new[] { None, 0f, 1f, 2.6f, 3.6f, 4.6f }, Middle = 2.3f,
        FuelLabel = None, InputLabel = 0.5f, OutputLabel = 3.6f, Arrow1 = 1.8f, Arrow2 = None
    };

    // Producers have no fuel or input, only the output slots.
    private static MachineKind ProducerKind(string title)
    {
        // Builds a fresh instance on each call, so each producer kind has its own entry, with
        // outputs only at columns 0, 1 and 2.
        return new MachineKind
        {
            Title = title, HasFuel = false, Toggle = false, Inputs = new Vector2i[0],
            Columns = new[] { None, None, None, 0f, 1f, 2f }, Middle = 1f,
            FuelLabel = None, InputLabel = None, OutputLabel = 1f, Arrow1 = None, Arrow2 = None
        };
    }

    private static readonly MachineKind BeehiveKind = ProducerKind("Beehive");
    private static readonly MachineKind NestKind = ProducerKind("Bird nest");
    private static readonly MachineKind SapKind = ProducerKind("Sap extractor");

    /// <summary>
    /// Marks producer inventories: only key membership is used, and the Container value is never
    /// read back. Weak keys let an inventory be collected along with its piece.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, Container>
        producers = new System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, Container>();

    /// <summary>
    /// False for null; true once SetupProducer has registered the inventory.
    /// </summary>
    internal static bool IsProducerInventory(Inventory inventory)
    {
        Container container;
        return inventory != null && producers.TryGetValue(inventory, out container);
    }

    /// <summary>
    /// Sap collectors are matched by component type. Everything else is split by object name, so
    /// any producer not named with the bird-nest prefix counts as a beehive.
    /// </summary>
    private static MachineKind ProducerKindOf(Component producer)
    {
        if (producer is SapCollector)
        {
            return SapKind;
        }
        return producer.gameObject.name.StartsWith("piece_birdnest") ? NestKind : BeehiveKind;
    }

    /// <summary>
    /// Checks, in order, for a smelter on the container's own object, then a Beehive anywhere in
    /// its children, then a SapCollector. Returns null for plain containers and for smelters whose
    /// name KindOf doesn't recognise; the distance, hover and interact patches leave a container
    /// alone on null.
    /// </summary>
    internal static MachineKind KindOfContainer(Container container)
    {
        var smelter = container.GetComponent<Smelter>();
        if (smelter != null)
        {
            return KindOf(smelter);
        }
        var hive = container.GetComponentInChildren<Beehive>();
        if (hive != null)
        {
            return ProducerKindOf(hive);
        }
        return container.GetComponentInChildren<SapCollector>() != null ? SapKind : null;
    }

    // A beehive, bird nest or sap extractor gets a container of its own.
    internal static void SetupProducer(Component producer)
    {
        // Needs a networked piece with a live ZDO; otherwise nothing is added or registered.
        var view = producer.GetComponentInParent<ZNetView>();
        if (view == null || view.GetZDO() == null)
        {
            return;
        }
        var kind = ProducerKindOf(producer);
        // The container goes on the ZNetView's object, which may be a parent of the producer
        // component. An existing one is reused, so repeated setup doesn't stack containers.
        var container = view.GetComponent<Container>();
        if (container == null)
        {
            container = view.gameObject.AddComponent<Container>();
            container.m_name = kind.Title;
            container.GetInventory().m_name = kind.Title;
            var wear = view.GetComponent<WearNTear>();
            if (wear != null)
            {
                // Only a newly added container is hooked to the piece's destruction, so the
                // handler is subscribed once per container.
                wear.m_onDestroyed += new System.Action(container.OnDestroyed);
            }
        }
        // ConditionalWeakTable.Add throws on an existing key, so any old entry is removed first;
        // Register does the same.
        producers.Remove(container.GetInventory());
        producers.Add(container.GetInventory(), container);
    }

    /// <summary>
    /// Matching is by name prefix because instances carry suffixes such as (Clone), and the
    /// prefixes don't overlap, so the test order doesn't matter. Null means the smelter is not
    /// handled. FuelSlotOf, HasFuelSlot, InputsOf and Title dereference the result, so they need a
    /// smelter that passed IsFurnace.
    /// </summary>
    internal static MachineKind KindOf(Smelter smelter)
    {
        var name = smelter.gameObject.name;
        if (name.StartsWith("smelter"))
        {
            return FurnaceKind;
        }
        if (name.StartsWith("blastfurnace"))
        {
            return BlastFurnaceKind;
        }
        if (name.StartsWith("charcoal_kiln"))
        {
            return KilnKind;
        }
        if (name.StartsWith("eitrrefinery"))
        {
            return RefineryKind;
        }
        if (name.StartsWith("piece_spinningwheel"))
        {
            return WheelKind;
        }
        if (name.StartsWith("piece_FrostKiln"))
        {
            return FrostKilnKind;
        }
        if (name.StartsWith("windmill"))
        {
            return WindmillKind;
        }
        return null;
    }

    internal static bool IsFurnace(Smelter smelter)
    {
        return KindOf(smelter) != null;
    }

    internal static Vector2i FuelSlotOf(Smelter smelter)
    {
        return KindOf(smelter).FuelSlot;
    }

    internal static bool HasFuelSlot(Smelter smelter)
    {
        return KindOf(smelter).HasFuel;
    }

    internal static Vector2i[] InputsOf(Smelter smelter)
    {
        return KindOf(smelter).Inputs;
    }

    internal static string Title(Smelter smelter)
    {
        return KindOf(smelter).Title;
    }

    /// <summary>
    /// Example: a spinning wheel returns true without reading the ZDO, while a furnace whose OnKey
    /// is 0 returns false.
    /// </summary>
    internal static bool IsRunning(Smelter smelter, ZNetView view)
    {
        return !KindOf(smelter).Toggle || IsOn(view);
    }

    // Register any smelter-type piece, after its stock Awake has run.
    internal static void Setup(Smelter smelter)
    {
        // Smelters of unrecognised types keep their stock behaviour.
        if (!IsFurnace(smelter))
        {
            return;
        }
        // An existing Container is reused. A new one is added only when a ZDO exists; with
        // neither, nothing is registered.
        var container = smelter.GetComponent<Container>();
        if (container == null)
        {
            var view = smelter.GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null)
            {
                return;
            }
            var title = Title(smelter);
            container = smelter.gameObject.AddComponent<Container>();
            container.m_name = title;
            container.GetInventory().m_name = title;
        }
        // The registry entry is what makes the AddItem and drop patches treat this inventory as a
        // machine.
        Register(container.GetInventory(), smelter);
        RedirectSwitches(smelter);
    }

    internal static bool IsOn(ZNetView view)
    {
        // Needs a view with a ZDO; callers check IsValid before reaching this.
        return view.GetZDO().GetInt(OnKey, 0) != 0;
    }

    internal static void Register(Inventory inventory, Smelter smelter)
    {
        registry.Remove(inventory);
        registry.Add(inventory, smelter);
    }

    internal static void RedirectSwitches(Smelter smelter)
    {
        var container = smelter.GetComponent<Container>();
        if (container == null)
        {
            return;
        }
        // The wood, ore and empty-ore switches all open the container instead of doing their stock
        // actions; a switch the kind lacks is null and skipped.
        foreach (var sw in new[] { smelter.m_addWoodSwitch, smelter.m_addOreSwitch, smelter.m_emptyOreSwitch })
        {
            if (sw == null)
            {
                continue;
            }
            // Colliders are re-enabled, inactive children included, so every switch can be
            // targeted.
            foreach (var col in sw.GetComponentsInChildren<Collider>(true))
            {
                col.enabled = true;
            }
            // Use opens the container only with an empty hand; using a held item on the switch
            // returns false. The call goes through Container.Interact with hold false, so
            // FurnaceInteractPatch may open the machine menu instead.
            sw.m_onUse = (_, user, held) => held == null && container.Interact(user, false, false);
            // Shows the container's hover text, which FurnaceHoverPatch then trims.
            sw.m_onHover = () => container.GetHoverText();
        }
    }

    // Find the registered smelter behind an inventory, without keeping it alive.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, Smelter>
        registry = new System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, Smelter>();

    internal static bool TryGetSmelter(Inventory inventory, out Smelter smelter)
    {
        smelter = null;
        // The extra null test uses Unity's overloaded equality, so a destroyed smelter still in
        // the table reports false.
        return inventory != null && registry.TryGetValue(inventory, out smelter) && smelter != null;
    }

    // Allowed per pile: the fuel slot takes fuel, the input pile takes anything
    // the smelter can process.
    internal static bool IsFuel(Smelter smelter, ItemDrop.ItemData item)
    {
        // Matches by shared item name against the configured fuel item; kinds without a fuel slot
        // accept no fuel at all.
        return HasFuelSlot(smelter) && item.m_shared.m_name == smelter.m_fuelItem.m_itemData.m_shared.m_name;
    }

    private static bool IsInput(Smelter smelter, ItemDrop.ItemData item)
    {
        // Matches by prefab name through the smelter's own conversion check; an item without a
        // drop prefab is never input.
        return item.m_dropPrefab != null && smelter.IsItemAllowed(item.m_dropPrefab.name);
    }

    /// <summary>
    /// An item can be both fuel and input; Deposit then offers the fuel slot first.
    /// </summary>
    internal static bool Accepts(Smelter smelter, ItemDrop.ItemData item)
    {
        return IsFuel(smelter, item) || IsInput(smelter, item);
    }

    // Drops land on exact slots, whatever pile the client targeted.
    internal static bool SlotAccepts(Smelter smelter, Vector2i pos, ItemDrop.ItemData item)
    {
        // The fuel slot is checked first. Positions that are neither fuel nor input, including all
        // three output slots, refuse drops. Example: on a furnace, a drop at (1,1) returns false,
        // and one at (2,0) depends on IsInput.
        if (pos == FuelSlotOf(smelter))
        {
            return IsFuel(smelter, item);
        }
        foreach (var slot in InputsOf(smelter))
        {
            if (pos == slot)
            {
                return IsInput(smelter, item);
            }
        }
        return false;
    }

    /// <summary>
    /// Only shows the message; callers set the result themselves.
    /// </summary>
    internal static void Deny()
    {
        if (Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "This container can't accept this type of item.");
        }
    }

    // Spill amounts across every accepting slot, merging into stacks first.
    // Returns true when everything fit.
    internal static bool Deposit(Inventory inventory, Smelter smelter, ItemDrop.ItemData item)
    {
        // Candidate slots in priority order: the fuel slot, then each input slot.
        var slots = new List<Vector2i>();
        if (IsFuel(smelter, item))
        {
            slots.Add(FuelSlotOf(smelter));
        }
        if (IsInput(smelter, item))
        {
            slots.AddRange(InputsOf(smelter));
        }

        var left = item.m_stack;
        var original = left;
        var max = item.m_shared.m_maxStackSize;
        var changed = false;
        // The first pass tops up existing stacks of the same name, up to the maximum stack size.
        foreach (var pos in slots)
        {
            var existing = inventory.GetItemAt(pos.x, pos.y);
            if (left <= 0 || existing == null || existing.m_shared.m_name != item.m_shared.m_name)
            {
                continue;
            }
            var move = Mathf.Min(max - existing.m_stack, left);
            if (move > 0)
            {
                existing.m_stack += move;
                left -= move;
                changed = true;
            }
        }
        // The second pass places clamped clones into empty candidate slots. Example with a maximum
        // of 50: a stack of 70 arrives while (1,0) holds 30 of it and (2,0) is empty. The first
        // pass moves 20 and the second puts a clone of 50 into (2,0), leaving 0, so the method
        // returns true.
        foreach (var pos in slots)
        {
            if (left <= 0)
            {
                break;
            }
            if (inventory.GetItemAt(pos.x, pos.y) != null)
            {
                continue;
            }
            var copy = item.Clone();
            copy.m_stack = Mathf.Min(max, left);
            copy.m_gridPos = pos;
            var moved = copy.m_stack;
            // This two-argument AddItem overload is not the one InventoryAddItemPatch targets, so
            // the call doesn't recurse into Deposit.
            if (inventory.AddItem(copy, pos))
            {
                left -= moved;
            }
        }
        // Raised only for in-place merges, which change stack counts directly.
        if (changed)
        {
            inventory.Changed();
        }
        if (left <= 0)
        {
            return true;
        }
        // On a partial fit the caller's item keeps only the remainder; when nothing fit, it is
        // left untouched. Both cases return false.
        if (left < original)
        {
            item.m_stack = left;
        }
        return false;
    }

    // Start or stop a furnace or kiln.
    internal static bool Toggle(Smelter smelter)
    {
        // Returns false for an invalid view and for kinds without Toggle.
        var view = smelter.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !KindOf(smelter).Toggle)
        {
            return false;
        }
        var on = !IsOn(view);
        // Switching off is always allowed. Switching on needs at least m_fuelPerProduct fuel in
        // the slot, except for kinds without a fuel slot, which can always start.
        if (on && !HasFuel(smelter))
        {
            Say("Needs fuel to start");
            return false;
        }
        // Ownership is claimed before writing, so this client becomes the writer of the ZDO values
        // that every client reads.
        view.ClaimOwnership();
        view.GetZDO().Set(OnKey, on ? 1 : 0);
        // A manual toggle clears the resume flag, so a machine turned off by hand is never
        // auto-restarted.
        view.GetZDO().Set(ResumeKey, 0);
        Say(Title(smelter) + (on ? " ON" : " OFF"));
        // Returns the new state; false also covers a refused start.
        return on;
    }

    // Restart only a station that ran out of fuel, once it has fuel again.
    internal static bool TryResume(Smelter smelter, ZNetView view)
    {
        // Only a stop recorded by Feed (ResumeKey set) qualifies, and kinds without a fuel slot
        // never set it.
        if (!AutoResume || !HasFuelSlot(smelter) || view.GetZDO().GetInt(ResumeKey, 0) == 0)
        {
            return false;
        }
        if (!HasFuel(smelter))
        {
            return false;
        }
        // Its only caller checks IsOwner first, so this write happens on the owner.
        view.GetZDO().Set(OnKey, 1);
        view.GetZDO().Set(ResumeKey, 0);
        Say(Title(smelter) + " restarted");
        return true;
    }

    private static bool HasFuel(Smelter smelter)
    {
        if (!HasFuelSlot(smelter))
        {
            return true;
        }
        var container = smelter.GetComponent<Container>();
        // A missing container counts as no fuel.
        return container != null && FuelInSlot(container.GetInventory(), smelter) >= smelter.m_fuelPerProduct;
    }

    private static void Say(string text)
    {
        if (Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }
    }

    /// <summary>
    /// Returns the first input stack whose prefab name matches, or null.
    /// </summary>
    private static ItemDrop.ItemData FindInput(Inventory inventory, Smelter smelter, string oreName)
    {
        foreach (var pos in InputsOf(smelter))
        {
            var item = inventory.GetItemAt(pos.x, pos.y);
            if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == oreName)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// All or nothing: the total across the input slots is checked before anything is removed.
    /// Example: an amount of 3, with 2 in (1,0) and 5 in (2,0), takes 2 and then 1.
    /// </summary>
    internal static bool ConsumeInput(Container container, Smelter smelter, string oreName, int amount)
    {
        var inventory = container.GetInventory();
        var available = 0;
        foreach (var pos in InputsOf(smelter))
        {
            var item = inventory.GetItemAt(pos.x, pos.y);
            if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == oreName)
            {
                available += item.m_stack;
            }
        }
        if (available < amount)
        {
            return false;
        }
        foreach (var pos in InputsOf(smelter))
        {
            if (amount <= 0)
            {
                break;
            }
            var item = inventory.GetItemAt(pos.x, pos.y);
            if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != oreName)
            {
                continue;
            }
            var take = Mathf.Min(item.m_stack, amount);
            inventory.RemoveItem(item, take);
            amount -= take;
        }
        return true;
    }

    /// <summary>
    /// Runs on each owner update while the machine is running. It mirrors the fuel slot into the
    /// smelter's own fuel counter and queues an ore from the input slots only when the queue is
    /// empty; the items themselves leave the container only in the Spawn patch.
    /// </summary>
    internal static void Feed(Smelter smelter, Container container)
    {
        var inventory = container.GetInventory();
        // Fuel-only kinds hold their internal fuel at one product's worth while the slot can pay
        // for it; otherwise they stop and are flagged for resume.
        if (InputsOf(smelter).Length == 0)
        {
            if (FuelInSlot(inventory, smelter) >= smelter.m_fuelPerProduct)
            {
                // Example: with m_fuelPerProduct of 1 and 4 fuel in the slot, internal fuel below
                // 1 is set to 1; the slot itself is only reduced in the Spawn patch.
                if (smelter.GetFuel() < smelter.m_fuelPerProduct)
                {
                    smelter.SetFuel(smelter.m_fuelPerProduct);
                }
            }
            else
            {
                // Out of fuel: internal fuel is zeroed, the machine switched off and ResumeKey
                // set, so TryResume can restart it once refilled.
                smelter.SetFuel(0f);
                smelter.GetComponent<ZNetView>().GetZDO().Set(OnKey, 0);
                smelter.GetComponent<ZNetView>().GetZDO().Set(ResumeKey, 1);
                Say(Title(smelter) + " out of fuel");
            }
            return;
        }

        // Empty a finished pass first.
        if (smelter.GetProcessedQueueSize() > 0)
        {
            smelter.SpawnProcessed();
        }

        if (smelter.GetQueueSize() > 0)
        {
            // The queue is ore names, not stacks: writing the input pile out
            // from under a running conversion leaves it queued forever.
            if (FindInput(inventory, smelter, smelter.GetQueuedOre()) == null)
            {
                // The stale entry is dropped and the bake timer reset, so the next ore starts from
                // zero.
                smelter.RemoveOneOre();
                smelter.SetBakeTimer(0f);
            }
        }
        else
        {
            // Queues the first allowed stack in input order; that stack stays in its slot until
            // Spawn consumes it.
            foreach (var pos in InputsOf(smelter))
            {
                var item = inventory.GetItemAt(pos.x, pos.y);
                if (item != null && item.m_dropPrefab != null && smelter.IsItemAllowed(item.m_dropPrefab.name))
                {
                    smelter.RPC_AddOre(0L, item.m_dropPrefab.name, false);
                    break;
                }
            }
        }

        // Kinds without a fuel slot never touch the internal fuel counter.
        if (!HasFuelSlot(smelter))
        {
            return;
        }
        // An idle machine holds no internal fuel, so fuel only reaches the smelter while there is
        // work.
        if (smelter.GetQueueSize() == 0)
        {
            if (smelter.GetFuel() > 0f)
            {
                smelter.SetFuel(0f);
            }
            return;
        }
        // The same top-up as in the fuel-only branch.
        if (FuelInSlot(inventory, smelter) >= smelter.m_fuelPerProduct)
        {
            if (smelter.GetFuel() < smelter.m_fuelPerProduct)
            {
                smelter.SetFuel(smelter.m_fuelPerProduct);
            }
            return;
        }
        // Work is queued but fuel is short, so the machine stops and is flagged for resume.
        smelter.SetFuel(0f);
        smelter.GetComponent<ZNetView>().GetZDO().Set(OnKey, 0);
        smelter.GetComponent<ZNetView>().GetZDO().Set(ResumeKey, 1);
        Say(Title(smelter) + " out of fuel");
    }

    internal static int FuelInSlot(Inventory inventory, Smelter smelter)
    {
        // Zero when the slot is empty or holds something that isn't fuel.
        var item = inventory.GetItemAt(FuelSlotOf(smelter).x, FuelSlotOf(smelter).y);
        return item != null && IsFuel(smelter, item) ? item.m_stack : 0;
    }

    internal static void ConsumeFuel(Container container, Smelter smelter, int amount)
    {
        var inventory = container.GetInventory();
        var item = inventory.GetItemAt(FuelSlotOf(smelter).x, FuelSlotOf(smelter).y);
        if (item != null && IsFuel(smelter, item))
        {
            // Removes at most what the stack holds; the Spawn patch checks the amount before
            // calling this.
            inventory.RemoveItem(item, Mathf.Min(item.m_stack, amount));
        }
    }

    internal static int AddOutput(Container container, ItemDrop prefab, int amount)
    {
        return AddOutput(container.GetInventory(), prefab, amount);
    }

    // Returns what didn't fit.
    internal static int AddOutput(Inventory inventory, ItemDrop prefab, int amount)
    {
        // The same two-pass fill as Deposit, over the output row, returning the remainder. Example
        // with a maximum of 20: 30 products arrive while (0,1) holds 15 of the same item, (1,1) is
        // empty and (2,1) holds another item. Five go into (0,1) and 20 into (1,1), and 5 are
        // returned.
        var template = prefab.m_itemData;
        var max = template.m_shared.m_maxStackSize;
        var changed = false;
        foreach (var pos in OutputSlots)
        {
            if (amount <= 0)
            {
                break;
            }
            var stack = inventory.GetItemAt(pos.x, pos.y);
            if (stack == null || stack.m_shared.m_name != template.m_shared.m_name)
            {
                continue;
            }
            var fill = Mathf.Min(max - stack.m_stack, amount);
            if (fill > 0)
            {
                stack.m_stack += fill;
                amount -= fill;
                changed = true;
            }
        }
        foreach (var pos in OutputSlots)
        {
            if (amount <= 0)
            {
                break;
            }
            if (inventory.GetItemAt(pos.x, pos.y) != null)
            {
                continue;
            }
            var stack = template.Clone();
            // Each clone is tied to the product prefab by setting m_dropPrefab explicitly.
            stack.m_dropPrefab = prefab.gameObject;
            stack.m_stack = Mathf.Min(max, amount);
            stack.m_gridPos = pos;
            var added = stack.m_stack;
            if (inventory.AddItem(stack, pos))
            {
                amount -= added;
            }
        }
        if (changed)
        {
            inventory.Changed();
        }
        return amount;
    }
}

[HarmonyPatch(typeof(Smelter), "Awake")]
internal static class SmelterAwakePatch
{
    private static void Postfix(Smelter __instance)
    {
        MachineStorage.Setup(__instance);
    }
}

// AddItem is the funnel everything goes through. Reject foreign items, split
// the rest into the piles that accept it.
[HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
internal static class InventoryAddItemPatch
{
    // Returning false skips the stock AddItem and reports __result instead. Producer inventories
    // refuse every addition, registered smelter inventories refuse items they don't accept and
    // deposit the rest into their piles, and any other inventory runs the original.
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (MachineStorage.IsProducerInventory(__instance))
        {
            MachineStorage.Deny();
            __result = false;
            return false;
        }
        Smelter smelter;
        if (!MachineStorage.TryGetSmelter(__instance, out smelter))
        {
            return true;
        }
        if (!MachineStorage.Accepts(smelter, item))
        {
            MachineStorage.Deny();
            __result = false;
            return false;
        }
        // May be false, with the item's stack reduced to what didn't fit.
        __result = MachineStorage.Deposit(__instance, smelter, item);
        return false;
    }
}

// Drag-and-drop inside the open window lands on exact slots.
[HarmonyPatch(typeof(InventoryGrid), "DropItem")]
internal static class InventoryGridDropPatch
{
    /// <summary>
    /// The checks run in order: the target is a producer, the source is a producer, the target is a
    /// machine, the source is a machine.
    /// </summary>
    private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
    {
        var grid = __instance.GetInventory();
        if (MachineStorage.IsProducerInventory(grid))
        {
            MachineStorage.Deny();
            __result = false;
            return false;
        }
        Smelter smelter;
        if (MachineStorage.IsProducerInventory(fromInventory))
        {
            // From a producer, an item may be dropped only onto an empty slot, its own slot or a
            // stack of the same name, so its contents are never swapped with a different item.
            var target = grid.GetItemAt(pos.x, pos.y);
            if (target != null && target != item && target.m_shared.m_name != item.m_shared.m_name)
            {
                __result = false;
                return false;
            }
            return true;
        }
        if (MachineStorage.TryGetSmelter(grid, out smelter))
        {
            // When the target is a machine, the exact drop position must accept the item.
            if (!MachineStorage.SlotAccepts(smelter, pos, item))
            {
                MachineStorage.Deny();
                __result = false;
                return false;
            }
            return true;
        }
        if (MachineStorage.TryGetSmelter(fromInventory, out smelter))
        {
            // Keep its contents in their own slots.
            var target = grid.GetItemAt(pos.x, pos.y);
            if (target != null && target != item && target.m_shared.m_name != item.m_shared.m_name)
            {
                __result = false;
                return false;
            }
        }
        return true;
    }
}

// A stopped furnace keeps its queue and fuel: skip the whole update when off.
[HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
internal static class SmelterPausePatch
{
    /// <summary>
    /// Harmony still runs postfixes when this prefix skips the original, which is why
    /// SmelterFeedPatch and the other postfixes recheck IsRunning.
    /// </summary>
    private static bool Prefix(Smelter __instance)
    {
        if (!MachineStorage.IsFurnace(__instance))
        {
            return true;
        }
        var view = __instance.GetComponent<ZNetView>();
        // An unhandled smelter, an invalid view or a running machine gets the stock update.
        if (view == null || !view.IsValid() || MachineStorage.IsRunning(__instance, view))
        {
            return true;
        }
        // Only the owner may auto-restart; after a restart, the stock update runs in this same
        // tick.
        if (view.IsOwner() && MachineStorage.TryResume(__instance, view))
        {
            return true;
        }
        if (view.IsOwner())
        {
            // The result is discarded; the call is made for its effect while the machine is
            // stopped.
            __instance.GetDeltaTime();
            if (__instance.GetFuel() > 0f)
            {
                // Internal fuel is zeroed so the stopped machine doesn't process; fuel in the slot
                // is untouched.
                __instance.SetFuel(0f);
            }
        }
        // Visual state is still refreshed on every client.
        __instance.UpdateState();
        __instance.UpdateSmoke();
        return false;
    }
}

// A stopped machine doesn't count as active.
[HarmonyPatch(typeof(Smelter), "IsActive")]
internal static class SmelterIsActivePatch
{
    private static void Postfix(Smelter __instance, ref bool __result)
    {
        // This only ever turns true into false.
        if (!__result || !MachineStorage.IsFurnace(__instance))
        {
            return;
        }
        var view = __instance.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && !MachineStorage.IsRunning(__instance, view))
        {
            __result = false;
        }
    }
}

// A stopped machine hides its fuel effect.
[HarmonyPatch(typeof(Smelter), "UpdateState")]
internal static class SmelterStatePatch
{
    private static void Postfix(Smelter __instance)
    {
        if (!MachineStorage.IsFurnace(__instance) || __instance.m_haveFuelObject == null)
        {
            return;
        }
        var view = __instance.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && !MachineStorage.IsRunning(__instance, view))
        {
            // Runs after the stock UpdateState, overriding whatever it set on the fuel object.
            __instance.m_haveFuelObject.SetActive(false);
        }
    }
}

// Owner only: refill the fuel slot and feed ore from the input pile.
[HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
internal static class SmelterFeedPatch
{
    private static void Postfix(Smelter __instance)
    {
        if (!MachineStorage.IsFurnace(__instance))
        {
            return;
        }
        var view = __instance.GetComponent<ZNetView>();
        var container = __instance.GetComponent<Container>();
        // Only the owner feeds, so a single client writes the queue and fuel.
        if (view == null || !view.IsValid() || !view.IsOwner() || container == null)
        {
            return;
        }
        if (!MachineStorage.IsRunning(__instance, view))
        {
            return;
        }
        MachineStorage.Feed(__instance, container);
    }
}

// Output goes to the output slots; whatever doesn't fit is spawned as usual.
[HarmonyPatch(typeof(Smelter), "Spawn")]
internal static class SmelterSpawnPatch
{
    /// <summary>
    /// stack is the number of products; whatever is left in it is what the original Spawn puts into
    /// the world.
    /// </summary>
    private static bool Prefix(Smelter __instance, string ore, ref int stack)
    {
        if (!MachineStorage.IsFurnace(__instance))
        {
            return true;
        }
        var container = __instance.GetComponent<Container>();
        if (container == null)
        {
            return true;
        }
        // A machine without input slots runs its first conversion.
        var unqueued = MachineStorage.InputsOf(__instance).Length == 0;
        // Fuel-only kinds have no queued ore name, so they use the first conversion; the others
        // look up the conversion for the ore.
        var conversion = unqueued && __instance.m_conversion.Count > 0
            ? __instance.m_conversion[0]
            : __instance.GetItemConversion(ore);
        if (conversion == null)
        {
            return true;
        }
        // Example: with m_fuelPerProduct of 2 and a stack of 3, the slot must hold 6 fuel.
        var fuelNeeded = MachineStorage.HasFuelSlot(__instance) ? __instance.m_fuelPerProduct * stack : 0;
        // Fuel is checked before input, and ConsumeInput is all or nothing, so a failed check
        // removes nothing. Returning false then skips the spawn entirely.
        if (MachineStorage.FuelInSlot(container.GetInventory(), __instance) < fuelNeeded
            || (!unqueued && !MachineStorage.ConsumeInput(container, __instance, ore, stack)))
        {
            return false;
        }
        if (fuelNeeded > 0)
        {
            MachineStorage.ConsumeFuel(container, __instance, fuelNeeded);
        }
        // Only the overflow stays in stack: returning true lets the original spawn it, and when
        // everything fit the method returns false.
        stack = MachineStorage.AddOutput(container, conversion.m_to, stack);
        return stack > 0;
    }
}

// The window closes past autoCloseDistance; machines add their own extra
// distance, and a base above 8 metres falls back to 4.
[HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
internal static class MachineDistancePatch
{
    /// <summary>
    /// -1 means not yet captured. The value is captured once, on the first container window update,
    /// and shared by all machines.
    /// </summary>
    private static float baseDistance = -1f;

    private static void Prefix(InventoryGui __instance)
    {
        if (baseDistance < 0f)
        {
            // Example: a stock distance of 4 stays 4, so a charcoal kiln closes past 5 m and a
            // frigid kiln past 7 m; a distance of 10 would be replaced by 4.
            baseDistance = __instance.m_autoCloseDistance > 8f ? 4f : __instance.m_autoCloseDistance;
        }
        var container = __instance.m_currentContainer;
        var machine = container != null ? MachineStorage.KindOfContainer(container) : null;
        // Rewritten on every update, so plain containers get the base distance back.
        __instance.m_autoCloseDistance = machine != null ? baseDistance + machine.ExtraDistance : baseDistance;
        var player = Player.m_localPlayer;
        // Closes the window here as well, using the distance just set.
        if (container != null && player != null
            && Vector3.Distance(container.transform.position, player.transform.position) > __instance.m_autoCloseDistance)
        {
            __instance.Hide();
        }
    }
}

// Machine hover text drops its trailing note and hints at the menu.
[HarmonyPatch(typeof(Container), "GetHoverText")]
internal static class FurnaceHoverPatch
{
    private static void Postfix(Container __instance, ref string __result)
    {
        if (MachineStorage.KindOfContainer(__instance) == null || __result == null)
        {
            return;
        }
        // Strips one trailing parenthesised note together with the whitespace around it, so
        // "Furnace\n( Empty )" becomes "Furnace". This also applies to producers, since
        // KindOfContainer covers them.
        __result = System.Text.RegularExpressions.Regex.Replace(__result, @"\s*\([^)]*\)\s*$", "");
        if (MachineMenu.Open)
        {
            // While the machine menu is open, no hover text is shown.
            __result = string.Empty;
            return;
        }
        if (MachineStorage.KindOfContainer(__instance).Toggle)
        {
            // Only toggleable kinds get the hold hint.
            __result = __result + ConveyorFilterWindow.Localize("\nMore options available: hold [<color=yellow><b>$KEY_Use</b></color>]");
        }
    }
}

[HarmonyPatch(typeof(Container), "Interact")]
internal static class FurnaceInteractPatch
{
    /// <summary>
    /// __args[0] is Interact's first argument, read as the interacting Humanoid.
    /// </summary>
    private static bool Prefix(Container __instance, object[] __args, bool hold, ref bool __result)
    {
        // A tap goes to the machine menu first; a hold on a machine is swallowed.
        if (!hold)
        {
            // Every tap, on any container and through the redirected switches, is offered to
            // MachineMenu.Start first; if it declines, the stock Interact runs.
            if (MachineMenu.Start(__instance, __args[0] as Humanoid))
            {
                __result = true;
                return false;
            }
            return true;
        }
        if (MachineStorage.KindOfContainer(__instance) == null)
        {
            return true;
        }
        // A hold on a machine skips the stock Interact. The result is forced to false under
        // NativeRadial.ForcePlaceMode and otherwise left as it is.
        __result = NativeRadial.ForcePlaceMode ? false : __result;
        return false;
    }
}
