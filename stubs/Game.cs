// Stand-in for the game's own types (player, round, terminal, dropship, charger, HUD, items). Plain
// members that the plug-in calls; the methods that the plug-in patches do the game's plain work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public enum ScreenShakeType { Small, Big, Long, VeryStrong, Constant }
public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution }
public enum ItemGroup { }

public class Item : ScriptableObject
{
    public int itemId; public string itemName; public GameObject spawnPrefab; public Sprite itemIcon;
    public float weight = 1f, batteryUsage, grabAnimationTime, verticalOffset;
    public bool twoHanded, twoHandedAnimation, canBeGrabbedBeforeGameStart, isScrap, itemSpawnsOnGround = true, canBeInspected,
        requiresBattery, automaticallySetUsingPower, saveItemVariable, isConductiveMetal, isDefensiveWeapon;
    public string grabAnim; public int minValue, maxValue, highestSalePercentage, creditsWorth;
    public string[] toolTips = Array.Empty<string>(); public Vector3 positionOffset, rotationOffset, restingRotation;
    public Mesh[] meshVariants; public Material[] materialVariants; public List<ItemGroup> spawnPositionTypes;
    public AudioClip grabSFX, dropSFX, pocketSFX, throwSFX;
}

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new(); }
public struct Battery { public bool empty; public float charge; public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; } }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties; public bool grabbable = true, grabbableToEnemies, isHeld, isPocketed, isInShipRoom, scrapPersistedThroughRounds;
    public PlayerControllerB playerHeldBy; public Transform parentObject; public MeshRenderer mainObjectRenderer;
    public float fallTime = 1f; public Vector3 targetFloorPosition, startFallingPosition; public int scrapValue; public Battery insertedBattery;
    public bool hasHitGround;
    public virtual void Start() { if (itemProperties != null && itemProperties.requiresBattery && insertedBattery.charge == 0) insertedBattery = new Battery(false, 1f); }
    public virtual void Update()
    {
        if (parentObject != null && isHeld) transform.SetPositionAndRotation(parentObject.TransformPoint(itemProperties.positionOffset), parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset));
    }
    public virtual void InteractItem() { }
    public virtual void EquipItem() { if (playerHeldBy != null && playerHeldBy.IsOwner) SetControlTipsForItem(); }
    public virtual void SetControlTipsForItem() { if (HUDManager.Instance != null) HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties); }
    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }
    public virtual void GrabItem() { }
    public virtual void DiscardItem() { }
    public void EnablePhysics(bool enable) { foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = enable; }
    public void SetScrapValue(int v) { scrapValue = v; var scan = GetComponentInChildren<ScanNodeProperties>(); if (scan != null) { scan.scrapValue = v; scan.subText = $"Value: ${v}"; } }
}

public class PhysicsProp : GrabbableObject { }
public class LungProp : GrabbableObject { public bool isLungDocked = true, isLungDockedInElevator, isLungPowered = true; public GameObject sparkParticle; public AudioClip connectSFX, disconnectSFX, removeFromMachineSFX; }
public class KeyItem : GrabbableObject { }
public class ScanNodeProperties : MonoBehaviour { public string headerText, subText; public int maxRange, minRange, creatureScanID, nodeType, scrapValue; public bool requiresLineOfSight; }
public class RandomScrapSpawn : MonoBehaviour { public bool spawnUsed, spawnedItemsCopyPosition; public float itemSpawnRange = 1f; public Transform spawnWithParent; }
public class QuickMenuManager : MonoBehaviour { public bool isMenuOpen; }
public class InteractEvent : UnityEvent<PlayerControllerB> { }
public class InteractEventFloat : UnityEvent<float> { }

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true, oneHandedItemAllowed = true, twoHandedItemAllowed, holdInteraction, isLadder, specialCharacterAnimation, lockPlayerPosition,
        useRaycastToGetTopPosition, interactCooldown = true, disableTriggerMesh, isBeingHeldByPlayer, isPlayingSpecialAnimation;
    public string hoverTip = "", disabledHoverTip = "", holdTip = "", animationString, stopAnimationString;
    public float timeToHold = 0.5f, animationWaitTime = 2f, cooldownTime = 1f;
    public Sprite hoverIcon, disabledHoverIcon;
    public Transform topOfLadderPosition, bottomOfLadderPosition, playerPositionNode, ladderHorizontalPosition, ladderPlayerPositionNode;
    public InteractEvent onInteract = new(), onInteractEarly = new(), onInteractEarlyOtherClients = new(), onStopInteract = new(), onCancelAnimation = new();
    public InteractEventFloat holdingInteractEvent = new();
    public void Interact(Transform playerTransform)
    {
        // onInteract is invoked at once whenever the trigger is interactable. The game's
        // InteractTrigger also applies its cooldown, hold and animation settings, which this stub
        // ignores.
        if (!interactable) return;
        var player = playerTransform.GetComponent<PlayerControllerB>();
        onInteract.Invoke(player);
    }
    public void StopInteraction() { isBeingHeldByPlayer = false; }
}

public class AnimatedObjectTrigger : MonoBehaviour { public Animator triggerAnimator; public bool boolValue; }

public class ShipLights : MonoBehaviour { public bool areLightsOn = true; public void SetShipLightsOnLocalClientOnly(bool on) => areLightsOn = on; }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, actualClientId; public string playerUsername = "Player";
        public bool isPlayerDead, isPlayerControlled = true, twoHanded, inSpecialInteractAnimation, isGrabbingObjectAnimation, isTestingPlayer,
            isClimbingLadder, inVehicleAnimation, isInHangarShipRoom, isTypingChat, inTerminalMenu, inSpecialMenu, throwingObject, waitingToDropItem,
            IsInspectingItem, jetpackControls, disablingJetpackControls, disableInteract, grabInvalidated, isHoldingObject;
        public float sinkingValue, carryWeight = 1f, grabDistance = 3f, grabObjectAnimationTime; public int health = 100, currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer, currentlyGrabbingObject; public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public InteractTrigger hoveringOverTrigger, currentTriggerInAnimationWith; public Coroutine grabObjectCoroutine;
        public Animator playerBodyAnimator; public UnityEngine.UI.Image cursorIcon; public TextMeshProUGUI cursorTip;
        public Transform localItemHolder, serverItemHolder, playerModelArmsMetarig, thisPlayerBody; public CharacterController thisController;
        public Camera gameplayCamera; public QuickMenuManager quickMenuManager; public object inAnimationWithEnemy; public Vector3 externalForceAutoFade;
        private int interactableObjectsMask = (1 << 6) | (1 << 9);

        public int FirstEmptyItemSlot(GrabbableObject item = null) => Array.FindIndex(ItemSlots, s => s == null);
        public void SetSpecialGrabAnimationBool(bool on, GrabbableObject item = null) => playerBodyAnimator?.SetBool("Grab", on);
        public void DamagePlayer(int damage, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath cause = CauseOfDeath.Unknown)
        {
            // This only lowers health and marks death at zero. The game's DamagePlayer also plays
            // effects, syncs over the network and kills the player through its own death path.
            health = Math.Max(0, health - damage);
            if (health == 0) isPlayerDead = true;
        }

        [ServerRpc] public void GrabObjectServerRpc(NetworkObjectReference grabbed) { }

        public IEnumerator GrabObject()
        {
            yield return new WaitForSeconds(grabObjectAnimationTime);
            var item = currentlyGrabbingObject;
            if (item == null || grabInvalidated) { isGrabbingObjectAnimation = false; yield break; }
            int slot = FirstEmptyItemSlot(item);
            ItemSlots[slot] = item; currentItemSlot = slot;
            item.parentObject = localItemHolder; item.playerHeldBy = this; item.isHeld = true; item.hasHitGround = false;
            currentlyHeldObjectServer = item; isHoldingObject = true; twoHanded = item.itemProperties.twoHanded;
            item.EnablePhysics(false); item.GrabItem(); item.EquipItem();
            isGrabbingObjectAnimation = false; currentlyGrabbingObject = null;
        }

        /// <summary>Releases the held item into the world (or destroys it when placed into something).</summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default)
        {
            var item = currentlyHeldObjectServer; if (item == null) return;
            ItemSlots[currentItemSlot] = null; item.isHeld = false; item.playerHeldBy = null; item.parentObject = null;
            item.transform.position = placeObject ? placePosition : transform.position + transform.forward;
            carryWeight = Mathf.Clamp(carryWeight - (item.itemProperties.weight - 1f), 1f, 10f);
            currentlyHeldObjectServer = null; isHoldingObject = false; twoHanded = false; item.EnablePhysics(true); item.DiscardItem();
            HUDManager.Instance?.ClearControlTips();
        }

        private void Interact_performed(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            if (!context.performed) return;
            SetHoverTipAndCurrentInteractTrigger();
            if (hoveringOverTrigger != null && hoveringOverTrigger.interactable) hoveringOverTrigger.Interact(transform);
            else BeginGrabObject();
        }

        // The local player refreshes what it hovers every frame.
        private void Update() { if (IsOwner && isPlayerControlled && !isPlayerDead) SetHoverTipAndCurrentInteractTrigger(); }

        private bool Look(out RaycastHit hit) => Physics.Raycast(new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward), out hit, grabDistance, interactableObjectsMask);

        public void SetHoverTipAndCurrentInteractTrigger()
        {
            hoveringOverTrigger = null;
            if (gameplayCamera == null || !Look(out var hit)) return;
            var trigger = hit.collider.GetComponent<InteractTrigger>();
            if (trigger != null && (!twoHanded || trigger.twoHandedItemAllowed)) { hoveringOverTrigger = trigger; if (cursorTip != null) cursorTip.text = trigger.interactable ? trigger.hoverTip : trigger.disabledHoverTip; }
        }

        public void BeginGrabObject()
        {
            if (gameplayCamera == null || twoHanded || !Look(out var hit) || !hit.collider.CompareTag("PhysicsProp")) return;
            var item = hit.collider.GetComponent<GrabbableObject>();
            if (item == null || !item.grabbable || item.isHeld || FirstEmptyItemSlot(item) < 0) return;
            currentlyGrabbingObject = item; isGrabbingObjectAnimation = true; grabObjectAnimationTime = item.itemProperties.grabAnimationTime > 0 ? item.itemProperties.grabAnimationTime : 0.4f;
            carryWeight = Mathf.Clamp(carryWeight + item.itemProperties.weight - 1f, 1f, 10f);
            grabObjectCoroutine = StartCoroutine(GrabObject());
        }
    }
}

namespace UnityEngine.UI { public class Image : Behaviour { public Sprite sprite; } }

public class SelectableLevel : ScriptableObject { public string PlanetName, sceneName, riskLevel; public bool spawnEnemiesAndScrap = true; public int levelID; }
public class TimeOfDay : MonoBehaviour { public static TimeOfDay Instance { get; private set; } public int timesFulfilledQuota; private void Awake() => Instance = this; }

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public AllItemsList allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public PlayerControllerB localPlayerController; public Transform propsContainer, elevatorTransform; public ShipLights shipRoomLights;
    public bool shipHasLanded, inShipPhase = true, isChallengeFile, beganLoadingNewLevel; public int randomMapSeed, collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);
    public int powerSurges;
    private void Awake()
    {
        Instance = this;
        // Awake itself appends LethalLib's registered items, skipping ones already listed. In the
        // game, LethalLib adds them through its own patch.
        foreach (var item in LethalLib.Modules.Items.Registered) if (!allItemsList.itemsList.Contains(item)) allItemsList.itemsList.Add(item);
    }
    /// <summary>
    /// Only these three fields are reset. The game's ResetShip also clears the ship's items and
    /// restores its credits and quota state.
    /// </summary>
    public void ResetShip() { inShipPhase = true; shipHasLanded = false; TimeOfDay.Instance.timesFulfilledQuota = 0; }
    public void PowerSurgeShip() => powerSurges++;
    public void SendChangedWeightEvent() { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public Transform spawnedScrapContainer; public SelectableLevel currentLevel; public float scrapValueMultiplier = 0.4f; public bool dungeonIsGenerating;
    public GameObject[] insideAINodes = Array.Empty<GameObject>();
    private void Awake() => Instance = this;
    /// <summary>
    /// The navmesh and layer mask are ignored here. It returns a point at the same height within a
    /// square of half-side radius around pos, whereas the game samples the NavMesh.
    /// </summary>
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius, object navHit, System.Random rng, int layerMask = -1, float verticalScale = 1f)
        => pos + new Vector3((float)(rng.NextDouble() * 2 - 1) * radius, 0f, (float)(rng.NextDouble() * 2 - 1) * radius);
    /// <summary>Hands the round's spawned scrap to every client with its values.</summary>
    public void waitForScrapToSpawnToSync(NetworkObjectReference[] spawnedScrap, int[] scrapValues)
    {
        // This runs at once and records LastSync for the host to print. In the game it is a
        // coroutine that waits before syncing the values to clients.
        for (int i = 0; i < spawnedScrap.Length; i++)
            if (spawnedScrap[i].TryGet(out var no)) no.GetComponent<GrabbableObject>()?.SetScrapValue(scrapValues[i]);
        LastSync = spawnedScrap;
    }
    public NetworkObjectReference[] LastSync = Array.Empty<NetworkObjectReference>();
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController; public string currentSaveFileName = "LCSaveFile1"; public bool isHostingGame = true;
    private void Awake() => Instance = this;
    /// <summary>
    /// The body is empty, so nothing is written; the game's SaveGame writes the save file.
    /// </summary>
    public void SaveGame() { }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public TMP_InputField chatTextField; public TextMeshProUGUI[] controlTipLines = Array.Empty<TextMeshProUGUI>(); public float flashFilter; public Animator playerScreenShakeAnimator;
    public static event Action<string, string> TipShown;
    private void Awake() => Instance = this;
    /// <summary>
    /// This only raises TipShown, which the host prints; the game shows the tip on the HUD.
    /// </summary>
    public void DisplayTip(string header, string body, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") => TipShown?.Invoke(header, body);
    public void ShakeCamera(ScreenShakeType type) => playerScreenShakeAnimator?.SetTrigger(type.ToString());
    public void ClearControlTips() { foreach (var t in controlTipLines) t.text = ""; }
    public void ChangeControlTipMultiple(string[] lines, bool holdingItem = false, Item itemProperties = null)
    {
        ClearControlTips();
        for (int i = 0; i < lines.Length && i < controlTipLines.Length; i++) controlTipLines[i].text = lines[i];
    }
    private void SubmitChat_performed(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        if (string.IsNullOrEmpty(chatTextField.text)) return;
        // The line is kept in Chat and the field is cleared, whereas the game sends the message
        // over the network to every player.
        Chat.Add(chatTextField.text);
        chatTextField.text = "";
    }
    public readonly List<string> Chat = new();
}

public class CompatibleNoun { public TerminalKeyword noun; public TerminalNode result; }
public class TerminalKeyword : ScriptableObject { public string word; public bool isVerb; public TerminalNode specialKeywordResult; }
public class TerminalNode : ScriptableObject
{
    public string displayText = ""; public bool clearPreviousText, isConfirmationNode; public int playSyncedClip = -1, maxCharactersToType = 25, buyItemIndex = -1, itemCost;
    public CompatibleNoun[] terminalOptions = Array.Empty<CompatibleNoun>();
}

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText; public int textAdded, groupCredits, numberOfItemsInDropship, orderedVehicleFromTerminal = -1; public bool vehicleInDropship, terminalInUse;
    public TerminalNode currentNode; public List<int> orderedItemsFromTerminal = new(); public TerminalNode unknownCommand;
    /// <summary>Reads the typed tail of the screen and picks the node for it.</summary>
    private TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(screenText.text.Length - textAdded).Trim();
        // The typed text is read but not used. Every submission gives the unknown-command node,
        // which is created once, whereas the game matches the words against its keywords.
        return unknownCommand ??= new TerminalNode { displayText = "[There was no action supplied with the word.]\n\n" };
    }
    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        screenText.text = node.clearPreviousText ? node.displayText : screenText.text + "\n\n" + node.displayText;
        textAdded = 0;
        NodeLoaded?.Invoke(node);
    }
    public static event Action<TerminalNode> NodeLoaded;
    /// <summary>The terminal's submit: parse what was typed and load the resulting node.</summary>
    public void OnSubmit() { var node = ParsePlayerSentence(); if (node != null) LoadNewNode(node); }
    [ClientRpc] public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip) { groupCredits = newGroupCredits; numberOfItemsInDropship = numItemsInShip; }
}

public class ItemDropship : NetworkBehaviour
{
    public bool deliveringOrder, deliveringVehicle, playersFirstOrder = true, shipLanded, shipDoorsOpened; public float shipTimer;
    public Transform[] itemSpawnPositions = Array.Empty<Transform>();
    private Terminal terminalScript; private List<int> itemsToDeliver = new();
    private void Start() => terminalScript = FindObjectOfType<Terminal>();
    private void Update()
    {
        if (!IsServer || deliveringOrder || shipLanded) { if (shipLanded && !shipDoorsOpened && (shipTimer += Time.deltaTime) > 5f) OpenShipDoorsOnServer(); return; }
        if (terminalScript != null && terminalScript.orderedItemsFromTerminal.Count > 0 && StartOfRound.Instance.shipHasLanded && (shipTimer += Time.deltaTime) > 40f) LandShipOnServer();
    }
    private void LandShipOnServer()
    {
        shipTimer = 0f; shipLanded = true; deliveringOrder = true; shipDoorsOpened = false;
        itemsToDeliver.Clear(); itemsToDeliver.AddRange(terminalScript.orderedItemsFromTerminal); terminalScript.orderedItemsFromTerminal.Clear();
    }
    public void OpenShipDoorsOnServer()
    {
        foreach (int id in itemsToDeliver) Instantiate(StartOfRound.Instance.allItemsList.itemsList[id].spawnPrefab, itemSpawnPositions[0].position, Quaternion.identity).GetComponent<NetworkObject>().Spawn();
        itemsToDeliver.Clear(); shipDoorsOpened = true; deliveringOrder = false; shipLanded = false; shipTimer = 0f;
        if (terminalScript != null) terminalScript.numberOfItemsInDropship = 0;
    }
}

public class ItemCharger : NetworkBehaviour
{
    public InteractTrigger triggerScript; public AudioSource zapAudio;
    public void ChargeItem()
    {
        var held = GameNetworkManager.Instance.localPlayerController.currentlyHeldObjectServer;
        // A held battery item is charged to full at once. The game plays a charging sequence and
        // syncs it over the network first.
        if (held != null && held.itemProperties.requiresBattery) held.insertedBattery = new Battery(false, 1f);
    }
    private void Update() { }
}
