/*
 * Holds the shared drill state in network variables and lists that the server writes and clients
 * read, and raises static events when they change. Clients call server RPCs to insert or remove a
 * part, pull the start cord, buy the data chip or charge a battery. The server checks the
 * requester, updates the slot lists or phase, then answers with client RPCs that grab items, show
 * receipts or play effects. Update moves the phase from SpinningUp to Drilling to Finished by time
 * measured from PhaseStartTime, and each insert or removal re-checks Dormant against Armed. Slot
 * rules arrive as one synced string that is parsed only when it changes.
 */
using Unity.Netcode;

namespace TheDrill.Networking;

using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using TheDrill.Drill;
using TheDrill.Effects;
using TheDrill.Items;
using TheDrill.Patches;
using LethalLib.Modules;
using Unity.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Networked drill state. The server is authoritative over the slots, phase, timings and the charger.
/// </summary>
public partial class DrillNetworkHandler : NetworkBehaviour
{
    /// <summary>
    /// The phase is stored as a byte and read through Phase; checks such as Phase &gt;=
    /// DrillPhase.SpinningUp treat the enum's numeric order as progress.
    /// </summary>
    public readonly NetworkVariable<byte> PhaseVar = new(0);
    /// <summary>
    /// Server time at which the current phase began; PhaseElapsed and the wall tip both measure
    /// from it, and ServerSetPhase can backdate it.
    /// </summary>
    public readonly NetworkVariable<double> PhaseStartTime = new(0);

    /// <summary>
    /// Entries are separated by '|', each shaped "index=" then a required flag character and the
    /// accepted items; EnsureRulesParsed decodes it.
    /// </summary>
    public readonly NetworkVariable<FixedString4096Bytes> SyncedRules = new();
    /// <summary>
    /// x is the spin-up time and y the drilling travel time, in seconds; the readers below clamp
    /// both to at least 0.1.
    /// </summary>
    public readonly NetworkVariable<Vector2> SyncedTimings = new(new(6f, 45f));

    // Items live in per-slot NetworkLists.
    public NetworkList<int> SlotItems;
    /// <summary>
    /// SlotItems, SlotValues and SlotCharges are parallel lists indexed by slot id: item hash (0
    /// means empty), scrap value and battery charge.
    /// </summary>
    public NetworkList<int> SlotValues;
    public NetworkList<int> SlotCharges;
    /// <summary>
    /// True while a battery is being carried to the coil; new charge requests are refused until
    /// ServerReach clears it.
    /// </summary>
    public readonly NetworkVariable<bool> ChargerInUse = new(false);
    /// <summary>
    /// Server time until which the charger refuses requests; set to the overload length plus the
    /// configured cooldown.
    /// </summary>
    public readonly NetworkVariable<double> ChargerHotUntil = new(0);
    public readonly NetworkVariable<int> ChipProgress = new(0);
    /// <summary>
    /// Casts the synced int so the chip order state reaches every client.
    /// </summary>
    internal ChipOrder ChipState { get => (ChipOrder)ChipProgress.Value; set => ChipProgress.Value = (int)value; }
    /// <summary>
    /// Rolled anew in ResetCampaign.
    /// </summary>
    internal int BatteryQuota;
    /// <summary>
    /// The dropship carrying the chip; while it is null and the order is Queued, a reset returns
    /// the reserved dropship slot.
    /// </summary>
    internal ItemDropship? ChipFlight;
    /// <summary>
    /// True from a successful purchase until ChipDelivered or a reset, so the dropship count is
    /// decremented at most once per purchase.
    /// </summary>
    private bool _chipSlotReserved;

    // AcceptedItems is a comma-separated string per slot; parsing it on every read allocated on
    // every gate tick, interact scan and prompt refresh. The string only changes when the
    // networked rules variable changes, so the parse happens once per change.
    private readonly ItemRules[] _rules = new ItemRules[DrillSlotDefinitions.Count];

    /// <summary>
    /// Whether each slot must be filled before the drill can arm; filled together with _rules.
    /// </summary>
    private readonly bool[] _required = new bool[DrillSlotDefinitions.Count];
    /// <summary>
    /// Last rules string parsed; null at start, so the first read always parses.
    /// </summary>
    private string? _parsedRulesSource;
    /// <summary>
    /// PhaseStartTime value the wall tip was shown for; -1 means none yet. Each phase change writes
    /// a new start time, so the tip shows once per drilling run.
    /// </summary>
    private double _wallTipShownFor = -1;
    /// <summary>
    /// Seconds before the end of travel at which the tip appears: with 45 s travel it shows at 42 s
    /// elapsed.
    /// </summary>
    private const float WallTipLead = 3f;

    /// <summary>
    /// Reports whether this item type already exists anywhere: in a slot (compared by hash), in a
    /// player's hand or inventory, or as a spawned part in the scene, inactive objects included.
    /// </summary>
    internal bool HasPart(Item item)
    {
        int hash = ItemLookup.Hash(item);

        for (int i = 0; i < DrillSlotDefinitions.Count; i++)
        {
            if (GetSlotItemHash((DrillSlotId)i) == hash)
            {
                return true;
            }
        }

        // Already held by someone, or sitting as a loose PartItem prop - also counts as "in the drill set".
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null)
            {
                continue;
            }

            if (player.currentlyHeldObjectServer != null && player.currentlyHeldObjectServer.itemProperties == item)
            {
                return true;
            }

            if (player.ItemSlots == null)
            {
                continue;
            }

            foreach (GrabbableObject held in player.ItemSlots)
            {
                if (held != null && held.itemProperties == item)
                {
                    return true;
                }
            }
        }

        // Copies found in the scene but not spawned on the network are ignored.
        foreach (DrillPartItem loose in Object.FindObjectsOfType<DrillPartItem>(true))
        {
            if (loose != null && loose.IsSpawned && loose.itemProperties == item)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only the Cable and the Battery are limited to one copy; every other item returns false here.
    /// </summary>
    internal bool IsDuplicate(Item item)
    {
        return (item == DrillItems.ByKey["Cable"] || item == DrillItems.ByKey["Battery"]) &&
               HasPart(item);
    }

    /// <summary>
    /// Silently ignores requests whose sender does not own playerId; any other request gets a
    /// receipt, success or not.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    internal void BuyDataChipServerRpc(int playerId, ServerRpcParams rpc = default)
    {
        if (!IsRequester(playerId, rpc))
        {
            return;
        }

        Terminal? terminal = Object.FindObjectOfType<Terminal>();
        // Reject returns null when the purchase is allowed and a message otherwise.
        string? reject = terminal == null
            ? "Terminal offline."
            : AcquisitionRules.Reject(ChipState, terminal.groupCredits, terminal.numberOfItemsInDropship, terminal.vehicleInDropship);
        if (reject == null)
        {
            // A successful purchase queues the order, takes the chip price from group credits,
            // takes one dropship slot, marks it reserved and syncs credits and count to clients.
            ChipState = ChipOrder.Queued;
            terminal!.groupCredits -= AcquisitionRules.ChipPrice;
            terminal.numberOfItemsInDropship++;
            _chipSlotReserved = true;
            terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
            Plugin.Debug($"Data chip purchased by player {playerId}. Reserved for next dropship.");
        }

        // When the terminal is missing, reject is set, so the right side of ?? that dereferences
        // the terminal is never reached.
        ChipReceiptClientRpc(playerId, reject ?? AcquisitionRules.OrderedText(terminal!.groupCredits), reject == null);
    }

    [ClientRpc]
    private void ChipReceiptClientRpc(int playerId, string message, bool success)
    {
        PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
        // The RPC reaches every client, but the receipt is shown only where the local player's id
        // equals playerId.
        if (player != null && (int)player.playerClientId == playerId)
        {
            StartCoroutine(ShowReceipt(message, success));
        }
    }

    private static IEnumerator ShowReceipt(string message, bool success)
    {
        // Waits one frame, so the receipt appears on the next frame rather than inside the RPC
        // handler.
        yield return null;
        ChipTerminal.Receipt(message, success);
    }

    /// <summary>
    /// Once delivered, a later reset must not free the dropship slot again.
    /// </summary>
    internal void ChipDelivered()
    {
        _chipSlotReserved = false;
    }

    /// <summary>
    /// Returns the state before the reset; on clients it returns it without changing anything.
    /// </summary>
    internal ChipOrder ServerResetChipOrder()
    {
        ChipOrder previous = ChipState;
        if (!IsServer)
        {
            return previous;
        }

        // The terminal reserved a dropship slot but the package never flew. Free the slot count,
        // otherwise dropship space leaks on every reset before liftoff.
        if (previous == ChipOrder.Queued && ChipFlight == null && _chipSlotReserved)
        {
            Terminal? terminal = Object.FindObjectOfType<Terminal>();
            // The count is never taken below zero.
            if (terminal != null && terminal.numberOfItemsInDropship > 0)
            {
                terminal.numberOfItemsInDropship--;
                terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
            }
        }

        // The remaining fields are reset whether or not a slot was freed.
        _chipSlotReserved = false;
        ChipFlight = null;
        ChipState = ChipOrder.Available;
        DrillRig? r = DrillRig.Current;
        if (r != null)
        {
            r.RespawnChipNote();
        }

        Plugin.Log.LogInfo($"Data chip order reset ({previous} -> Available).");
        return previous;
    }

    /// <summary>
    /// Clears the chip order without touching the terminal's credits or dropship count, and rolls a
    /// battery quota with a new System.Random.
    /// </summary>
    internal void ResetCampaign()
    {
        _chipSlotReserved = false;
        ChipState = ChipOrder.Available;
        ChipFlight = null;
        BatteryQuota = AcquisitionRules.BatteryQuota(0, new System.Random());
    }

    /// <summary>
    /// Set on spawn and cleared on despawn only if it still points at this instance.
    /// </summary>
    public static DrillNetworkHandler? Instance { get; private set; }
    /// <summary>
    /// Fires on spawn and on every phase, rules or slot item change, on server and clients.
    /// </summary>
    public static event Action? StateChanged;
    /// <summary>
    /// SlotFilled fires when a slot's hash becomes nonzero, SlotEmptied with the previous hash when
    /// it was nonzero; replacing one item with another fires both.
    /// </summary>
    public static event Action<DrillSlotId>? SlotFilled;
    public static event Action<DrillSlotId, int>? SlotEmptied;

    internal static GameObject? Prefab { get; private set; }

    public DrillPhase Phase => (DrillPhase)PhaseVar.Value;

    /// <summary>
    /// The clamp keeps a zero or negative configured time a positive duration.
    /// </summary>
    public float SpinUpSeconds => Mathf.Max(0.1f, SyncedTimings.Value.x);

    public float TravelSeconds => Mathf.Max(0.1f, SyncedTimings.Value.y);

    /// <summary>
    /// Zero when no NetworkManager exists, which makes ChargerHot false.
    /// </summary>
    public double ServerNow => NetworkManager != null ? NetworkManager.ServerTime.Time : 0;

    public bool ChargerHot => ServerNow < ChargerHotUntil.Value;

    /// <summary>
    /// Example: hot until 130 with server time 127.5 gives 2.5; past that time it stays at 0.
    /// </summary>
    public float ChargerHotRemaining => (float)Math.Max(0, ChargerHotUntil.Value - ServerNow);

    /// <summary>
    /// The lists are created in Awake, before the object spawns, so Netcode can register them.
    /// </summary>
    private void Awake()
    {
        SlotItems = new NetworkList<int>();
        SlotValues = new NetworkList<int>();
        SlotCharges = new NetworkList<int>();
    }

    /// <summary>
    /// Registers the network prefab that the server later spawns to host this component.
    /// </summary>
    internal static void CreatePrefab()
    {
        Prefab = NetworkPrefabs.CreateNetworkPrefab("TheDrillNetworkHandler");
        Prefab.AddComponent<DrillNetworkHandler>();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        Instance = this;
        // Only SlotItems is observed; a change to a value or charge alone raises no event.
        SlotItems.OnListChanged += OnSlotListChanged;
        PhaseVar.OnValueChanged += OnPhaseChanged;
        SyncedRules.OnValueChanged += OnRulesChanged;

        // The server pushes its config and pads each list with zeros up to the slot count; lists
        // already long enough are left as they are.
        if (IsServer)
        {
            SyncedRules.Value = new FixedString4096Bytes(Plugin.Cfg.BuildSyncedRules());
            SyncedTimings.Value = new Vector2(Plugin.Cfg.SpinUpSeconds.Value, Plugin.Cfg.TravelSeconds.Value);
            while (SlotItems.Count < DrillSlotDefinitions.Count)
            {
                SlotItems.Add(0);
            }

            while (SlotValues.Count < DrillSlotDefinitions.Count)
            {
                SlotValues.Add(0);
            }

            while (SlotCharges.Count < DrillSlotDefinitions.Count)
            {
                SlotCharges.Add(0);
            }

            // Acquisition state loads at once, while slot and phase state load one frame later.
            DrillSaveData.LoadAcquisition(this);
            StartCoroutine(LoadSaveNextFrame());
        }

        Plugin.Debug($"DrillNetworkHandler spawned (server={IsServer}).");
        StateChanged?.Invoke();
    }

    // One-frame delay before the saved drill state is applied.
    private IEnumerator LoadSaveNextFrame()
    {
        yield return null;
        DrillSaveData.LoadInto(this);
    }

    /// <summary>
    /// Removes the same handlers added in OnNetworkSpawn.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        SlotItems.OnListChanged -= OnSlotListChanged;
        PhaseVar.OnValueChanged -= OnPhaseChanged;
        SyncedRules.OnValueChanged -= OnRulesChanged;

        if (Instance == this)
        {
            Instance = null;
        }

        base.OnNetworkDespawn();
    }

    private void OnPhaseChanged(byte previous, byte current)
    {
        StateChanged?.Invoke();
    }

    private void OnRulesChanged(FixedString4096Bytes previous, FixedString4096Bytes current)
    {
        StateChanged?.Invoke();
    }

    private void OnSlotListChanged(NetworkListEvent<int> change)
    {
        // Only in-place value changes within the slot range raise slot events; the padding Adds
        // made on spawn raise only StateChanged.
        if (change.Type == NetworkListEventType.Value && change.Index < DrillSlotDefinitions.Count)
        {
            if (change.PreviousValue != 0) SlotEmptied?.Invoke((DrillSlotId)change.Index, change.PreviousValue);
            if (change.Value != 0) SlotFilled?.Invoke((DrillSlotId)change.Index);
        }

        StateChanged?.Invoke();
    }

    public int GetSlotItemHash(DrillSlotId id)
    {
        return Get(SlotItems, id);
    }

    public int GetSlotValue(DrillSlotId id)
    {
        return Get(SlotValues, id);
    }

    public int GetSlotCharge(DrillSlotId id)
    {
        return Get(SlotCharges, id);
    }

    /// <summary>
    /// Returns 0 for a missing list or an index past its end, such as before the server's padding
    /// has arrived.
    /// </summary>
    private static int Get(NetworkList<int> list, DrillSlotId id)
    {
        int i = (int)id;
        return list == null || i >= list.Count ? 0 : list[i];
    }

    /// <summary>
    /// A slot counts as filled when its stored hash is nonzero.
    /// </summary>
    public bool IsSlotFilled(DrillSlotId id)
    {
        return GetSlotItemHash(id) != 0;
    }

    public Item GetSlotItem(DrillSlotId id)
    {
        return ItemLookup.Find(GetSlotItemHash(id));
    }

    public ItemRules GetRules(DrillSlotId id)
    {
        EnsureRulesParsed();
        return _rules[(int)id];
    }

    public bool IsSlotRequired(DrillSlotId id)
    {
        EnsureRulesParsed();
        return _required[(int)id];
    }

    /// <summary>
    /// Returns true when no slot is required.
    /// </summary>
    public bool AllRequiredSlotsFilled()
    {
        foreach (DrillSlotDefinition def in DrillSlotDefinitions.All)
        {
            if (IsSlotRequired(def.Id) && !IsSlotFilled(def.Id))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Clamped at zero, so a start time ahead of the current server time reads as no time elapsed.
    /// </summary>
    public float PhaseElapsed => NetworkManager != null
        ? (float)Math.Max(0, NetworkManager.ServerTime.Time - PhaseStartTime.Value)
        : 0;

    /// <summary>
    /// Resets every slot to its default rules and required flag, then overrides them with each
    /// valid entry. Example: "2=1Cable,Battery|0=0" makes slot 2 required with rules built from
    /// "Cable,Battery", and slot 0 not required with rules built from an empty list.
    /// </summary>
    private void EnsureRulesParsed()
    {
        string source = SyncedRules.Value.ToString();
        if (source == _parsedRulesSource)
        {
            return;
        }

        _parsedRulesSource = source;
        foreach (DrillSlotDefinition def in DrillSlotDefinitions.All)
        {
            _rules[(int)def.Id] = new ItemRules(def.DefaultAcceptedItems);
            _required[(int)def.Id] = def.RequiredToArm;
        }

        foreach (string entry in source.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            int split = entry.IndexOf('=');
            // Skips entries with no '=', with '=' first, with a non-numeric index or with an index
            // outside the slot range.
            if (split <= 0 || !int.TryParse(entry.Substring(0, split), out int index) || index < 0 || index >= _rules.Length)
            {
                continue;
            }

            string accepted = entry.Substring(split + 1);
            // Required unless the first character after '=' is '0'; an empty value, as in "3=",
            // counts as required.
            _required[index] = accepted.Length == 0 || accepted[0] != '0';
            _rules[index] = new ItemRules(accepted.Length > 0 ? accepted.Substring(1) : string.Empty);
        }
    }

    /// <summary>
    /// Takes the item off the network, then either stores it in the slot or spawns a replacement at
    /// refundPosition with the same value and charge.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void InsertItemServerRpc(int slotIndex, NetworkObjectReference heldRef, int playerId, Vector3 refundPosition, ServerRpcParams rpc = default)
    {
        if (slotIndex < 0 || slotIndex >= DrillSlotDefinitions.Count)
        {
            return;
        }

        // Only a spawned item in no one's hand goes in, with its own value and charge.
        if (!IsRequester(playerId, rpc) || !heldRef.TryGet(out NetworkObject netObj) || netObj.GetComponent<GrabbableObject>() is not { } held || held.isHeld)
        {
            return;
        }

        // Hash, value and charge are captured before the object is despawned.
        int itemHash = ItemLookup.Hash(held.itemProperties);
        int scrapValue = held.scrapValue;
        int charge = held is DrillPartItem part ? part.Charge : 0;
        netObj.Despawn();
        DrillSlotId id = (DrillSlotId)slotIndex;
        DrillSlotDefinition def = DrillSlotDefinitions.Get(id);
        Item item = ItemLookup.Find(itemHash);

        // Accepted when the slot's rules match and, if the slot sets a minimum charge, the charge
        // meets it: a minimum of 50 rejects a battery at 40.
        bool accepted = item != null && GetRules(id).Matches(item, null)
            && (def.MinBatteryCharge <= 0 || charge >= def.MinBatteryCharge);

        // Reject late inserts once the drill has started spinning up.
        if (IsSlotFilled(id) || !accepted || Phase >= DrillPhase.SpinningUp)
        {
            // Filled slots, refused items and any phase from SpinningUp onward all lead to the
            // refund.
            Plugin.Log.LogInfo($"Insert into {id} rejected (filled={IsSlotFilled(id)}, accepted={accepted}, phase={Phase}); refunding.");
            ServerSpawnItem(item, refundPosition, scrapValue, charge);
            return;
        }

        // Value and charge are written before the hash, so they are in place when the hash change
        // raises SlotFilled.
        SlotValues[slotIndex] = scrapValue;
        SlotCharges[slotIndex] = charge;
        SlotItems[slotIndex] = itemHash;
        Plugin.Log.LogInfo($"Drill slot {id} filled with '{item.itemName}'.");
        // Filling the last required slot can move Dormant to Armed.
        ServerEvaluateArmed();
    }

    /// <summary>
    /// Only a filled, removable slot can be emptied, only by a living requester and only before
    /// spin-up.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void RemoveItemServerRpc(int slotIndex, int playerId, Vector3 spawnPosition, ServerRpcParams rpc = default)
    {
        if (slotIndex < 0 || slotIndex >= DrillSlotDefinitions.Count)
        {
            return;
        }

        DrillSlotId id = (DrillSlotId)slotIndex;
        if (!IsSlotFilled(id) || Phase >= DrillPhase.SpinningUp || !IsRequester(playerId, rpc))
        {
            return;
        }

        if (!DrillSlotDefinitions.Get(id).Removable)
        {
            return;
        }

        Item item = GetSlotItem(id);
        int value = GetSlotValue(id);
        int charge = GetSlotCharge(id);

        // The item is spawned first; if spawning fails, the slot keeps its contents.
        NetworkObject netObj = ServerSpawnItem(item, spawnPosition, value, charge);
        if (netObj == null)
        {
            return;
        }

        // Clearing a required slot drops an Armed drill back to Dormant through
        // ServerEvaluateArmed.
        SlotItems[slotIndex] = 0;
        SlotValues[slotIndex] = 0;
        SlotCharges[slotIndex] = 0;
        ServerEvaluateArmed();

        // Hand the item straight to the requester.
        GiveToPlayerClientRpc(netObj, playerId);
        Plugin.Log.LogInfo($"Drill slot {id} emptied by player {playerId}.");
    }

    [ClientRpc]
    private void GiveToPlayerClientRpc(NetworkObjectReference itemRef, int playerId)
    {
        PlayerControllerB local = GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController
            : null;
        if (local == null || (int)local.playerClientId != playerId)
        {
            return;
        }

        // The spawned item may not have reached this client yet.
        StartCoroutine(GrabWhenReady(local, itemRef));
    }

    /// <summary>
    /// Checks once per frame, starting one frame after the RPC, for up to two seconds of real time,
    /// then gives up without grabbing.
    /// </summary>
    private IEnumerator GrabWhenReady(PlayerControllerB player, NetworkObjectReference itemRef)
    {
        float deadline = Time.realtimeSinceStartup + 2f;
        do
        {
            yield return null;
            if (itemRef.TryGet(out NetworkObject netObj))
            {
                ItemGrabber.TryGrab(player, netObj.GetComponent<GrabbableObject>());
                yield break;
            }
        }
        while (Time.realtimeSinceStartup < deadline);
    }

    /// <summary>
    /// playerId indexes allPlayerScripts; it passes only when in range, non-null, alive and
    /// matching the RPC sender's client id.
    /// </summary>
    private static bool IsRequester(int id, ServerRpcParams rpc)
    {
        PlayerControllerB[]? all = StartOfRound.Instance?.allPlayerScripts;
        return all != null && id >= 0 && id < all.Length && all[id] != null &&
               all[id].actualClientId == rpc.Receive.SenderClientId && !all[id].isPlayerDead;
    }

    /// <summary>
    /// Any client may pull the cord; re-evaluating first keeps a drill that has lost a required
    /// part from spinning up.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void PullStartCordServerRpc()
    {
        ServerEvaluateArmed();
        if (Phase != DrillPhase.Armed)
        {
            return;
        }

        ServerSetPhase(DrillPhase.SpinningUp);
    }

    [ServerRpc(RequireOwnership = false)]
    public void ChargeBatteryServerRpc(NetworkObjectReference batteryRef, int playerId, ServerRpcParams rpc = default)
    {
        // A hot or busy charger ignores the request.
        if (ChargerHot || ChargerInUse.Value)
        {
            return;
        }

        if (!IsRequester(playerId, rpc) || !batteryRef.TryGet(out NetworkObject netObj))
        {
            Plugin.Debug($"Charger rejected player {playerId}: sender or battery could not be resolved.");
            return;
        }

        DrillPartItem battery = netObj.GetComponent<DrillPartItem>();
        // The battery must report a battery, be below 100 charge and be held by this player.
        if (battery == null || !battery.HasBattery || battery.Charge >= 100 ||
            StartOfRound.Instance.allPlayerScripts[playerId].currentlyHeldObjectServer != battery)
        {
            Plugin.Debug($"Charger rejected player {playerId}: battery full, invalid or no longer held.");
            return;
        }

        ItemCharger station = Object.FindObjectOfType<ItemCharger>();
        if (station == null)
        {
            return;
        }

        PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerId];
        // The player must be within grab distance plus 2 units of the charger.
        if (Vector3.Distance(player.transform.position, station.transform.position) > player.grabDistance + 2f)
        {
            return;
        }

        // Clients animate the reach toward the same server time at which the server checks for
        // contact.
        double contactAt = ServerNow + ChargeMotion.ContactSeconds;
        ChargerInUse.Value = true;
        BatteryReachClientRpc(batteryRef, contactAt);
        StartCoroutine(ServerReach(battery, player, station, contactAt));
    }

    [ClientRpc]
    private void BatteryReachClientRpc(NetworkObjectReference batteryRef, double contactAt)
    {
        if (batteryRef.TryGet(out NetworkObject netObj))
        {
            netObj.GetComponent<BatteryGrip>()?.BeginReach(Object.FindObjectOfType<ItemCharger>(), contactAt);
        }
    }

    /// <summary>
    /// Waits until contactAt, stopping early if the player lets go, dies, loses control or the
    /// charger disappears.
    /// </summary>
    private IEnumerator ServerReach(DrillPartItem battery, PlayerControllerB player, ItemCharger station, double contactAt)
    {
        while (IsSpawned && ServerNow < contactAt)
        {
            if (!StillHolding(battery, player) || station == null)
            {
                break;
            }

            yield return null;
        }

        // After a despawn no network variable is touched.
        if (!IsSpawned)
        {
            yield break;
        }

        // ChargerInUse is cleared on every path that gets this far.
        ChargerInUse.Value = false;
        if (!StillHolding(battery, player) || station == null || ServerNow < contactAt ||
            Vector3.ProjectOnPlane(player.transform.position - station.transform.position, Vector3.up).sqrMagnitude > 2.56f)
        {
            Plugin.Debug("Charger reach interrupted before contact.");
            yield break;
        }

        Plugin.Debug("High-Voltage Battery at coil. Starting overload.");
        // A negative configured cooldown counts as zero.
        ChargerHotUntil.Value = ServerNow + ChargerOverload.SequenceSeconds +
            Mathf.Max(0, Plugin.Cfg.ChargerCooldownSeconds.Value);
        BatteryOverloadClientRpc(battery.NetworkObject, (int)player.playerClientId, Plugin.Cfg.ChargerOverloadDamage.Value);
        StartCoroutine(ServerFinishCharge(battery));
    }

    private static bool StillHolding(DrillPartItem battery, PlayerControllerB player)
    {
        return battery != null && battery.IsSpawned && player != null && player.isPlayerControlled &&
               !player.isPlayerDead && player.currentlyHeldObjectServer == battery;
    }

    /// <summary>
    /// Sets full charge only if the battery still exists, but the ship surge is sent either way.
    /// </summary>
    private IEnumerator ServerFinishCharge(DrillPartItem battery)
    {
        yield return new WaitForSeconds(ChargerOverload.ChargeCompleteAt);
        if (battery != null && battery.IsSpawned)
        {
            battery.ServerSetCharge(100);
            Plugin.Debug("High-Voltage Battery reached 100% charge.");
        }

        ShipSurgeClientRpc();
    }

    [ClientRpc]
    private void ShipSurgeClientRpc()
    {
        if (StartOfRound.Instance != null)
        {
            StartOfRound.Instance.PowerSurgeShip();
        }
    }

    [ClientRpc]
    private void BatteryOverloadClientRpc(NetworkObjectReference batteryRef, int playerId, int damage)
    {
        // The overload still plays when this client cannot resolve the battery, with no part
        // passed.
        batteryRef.TryGet(out NetworkObject netObj);
        if (netObj != null)
        {
            netObj.GetComponent<BatteryGrip>()?.Recoil();
        }

        ChargerOverload.Play(netObj != null ? netObj.GetComponent<DrillPartItem>() : null,
            playerId, damage);
    }

    /// <summary>
    /// Runs on every client from its own view of the synced phase and start time.
    /// </summary>
    private void ShowWallTipIfDue()
    {
        // Shown a few seconds before the drill reaches the wall.
        if (Phase != DrillPhase.Drilling || PhaseElapsed < TravelSeconds - WallTipLead)
        {
            return;
        }

        // Shown once per start time and only when a HUD exists.
        if (_wallTipShownFor == PhaseStartTime.Value || HUDManager.Instance == null)
        {
            return;
        }

        _wallTipShownFor = PhaseStartTime.Value;

        HUDManager.Instance.DisplayTip(
            "Wall 1, Drill 0",
            "The Company reinforced it. What's past this wall isn't finished yet. Thanks for playing!");
    }

    private void Update()
    {
        if (IsSpawned)
        {
            ShowWallTipIfDue();
        }

        if (!IsServer || !IsSpawned)
        {
            return;
        }

        // Each transition writes a new start time, so Drilling is timed from its own start.
        switch (Phase)
        {
            case DrillPhase.SpinningUp when PhaseElapsed >= SpinUpSeconds:
                ServerSetPhase(DrillPhase.Drilling);
                break;
            case DrillPhase.Drilling when PhaseElapsed >= TravelSeconds:
                ServerSetPhase(DrillPhase.Finished);
                break;
        }
    }

    /// <summary>
    /// Switches only between Dormant and Armed; later phases are left untouched.
    /// </summary>
    private void ServerEvaluateArmed()
    {
        if (!IsServer)
        {
            return;
        }

        if (Phase == DrillPhase.Dormant && AllRequiredSlotsFilled())
        {
            ServerSetPhase(DrillPhase.Armed);
        }
        else if (Phase == DrillPhase.Armed && !AllRequiredSlotsFilled())
        {
            ServerSetPhase(DrillPhase.Dormant);
        }
    }

    /// <summary>
    /// elapsedAlready backdates the start: restoring Drilling with 30 s elapsed and 45 s travel
    /// finishes 15 s later. Loads pass fireEvents false, so a restored Finished phase sends no
    /// finish RPC.
    /// </summary>
    internal void ServerSetPhase(DrillPhase phase, double elapsedAlready = 0, bool fireEvents = true)
    {
        if (!IsServer) return;
        // Backdate the phase start so a restored phase resumes where it left off.
        PhaseStartTime.Value = NetworkManager.ServerTime.Time - elapsedAlready;
        PhaseVar.Value = (byte)phase;
        Plugin.Log.LogInfo($"Drill phase -> {phase}");
        if (fireEvents && phase == DrillPhase.Finished)
        {
            OnDrillFinishedServer();
        }
    }

    private void OnDrillFinishedServer()
    {
        DrillFinishedClientRpc();
    }

    [ClientRpc]
    private void DrillFinishedClientRpc()
    {
        // Shakes only with the config option on, a HUD present and the local player within 60
        // units of the drill.
        if (Plugin.Cfg.CameraShake.Value && HUDManager.Instance != null && DrillRig.LocalPlayerNearDrill(60f))
        {
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
        }
    }

    /// <summary>
    /// Returns null off the server or when the prefab lacks a GrabbableObject or NetworkObject;
    /// level scrap gets no parent, other items use the given container or the round's scrap
    /// container.
    /// </summary>
    internal NetworkObject? ServerSpawnItem(Item item, Vector3 position, int scrapValue, int charge, bool levelScrap = false, Transform? container = null)
    {
        if (!IsServer || item == null || item.spawnPrefab == null)
        {
            return null;
        }

        if (item.spawnPrefab.GetComponent<GrabbableObject>() == null ||
            item.spawnPrefab.GetComponent<NetworkObject>() == null)
        {
            return null;
        }

        Transform? parent = levelScrap ? null : container != null ? container : RoundManager.Instance?.spawnedScrapContainer;
        GameObject go = Instantiate(item.spawnPrefab, position, Quaternion.identity, parent);
        GrabbableObject loot = go.GetComponent<GrabbableObject>();
        loot.fallTime = 0f;

        // Level scrap gets its resting rotation and value here; other scrap and apparatus get
        // their value through ConfigureItemClientRpc after spawning.
        if (levelScrap)
        {
            go.transform.rotation = Quaternion.Euler(item.restingRotation);
            loot.SetScrapValue(scrapValue);
        }

        DrillPartItem? part = go.GetComponent<DrillPartItem>();
        if (part != null)
        {
            // Charge is clamped to 0..100 before Spawn, so 130 becomes 100 in the spawned state.
            part.chargePercent.Value = Mathf.Clamp(charge, 0, 100);
        }

        NetworkObject no = go.GetComponent<NetworkObject>();
        // The argument is destroyWithScene, set false here.
        no.Spawn(false);

        if (!levelScrap && (item.isScrap || loot is LungProp))
        {
            ConfigureItemClientRpc(no, scrapValue);
        }

        return no;
    }

    [ClientRpc]
    private void ConfigureItemClientRpc(NetworkObjectReference itemRef, int value)
    {
        StartCoroutine(ConfigureWhenSpawned(itemRef, value));
    }

    /// <summary>
    /// Checks at once and then each frame for up to two seconds, giving up if the object never
    /// resolves.
    /// </summary>
    private static IEnumerator ConfigureWhenSpawned(NetworkObjectReference itemRef, int value)
    {
        float deadline = Time.realtimeSinceStartup + 2f;
        NetworkObject netObj;
        while (!itemRef.TryGet(out netObj))
        {
            if (Time.realtimeSinceStartup >= deadline)
            {
                yield break;
            }

            yield return null;
        }

        GrabbableObject loot = netObj.GetComponent<GrabbableObject>();
        if (loot == null)
        {
            yield break;
        }

        // Only scrap items get the value.
        if (loot.itemProperties.isScrap)
        {
            loot.SetScrapValue(value);
        }

        // A re-spawned apparatus starts undocked, unpowered and silent.
        if (loot is LungProp lung)
        {
            lung.isLungDocked = false;
            lung.isLungDockedInElevator = false;
            lung.isLungPowered = false;
            AudioSource? lungAudio = lung.GetComponent<AudioSource>();
            if (lungAudio != null)
            {
                lungAudio.Stop();
            }
        }
    }

    /// <summary>
    /// Empties every slot and returns to Dormant with a fresh start time; the chip order is left as
    /// it is.
    /// </summary>
    internal void ServerResetAll()
    {
        if (!IsServer)
        {
            return;
        }

        for (int i = 0; i < SlotItems.Count; i++)
        {
            SlotItems[i] = 0;
            SlotValues[i] = 0;
            SlotCharges[i] = 0;
        }

        ServerSetPhase(DrillPhase.Dormant);
    }

    /// <summary>
    /// Missing entries in the saved lists become 0. The phase is restored without the finish event,
    /// then re-checked so a Dormant save with all required slots filled comes back Armed.
    /// </summary>
    internal void ServerApplyLoaded(IList<int> slotHashes, IList<int> values, IList<int> charges, DrillPhase phase, float phaseElapsed)
    {
        for (int i = 0; i < SlotItems.Count; i++)
        {
            SlotValues[i] = i < values.Count ? values[i] : 0;
            SlotCharges[i] = i < charges.Count ? charges[i] : 0;
            SlotItems[i] = i < slotHashes.Count ? slotHashes[i] : 0;
        }

        ServerSetPhase(phase, phaseElapsed, false);
        ServerEvaluateArmed();
    }

    /// <summary>
    /// Fills each empty slot with the first item its rules match, or else the first item with a
    /// prefab, skipping duplicates; slots with a charge minimum get charge 100.
    /// </summary>
    internal void ServerDebugFillAll()
    {
        if (!IsServer)
        {
            return;
        }

        List<Item> all = StartOfRound.Instance.allItemsList.itemsList;

        foreach (DrillSlotDefinition def in DrillSlotDefinitions.All)
        {
            if (IsSlotFilled(def.Id))
            {
                continue;
            }

            ItemRules rules = GetRules(def.Id);
            Item pick = all.Find(it => it != null && rules.Matches(it, null));
            pick ??= all.Find(it => it != null && it.spawnPrefab != null);
            if (pick == null || IsDuplicate(pick))
            {
                continue;
            }

            SlotValues[(int)def.Id] = DrillItems.RollValue(pick);
            SlotCharges[(int)def.Id] = def.MinBatteryCharge > 0 ? 100 : 0;
            SlotItems[(int)def.Id] = ItemLookup.Hash(pick);
        }

        ServerEvaluateArmed();
    }
}
