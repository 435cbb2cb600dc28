// Host example: does the part of BepInEx and the game that loads TheDrill, over the stand-ins in
// stubs/. It creates Plugin as BepInEx would, builds the game objects the plug-in reads, loads a
// Company scene holding the GiantDrill, then hands each typed line to the game's own entry.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

// BepInEx.Paths.ConfigPath must be set before Plugin is created below, because the BaseUnityPlugin
// constructor puts the plug-in's .cfg file under it. The first argument overrides the config
// folder beside the executable.
BepInEx.Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config");
ES3.Folder = Path.Combine(BepInEx.Paths.ConfigPath, "saves");
HUDManager.TipShown += (header, body) => Console.WriteLine($"[tip] {header}: {body}");
Terminal.NodeLoaded += node => Console.WriteLine("[terminal] " + node.displayText.Trim());

new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
new GameObject("BepInEx").AddComponent<TheDrill.Plugin>();

GameObject systems = new GameObject("Systems");
// Each of these components sets its static Instance in Awake, and later code reaches them through
// it, as GameNetworkManager.Instance is reached below.
systems.AddComponent<GameNetworkManager>();
systems.AddComponent<TimeOfDay>();
RoundManager round = systems.AddComponent<RoundManager>();
round.spawnedScrapContainer = new GameObject("Scrap").transform;
HUDManager hud = systems.AddComponent<HUDManager>();
hud.chatTextField = systems.AddComponent<TMP_InputField>();
hud.controlTipLines = [.. Enumerable.Range(0, 4).Select(i => new GameObject("Tip" + i).AddComponent<TextMeshProUGUI>())];
Terminal terminal = systems.AddComponent<Terminal>();
terminal.screenText = new GameObject("Screen").AddComponent<TMP_InputField>();
terminal.groupCredits = 200;
ItemDropship dropship = new GameObject("Dropship").AddComponent<ItemDropship>();
dropship.itemSpawnPositions = [new GameObject("DropPoint").transform];
ItemCharger charger = new GameObject("Charger").AddComponent<ItemCharger>();
charger.triggerScript = charger.gameObject.AddComponent<InteractTrigger>();
// The charger stands in the ship, away from the drill, its trigger on the interactable layer.
charger.transform.position = new Vector3(0f, 1f, -20f);
// Layer 9, like the item layer 6 set in GameItem, is in the player's interactableObjectsMask, so
// the look ray can hit this trigger box.
charger.gameObject.layer = 9;
BoxCollider chargerBox = charger.gameObject.AddComponent<BoxCollider>();
chargerBox.isTrigger = true;
chargerBox.size = Vector3.one * 0.5f;

PlayerControllerB player = new GameObject("Player").AddComponent<PlayerControllerB>();
player.thisController = player.gameObject.AddComponent<CharacterController>();
player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
player.gameplayCamera.transform.SetParent(player.transform, false);
// Both holders are the player itself, so a held item follows the player through
// GrabbableObject.Update.
player.localItemHolder = player.serverItemHolder = player.transform;
player.playerBodyAnimator = player.gameObject.AddComponent<Animator>();
player.cursorIcon = new GameObject("CursorIcon").AddComponent<UnityEngine.UI.Image>();
player.cursorTip = new GameObject("CursorTip").AddComponent<TextMeshProUGUI>();
// DrillSlotInteract.OnInteract acts only for this player, and ItemCharger.ChargeItem reads its
// held item.
GameNetworkManager.Instance.localPlayerController = player;

GameObject ship = new GameObject("StartOfRound");
// Keeping the object inactive holds back StartOfRound.Awake until SetActive(true). The Apparatus
// and Key therefore enter allItemsList first, at indexes 0 and 1, and Awake then appends the
// registered items after them.
ship.SetActive(false);
StartOfRound start = ship.AddComponent<StartOfRound>();
start.localPlayerController = player;
start.allPlayerScripts = [player];
start.propsContainer = new GameObject("Props").transform;
// ItemDropship's landing timer runs only while shipHasLanded is true.
start.shipHasLanded = true;
start.allItemsList.itemsList.AddRange([GameItem<LungProp>("Apparatus"), GameItem<KeyItem>("Key")]);
ship.SetActive(true);
foreach (NetworkObject no in UnityEngine.Object.FindObjectsOfType<NetworkObject>()) if (!no.IsSpawned) no.Spawn();

// The callback fills the scene with drill parts that are looked up by name. DrillSceneBinder finds
// GiantDrill below Environment with FindDeep when the load is reported.
Engine.LoadScene("CompanyBuilding", () =>
{
    GameObject level = new GameObject("Environment");
    GameObject drill = Child(level, "GiantDrill");
    GameObject body = Child(drill, "DrillMainBody");
    Child(body, "DrillHeadSpinner");
    Child(body, "BackTrunkContainer");
    Child(drill, "PullCord");
    GameObject bone = Child(Child(drill, "PullCordArmature"), "Bone");
    Child(bone, "Bone.001");
    Child(drill, "SteelBolt");
    Child(drill, "PumpCord").AddComponent<MeshRenderer>();
    Child(drill, "PumpCordBroken").AddComponent<MeshRenderer>();
    Child(level, "DrillWallMark").transform.position = new Vector3(0f, 0f, 30f);
    new GameObject("DrillPlatformLights");
});
Engine.Run(0.5f);
// These starting values match what the player shows at rest (no tip, no control lines, 100
// health), so only changes are printed.
string cursor = "", controls = "", health = "100";

for (string line; (line = Console.ReadLine()) != null;)
{
    // The line splits at the first space only: "pickup Data Chip" gives the command "pickup" and
    // the rest "Data Chip".
    string[] words = line.Trim().Split(' ', 2);
    string rest = words.Length > 1 ? words[1] : "";
    Console.WriteLine("> " + line);
    switch (words[0])
    {
        case "": continue;
        case "pickup":
            GrabbableObject item = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                .FirstOrDefault(g => !g.isHeld && string.Equals(g.itemProperties.itemName, rest, StringComparison.OrdinalIgnoreCase));
            if (item == null) { Console.WriteLine("no loose " + rest); break; }
            AimAndInteract(player, item.transform);
            break;
        case "interact":
            // A trigger matches by its full name or by a name ending in an underscore and the
            // rest, so "interact X" also finds "Slot_X".
            InteractTrigger trigger = UnityEngine.Object.FindObjectsOfType<InteractTrigger>().FirstOrDefault(t => t.name == rest || t.name.EndsWith("_" + rest));
            if (trigger == null) { Console.WriteLine("no trigger " + rest); break; }
            AimAndInteract(player, trigger.transform);
            break;
        case "wait": Engine.Run(float.Parse(rest)); break;
        case "terminal":
            terminal.terminalInUse = true;
            // textAdded is set to the typed length so that ParsePlayerSentence reads only this
            // tail of the screen text.
            terminal.screenText.text += rest; terminal.textAdded = rest.Length;
            terminal.OnSubmit();
            break;
        case "round":
            // "round 2 B Some Moon" sets the quota count to 2, the risk level to "B" and the
            // planet name to "Some Moon". Fewer than three parts throw on the index.
            string[] moon = rest.Split(' ', 3);
            TimeOfDay.Instance.timesFulfilledQuota = int.Parse(moon[0]);
            round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            round.currentLevel.riskLevel = moon[1];
            round.currentLevel.PlanetName = moon[2];
            round.insideAINodes = [new GameObject("AINode")];
            // The host passes no scrap of its own. Whatever LastSync holds after the call is
            // printed, with "?" for a reference that does not resolve.
            round.waitForScrapToSpawnToSync([], []);
            Console.WriteLine("scrap synced: " + string.Join(", ", round.LastSync.Select(r => r.TryGet(out NetworkObject no) ? no.GetComponent<GrabbableObject>().itemProperties.itemName : "?")));
            break;
        case "save": GameNetworkManager.Instance.SaveGame(); break;
        case "fired": start.ResetShip(); break;
        default:
            hud.chatTextField.text = line.Trim();
            Press(hud, "SubmitChat_performed");
            break;
    }
    Engine.Run(0.2f);
    Changed("[cursor] ", ref cursor, player.cursorTip.text);
    Changed("[controls] ", ref controls, string.Join(" / ", hud.controlTipLines.Select(t => t.text).Where(t => t != "")));
    Changed("[health] ", ref health, player.health.ToString());
}

// What the player sees, printed on one line when it changed.
static void Changed(string label, ref string last, string now)
{
    now = now.Replace("\n", " / ");
    // The assignment inside updates last only when the text differs, so an unchanged view prints
    // nothing.
    if (now != last) Console.WriteLine(label + (last = now));
}

// The player steps up to the target and looks at it, a frame passes, interact is pressed and
// any grab it starts is let finish.
static void AimAndInteract(PlayerControllerB player, Transform target)
{
    // Standing 1 m back along -z with identity rotation puts the target straight ahead of the
    // camera, well inside the 3 m grabDistance.
    player.transform.SetPositionAndRotation(target.position - Vector3.forward, Quaternion.identity);
    Engine.Frame();
    Press(player, "Interact_performed");
    // At least one frame always passes. If a grab began, frames continue until GrabObject clears
    // isGrabbingObjectAnimation after the item's grab time, which is 0.4 s when the item sets
    // none.
    do Engine.Frame(); while (player.isGrabbingObjectAnimation);
}

// A key press, handed to the game's own input handler.
static void Press(object target, string handler) => target.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
    .Invoke(target, [new InputAction.CallbackContext { performed = true }]);

// SetParent with worldPositionStays false leaves the child at its parent's origin.
static GameObject Child(GameObject parent, string name)
{
    GameObject go = new GameObject(name);
    go.transform.SetParent(parent.transform, false);
    return go;
}

// One of the game's own items, as its item list holds it.
static Item GameItem<T>(string name) where T : GrabbableObject
{
    Item item = ScriptableObject.CreateInstance<Item>();
    item.itemName = name;
    item.spawnPrefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab(name);
    item.spawnPrefab.AddComponent<T>().itemProperties = item;
    // The look ray hits this box. Layer 6 is in the player's mask, and BeginGrabObject grabs only
    // colliders tagged PhysicsProp.
    item.spawnPrefab.AddComponent<BoxCollider>();
    item.spawnPrefab.layer = 6;
    item.spawnPrefab.tag = "PhysicsProp";
    return item;
}
