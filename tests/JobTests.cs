using System;
using System.Linq;
using GameNetcodeStuff;
using TheDrill.Drill;
using TheDrill.Networking;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace TheDrill.Tests;

/// <summary>The plug-in started as its host starts it: Plugin.Awake, StartOfRound.Awake, the Company scene.</summary>
public class JobTests
{
    private static readonly object Gate = new();
    private static PlayerControllerB _player;

    private static void Start()
    {
        if (_player != null) return;
        BepInEx.Paths.ConfigPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "thedrill-tests-" + Guid.NewGuid());
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        new GameObject("BepInEx").AddComponent<Plugin>();
        GameObject systems = new GameObject("Systems");
        systems.AddComponent<GameNetworkManager>();
        systems.AddComponent<TimeOfDay>();
        systems.AddComponent<RoundManager>().spawnedScrapContainer = new GameObject("Scrap").transform;
        systems.AddComponent<HUDManager>();
        _player = new GameObject("Player").AddComponent<PlayerControllerB>();
        _player.localItemHolder = _player.transform;
        GameNetworkManager.Instance.localPlayerController = _player;
        GameObject ship = new GameObject("StartOfRound");
        ship.SetActive(false);
        StartOfRound start = ship.AddComponent<StartOfRound>();
        start.allPlayerScripts = [_player];
        start.propsContainer = new GameObject("Props").transform;
        ship.SetActive(true);
        foreach (NetworkObject no in UnityEngine.Object.FindObjectsOfType<NetworkObject>()) if (!no.IsSpawned) no.Spawn();
        Engine.LoadScene("CompanyBuilding", () =>
        {
            GameObject drill = new GameObject("GiantDrill");
            new GameObject("DrillMainBody").transform.SetParent(drill.transform, false);
        });
        Engine.Run(0.5f);
    }

    [Fact]
    public void LoadBindsTheDrillAndAHeldPartGoesIntoItsSlot()
    {
        lock (Gate)
        {
            Start();
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<DrillRig>());
            DrillNetworkHandler handler = DrillNetworkHandler.Instance;
            Assert.Equal(DrillPhase.Dormant, handler.Phase);

            Item chip = StartOfRound.Instance.allItemsList.itemsList.First(i => i.itemName == "Data Chip");
            GrabbableObject held = handler.ServerSpawnItem(chip, Vector3.zero, 10, 0).GetComponent<GrabbableObject>();
            _player.currentlyGrabbingObject = held;
            _player.StartCoroutine(_player.GrabObject());
            Engine.Run(0.2f);
            DrillSlotInteract slot = UnityEngine.Object.FindObjectsOfType<DrillSlotInteract>().First(s => s.Def.Id == DrillSlotId.DataChip);
            slot.Trigger.onInteract.Invoke(_player);
            Assert.True(handler.IsSlotFilled(DrillSlotId.DataChip));

            // Empty-handed at the filled, removable slot hands the chip back.
            slot.Trigger.onInteract.Invoke(_player);
            Engine.Run(0.2f);
            Assert.False(handler.IsSlotFilled(DrillSlotId.DataChip));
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
            Assert.Contains("3=1High-Voltage Battery", rules);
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
        Assert.Equal(0f, DrillMotion.Evaluate(DrillPhase.SpinningUp, 3f, 6f, 45f).Travel01);
        Assert.Equal(1f, DrillMotion.Evaluate(DrillPhase.SpinningUp, 6f, 6f, 45f).Spin01);
        Assert.InRange(DrillMotion.Evaluate(DrillPhase.Drilling, 22.5f, 6f, 45f).Travel01, 0.45f, 0.55f);
        Assert.Equal(1f, DrillMotion.Evaluate(DrillPhase.Finished, 0f, 6f, 45f).Travel01);
    }
}
