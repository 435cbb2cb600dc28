/*
 * Runs the plug-in end to end inside the stubbed engine. One shared Start builds the world once: a
 * host, the plug-in, the game's managers, a single player and the ship, then the CompanyBuilding
 * scene with a GiantDrill object. Every Fact except MotionFollowsThePhase takes the Gate lock and
 * calls Start, so these tests share one set of static singletons and one player. Most of them undo
 * what they changed before releasing the lock, by resetting the handler, despawning spawned items
 * or restoring settings, so the next test starts from a dormant, empty drill.
 */
using System;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using TheDrill.Drill;
using TheDrill.Items;
using TheDrill.Networking;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TheDrill.Tests;

/// <summary>The plug-in started as its host starts it: Plugin.Awake, StartOfRound.Awake, the Company scene.</summary>
public class JobTests
{
    /// <summary>
    /// Serializes the tests that touch the shared world. _player is both the one player and the
    /// marker that Start has already run.
    /// </summary>
    private static readonly object Gate = new();
    private static PlayerControllerB _player;

    private static void Start()
    {
        // Setup happens once per process. Later calls return here, so any state a test leaves
        // behind carries over to the next one.
        if (_player != null) return;
        // A fresh temporary folder, made unique by a Guid, holds both the config and the ES3 save
        // files, so leftovers from an earlier run are never read.
        BepInEx.Paths.ConfigPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "thedrill-tests-" + Guid.NewGuid());
        ES3.Folder = BepInEx.Paths.ConfigPath;
        // The host is started before anything else is created, so the Spawn calls further down run
        // as host.
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        new GameObject("BepInEx").AddComponent<Plugin>();
        GameObject systems = new GameObject("Systems");
        systems.AddComponent<GameNetworkManager>();
        systems.AddComponent<TimeOfDay>();
        systems.AddComponent<RoundManager>().spawnedScrapContainer = new GameObject("Scrap").transform;
        systems.AddComponent<HUDManager>().chatTextField = systems.AddComponent<TMPro.TMP_InputField>();
        systems.AddComponent<Terminal>().screenText = new GameObject("Screen").AddComponent<TMPro.TMP_InputField>();
        new GameObject("Dropship").AddComponent<ItemDropship>().itemSpawnPositions = [new GameObject("DropPoint").transform];
        ItemCharger charger = new GameObject("Charger").AddComponent<ItemCharger>();
        charger.triggerScript = charger.gameObject.AddComponent<InteractTrigger>();
        _player = new GameObject("Player").AddComponent<PlayerControllerB>();
        _player.localItemHolder = _player.transform;
        _player.playerBodyAnimator = _player.gameObject.AddComponent<Animator>();
        _player.cursorIcon = new GameObject("CursorIcon").AddComponent<UnityEngine.UI.Image>();
        _player.cursorTip = new GameObject("CursorTip").AddComponent<TMPro.TextMeshProUGUI>();
        GameNetworkManager.Instance.localPlayerController = _player;
        GameObject ship = new GameObject("StartOfRound");
        // The ship object stays inactive while its fields are filled in. StartOfRound's Awake runs
        // when the object is activated, so it already sees allPlayerScripts and propsContainer.
        ship.SetActive(false);
        StartOfRound start = ship.AddComponent<StartOfRound>();
        start.allPlayerScripts = [_player];
        start.propsContainer = new GameObject("Props").transform;
        ship.SetActive(true);
        // Spawns every network object created so far that is not yet spawned, as a running host
        // would have done.
        foreach (NetworkObject no in UnityEngine.Object.FindObjectsOfType<NetworkObject>()) if (!no.IsSpawned) no.Spawn();
        // The scene callback puts a GiantDrill object with a DrillMainBody child into the loaded
        // scene. The first test then expects a DrillRig to exist.
        Engine.LoadScene("CompanyBuilding", () =>
        {
            GameObject drill = new GameObject("GiantDrill");
            new GameObject("DrillMainBody").transform.SetParent(drill.transform, false);
        });
        // Advances the engine half a second, so work queued by the scene load finishes before any
        // test asserts.
        Engine.Run(0.5f);
    }

    [Fact]
    public void LoadBindsTheDrillAndAHeldPartGoesIntoItsSlot()
    {
        lock (Gate)
        {
            Start();
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<DrillRig>());
            // The battery prefab's renderer must end up with two shared materials.
            Assert.Equal(2, DrillItems.ByKey["Battery"].spawnPrefab.GetComponentInChildren<MeshRenderer>().sharedMaterials.Length);
            DrillNetworkHandler handler = DrillNetworkHandler.Instance;
            Assert.Equal(DrillPhase.Dormant, handler.Phase);

            Item chip = StartOfRound.Instance.allItemsList.itemsList.First(i => i.itemName == "Data Chip");
            GrabbableObject held = handler.ServerSpawnItem(chip, Vector3.zero, 10, 0).GetComponent<GrabbableObject>();
            Grab(held);
            DrillSlotInteract slot = Slot(DrillSlotId.DataChip);
            // Interacting while holding the chip puts it into the empty slot.
            slot.Trigger.onInteract.Invoke(_player);
            Assert.True(handler.IsSlotFilled(DrillSlotId.DataChip));

            // Empty-handed at the filled, removable slot hands the chip back.
            slot.Trigger.onInteract.Invoke(_player);
            // The hand-back needs engine time to finish; before that, the slot still reads as
            // filled.
            Engine.Run(1f);
            Assert.False(handler.IsSlotFilled(DrillSlotId.DataChip));
            GrabbableObject back = _player.currentlyHeldObjectServer;
            Assert.Equal("Data Chip", back?.itemProperties.itemName);
            // Empties the hands and despawns the chip, so later tests start with nothing held and
            // no loose chip.
            _player.DiscardHeldObject();
            back.NetworkObject.Despawn();
        }
    }

    /// <summary>
    /// Sets the item as the one being grabbed and runs the game's GrabObject coroutine for half a
    /// second. Callers rely on the item being held once this returns.
    /// </summary>
    private static void Grab(GrabbableObject item)
    {
        _player.currentlyGrabbingObject = item;
        _player.StartCoroutine(_player.GrabObject());
        Engine.Run(0.5f);
    }

    /// <summary>A key press, handed to the game's own input handler.</summary>
    private static void Press(object target, string handler) => target.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
        .Invoke(target, [new UnityEngine.InputSystem.InputAction.CallbackContext { performed = true }]);

    /// <summary>
    /// First throws if no slot with this id exists in the scene.
    /// </summary>
    private static DrillSlotInteract Slot(DrillSlotId id) => UnityEngine.Object.FindObjectsOfType<DrillSlotInteract>().First(s => s.Def.Id == id);

    /// <summary>
    /// Resets the drill and then debug-fills every slot. The Armed check means every test built on
    /// this helper starts from a full drill.
    /// </summary>
    private static DrillNetworkHandler Filled()
    {
        DrillNetworkHandler handler = DrillNetworkHandler.Instance;
        handler.ServerResetAll();
        handler.ServerDebugFillAll();
        Assert.Equal(DrillPhase.Armed, handler.Phase);
        return handler;
    }

    [Fact]
    public void PullingTheStartCordRunsTheArmedDrillToFinished()
    {
        lock (Gate)
        {
            Start();
            DrillNetworkHandler handler = Filled();
            Vector3 before = DrillRig.Current.Body.position;
            // The start cord is found by the name of its trigger object.
            UnityEngine.Object.FindObjectsOfType<InteractTrigger>().First(t => t.name == "TheDrill_StartCordTrigger").onInteract.Invoke(_player);
            Assert.Equal(DrillPhase.SpinningUp, handler.Phase);
            // One second beyond the spin-up time is allowed before Drilling is expected. The full
            // travel time after that must reach Finished, with the drill body moved away from
            // where it started.
            Engine.Run(handler.SpinUpSeconds + 1f);
            Assert.Equal(DrillPhase.Drilling, handler.Phase);
            Engine.Run(handler.TravelSeconds);
            Assert.Equal(DrillPhase.Finished, handler.Phase);
            Assert.NotEqual(before, DrillRig.Current.Body.position);
            handler.ServerResetAll();
        }
    }

    [Fact]
    public void TheGameSaveKeepsTheDrillAndBeingFiredResetsIt()
    {
        lock (Gate)
        {
            Start();
            DrillNetworkHandler handler = Filled();
            // The save must hold the drill: after a reset, loading it back gives Armed again with
            // the battery at charge 100.
            GameNetworkManager.Instance.SaveGame();
            handler.ServerResetAll();
            DrillSaveData.LoadInto(handler);
            Assert.Equal(DrillPhase.Armed, handler.Phase);
            Assert.Equal(100, handler.GetSlotCharge(DrillSlotId.Battery));
            // Being fired, through ResetShip, must return the drill to Dormant and empty the
            // battery slot.
            StartOfRound.Instance.ResetShip();
            Assert.Equal(DrillPhase.Dormant, handler.Phase);
            Assert.False(handler.IsSlotFilled(DrillSlotId.Battery));

            string file = GameNetworkManager.Instance.currentSaveFileName;
            // Writes a LethalLib item-order list that uses the old name "Drill Battery". The
            // migration renames that entry to "High-Voltage Battery", leaves "Shovel" untouched
            // and keeps the order.
            ES3.Save("LethalLibAllItemsList", new System.Collections.Generic.List<LethalLib.Modules.Items.ItemSaveOrderData> { new() { itemName = "Drill Battery" }, new() { itemName = "Shovel" } }, file);
            DrillSaveData.MigrateLethalLibItemOrder();
            Assert.Equal(["High-Voltage Battery", "Shovel"], ES3.Load<System.Collections.Generic.List<LethalLib.Modules.Items.ItemSaveOrderData>>("LethalLibAllItemsList", file).Select(e => e.itemName));
        }
    }

    [Fact]
    public void ChargerChargesTheHeldBatteryAndHurtsTheHolder()
    {
        lock (Gate)
        {
            Start();
            DrillNetworkHandler handler = DrillNetworkHandler.Instance;
            var battery = (DrillPartItem)handler.ServerSpawnItem(DrillItems.ByKey["Battery"], Vector3.zero, 10, 0).GetComponent<GrabbableObject>();
            Grab(battery);
            // Ship lights are supplied here, because the charge is expected to leave them on.
            ShipLights lights = StartOfRound.Instance.shipRoomLights = new GameObject("ShipLights").AddComponent<ShipLights>();
            // Hovering over the charger's trigger and pressing Interact starts a charge. After 3
            // seconds the battery is at 100, the charger is hot, and the holder's health is
            // between 1 and 99, hurt but still alive.
            _player.hoveringOverTrigger = UnityEngine.Object.FindObjectOfType<ItemCharger>().triggerScript;
            Press(_player, "Interact_performed");
            Engine.Run(3f);
            Assert.Equal(100, battery.Charge);
            Assert.True(lights.areLightsOn);
            Assert.True(handler.ChargerHot);
            Assert.InRange(_player.health, 1, 99);
            // The charged battery, still held, is then installed by hand.
            Slot(DrillSlotId.Battery).Trigger.onInteract.Invoke(_player);
            Assert.True(handler.IsSlotFilled(DrillSlotId.Battery));
            handler.ServerResetAll();
            // Health goes back to 100 for the tests that follow.
            _player.health = 100;
        }
    }

    [Fact]
    public void DataChipOrderAtTheTerminalIsChargedAndDelivered()
    {
        lock (Gate)
        {
            Start();
            DrillNetworkHandler handler = DrillNetworkHandler.Instance;
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            StartOfRound.Instance.shipHasLanded = true;
            // Simulates typing at the terminal: the text is appended to the screen, textAdded says
            // how many trailing characters are new, and then OnSubmit runs with 0.2 seconds of
            // engine time.
            void Type(string text)
            {
                terminal.terminalInUse = true;
                terminal.screenText.text += text;
                terminal.textAdded = text.Length;
                terminal.OnSubmit();
                Engine.Run(0.2f);
            }

            // With 100 credits the order does not go through and the chip stays Available. With
            // 200 credits it is queued and the balance drops to 80, so the price charged is 200 -
            // 80 = 120.
            terminal.groupCredits = 100;
            Type("buy datachip");
            Type("confirm");
            Assert.Equal(ChipOrder.Available, handler.ChipState);
            terminal.groupCredits = 200;
            Type("buy datachip");
            Type("confirm");
            Assert.Equal(ChipOrder.Queued, handler.ChipState);
            Assert.Equal(80, terminal.groupCredits);
            Assert.Contains("Your new balance is $80.", terminal.screenText.text);
            // After 30 seconds the chip is delivered. Single asserts that exactly one part now
            // sits under the props container.
            Engine.Run(30f);
            Assert.Equal(ChipOrder.Delivered, handler.ChipState);
            DrillPartItem chip = UnityEngine.Object.FindObjectsOfType<DrillPartItem>().Single(p => p.transform.parent == StartOfRound.Instance.propsContainer);
            chip.NetworkObject.Despawn();
            handler.ServerResetChipOrder();
        }
    }

    [Fact]
    public void RoundScrapGetsTheHydraulicLineOnceOnAHighRiskMoon()
    {
        lock (Gate)
        {
            Start();
            RoundManager round = RoundManager.Instance;
            // Risk level "A", one inside AI node and two fulfilled quotas make up the high-risk
            // round. Each is reset or replaced afterwards, except the level and the nodes.
            round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            round.currentLevel.riskLevel = "A";
            round.insideAINodes = [new GameObject("Node")];
            TimeOfDay.Instance.timesFulfilledQuota = 2;
            round.waitForScrapToSpawnToSync([], []);
            // Assert.Single returns the one synced object. Any entry whose TryGet fails becomes a
            // null and still counts toward the total.
            NetworkObject cable = Assert.Single(round.LastSync.Select(r => r.TryGet(out NetworkObject no) ? no : null));
            Assert.Equal("Hydraulic Line", cable.GetComponent<GrabbableObject>().itemProperties.itemName);
            // A second sync in the same round must add no further Hydraulic Line.
            round.waitForScrapToSpawnToSync([], []);
            Assert.Empty(round.LastSync);
            cable.Despawn();
            TimeOfDay.Instance.timesFulfilledQuota = 0;
        }
    }

    [Fact]
    public void DrillChatCommandsAnswerAsTips()
    {
        lock (Gate)
        {
            Start();
            var tips = new System.Collections.Generic.List<string>();
            // Collects every tip as "header: body", in the order shown.
            Action<string, string> seen = (header, body) => tips.Add(header + ": " + body);
            HUDManager.TipShown += seen;
            // The expected replies, in order: an unknown subcommand lists the commands; the first
            // give spawns the battery; the second reports that it already exists; fill asks for
            // the loose part to be installed by hand; status reports the phase; reset confirms.
            foreach (string line in new[] { "/drill bogus", "/drill give battery", "/drill give battery", "/drill fill", "/drill status", "/drill reset" })
            {
                HUDManager.Instance.chatTextField.text = line;
                Press(HUDManager.Instance, "SubmitChat_performed");
            }

            HUDManager.TipShown -= seen;
            Assert.StartsWith("TheDrill: Commands: status, fill", tips[0]);
            Assert.Equal("TheDrill: Spawned High-Voltage Battery", tips[1]);
            Assert.Equal("TheDrill: High-Voltage Battery already exists.", tips[2]);
            Assert.Equal("TheDrill: Install any existing loose cable or battery by hand.", tips[3]);
            Assert.StartsWith("Drill: Dormant: ApparatusFront: ", tips[4]);
            Assert.Equal("TheDrill: Drill reset.", tips[5]);
            // Only parts that are spawned and not held are despawned here.
            Assert.False(DrillNetworkHandler.Instance.IsSlotFilled(DrillSlotId.DataChip));
            foreach (DrillPartItem loose in UnityEngine.Object.FindObjectsOfType<DrillPartItem>().Where(p => p.IsSpawned && !p.isHeld))
                loose.NetworkObject.Despawn();
        }
    }

    [Fact]
    public void HeldPartTakesTheConfiguredHoldPoseOrItsOwn()
    {
        lock (Gate)
        {
            Start();
            DrillNetworkHandler handler = DrillNetworkHandler.Instance;
            Item cable = DrillItems.ByKey["Cable"];
            // The override string "0.1,0.2,0.3" becomes the shared cable item's positionOffset
            // when the cable is grabbed.
            Plugin.Cfg.HoldPositionOverride["Cable"].Value = "0.1,0.2,0.3";
            Grab(handler.ServerSpawnItem(cable, Vector3.zero, 10, 0).GetComponent<GrabbableObject>());
            Assert.Equal(new Vector3(0.1f, 0.2f, 0.3f), cable.positionOffset);
            // The first cable is installed so the hands are free for the second grab.
            Slot(DrillSlotId.PumpCable).Trigger.onInteract.Invoke(_player);
            // With only two components the override is not used, and the offset falls back to the
            // cable spec's own PositionOffset. The empty string set afterwards clears the override
            // for later tests.
            Plugin.Cfg.HoldPositionOverride["Cable"].Value = "0.1,0.2";
            Grab(handler.ServerSpawnItem(cable, Vector3.zero, 10, 0).GetComponent<GrabbableObject>());
            Assert.Equal(DrillPartSpec.All.First(s => s.Key == "Cable").PositionOffset, cable.positionOffset);
            Plugin.Cfg.HoldPositionOverride["Cable"].Value = "";
            _player.currentlyHeldObjectServer.NetworkObject.Despawn();
            handler.ServerResetAll();
        }
    }

    [Fact]
    public void ALoosePropInsideASlotTriggerIsPickedUp()
    {
        lock (Gate)
        {
            Start();
            // The prop is spawned at the data-chip slot's trigger, with the camera one unit back
            // along -forward. Pressing Interact must pick up the prop while the slot's collider
            // stays enabled.
            Vector3 slot = Slot(DrillSlotId.DataChip).Trigger.transform.position;
            GrabbableObject prop = DrillNetworkHandler.Instance.ServerSpawnItem(DrillItems.ByKey["DataChip"], slot, 10, 0).GetComponent<GrabbableObject>();
            _player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
            _player.gameplayCamera.transform.position = slot - Vector3.forward;
            Press(_player, "Interact_performed");
            Engine.Run(1f);
            // The camera is removed again, so later tests do not aim with it.
            _player.gameplayCamera = null;
            Assert.Same(prop, _player.currentlyHeldObjectServer);
            Assert.True(Slot(DrillSlotId.DataChip).Collider.enabled);
            prop.NetworkObject.Despawn();
        }
    }

    [Fact]
    public void ADisabledModStillWritesEverySettingAndLoadsNothing()
    {
        lock (Gate)
        {
            Start();
            // The enabled config and path are kept aside. A second Plugin is then started against
            // a separate folder whose config file says EnableMod = false.
            string enabledPath = BepInEx.Paths.ConfigPath;
            DrillConfig enabled = Plugin.Cfg;
            Item battery = DrillItems.ByKey["Battery"];
            BepInEx.Paths.ConfigPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "thedrill-off-" + Guid.NewGuid());
            System.IO.Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            string file = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "DalvaTro.TheDrill.cfg");
            System.IO.File.WriteAllText(file, "[General]\nEnableMod = false\n");
            new GameObject("BepInEx").AddComponent<Plugin>();
            string written = System.IO.File.ReadAllText(file);
            // Cfg has no public setter, so it is restored through reflection, and the path is put
            // back.
            typeof(Plugin).GetProperty("Cfg", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, enabled);
            BepInEx.Paths.ConfigPath = enabledPath;
            // The disabled plug-in must still write every setting to its file. It must also leave
            // the registered battery item as the very same instance.
            Assert.Contains("EnableMod = false", written);
            Assert.Contains("[Hold.Battery]", written);
            Assert.Contains("ChargerOverloadDamage = 10", written);
            Assert.Same(battery, DrillItems.ByKey["Battery"]);
        }
    }

    [Fact]
    public void SyncedRulesRoundTripThroughTheHandlerParse()
    {
        lock (Gate)
        {
            Start();
            DrillNetworkHandler handler = DrillNetworkHandler.Instance;
            string rules = Plugin.Cfg.BuildSyncedRules();
            // The built rules must contain the battery entry "3=1High-Voltage Battery".
            Assert.Contains("3=1High-Voltage Battery", rules);
            // After this string is parsed, the data chip is no longer required and its rules
            // accept the first item in the list, while the battery stays required. The entries
            // "9=1x" and "bad" must not stop the parse. The real rules are restored at the end.
            handler.SyncedRules.Value = new Unity.Collections.FixedString4096Bytes("2=0*|9=1x|bad");
            Assert.False(handler.IsSlotRequired(DrillSlotId.DataChip));
            Assert.True(handler.GetRules(DrillSlotId.DataChip).Matches(StartOfRound.Instance.allItemsList.itemsList[0], null));
            Assert.True(handler.IsSlotRequired(DrillSlotId.Battery));
            handler.SyncedRules.Value = new Unity.Collections.FixedString4096Bytes(rules);
        }
    }

    [Fact]
    public void MotionFollowsThePhase()
    {
        // With 6 and 45 as the last two arguments: spinning up at 3 gives no travel yet; spinning
        // up at 6 gives full spin; drilling at 22.5, half of 45, gives travel near one half;
        // finished gives full travel even at time 0.
        Assert.Equal(0f, DrillMotion.Evaluate(DrillPhase.SpinningUp, 3f, 6f, 45f).Travel01);
        Assert.Equal(1f, DrillMotion.Evaluate(DrillPhase.SpinningUp, 6f, 6f, 45f).Spin01);
        Assert.InRange(DrillMotion.Evaluate(DrillPhase.Drilling, 22.5f, 6f, 45f).Travel01, 0.45f, 0.55f);
        Assert.Equal(1f, DrillMotion.Evaluate(DrillPhase.Finished, 0f, 6f, 45f).Travel01);
    }
}
