/*
 * Harmony hooks that tie the drill into the game's round, save, firing, charger and chat flow. On
 * StartOfRound's Awake the drill assets are finished, and the server migrates the saved item order
 * and spawns the network handler. The SaveGame prefix decides whether vanilla will store progress
 * and hands that flag to the postfix through Harmony's __state, which saves the drill only on the
 * server. The charger and interact patches route drill parts through ChargerInput and
 * DrillNetworkHandler instead of vanilla charging. Most patches read DrillNetworkHandler.Instance
 * and do nothing while it is missing.
 */
using GameNetcodeStuff;
using HarmonyLib;
using TheDrill.Drill;
using TheDrill.Effects;
using TheDrill.Items;
using TheDrill.Networking;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TheDrill.Patches;

[HarmonyPatch]
internal static class GamePatches
{
	// Finishes the drill assets once StartOfRound is up and spawns the network
	// handler from the server.
	[HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "Awake")]
	private static void StartOfRound_Awake(StartOfRound __instance)
	{
		DrillItems.FinalizeAssets(__instance);

		NetworkManager nm = NetworkManager.Singleton;
		// The save item order is migrated on the server before the handler is spawned below.
		if (nm != null && nm.IsServer)
			DrillSaveData.MigrateLethalLibItemOrder();

		// Clients stop here, and so does the server when no handler prefab was registered; the
		// spawned NetworkObject reaches clients through Netcode.
		if (nm == null || !nm.IsServer || DrillNetworkHandler.Prefab == null) return;

		GameObject go = Object.Instantiate(DrillNetworkHandler.Prefab);
		go.GetComponent<NetworkObject>().Spawn();
		Plugin.Debug("Spawned DrillNetworkHandler.");
	}

	/// <summary>
	/// The decision is taken before SaveGame runs, from the round state as it stands at that
	/// moment, and reaches the postfix as __state.
	/// </summary>
	[HarmonyPrefix, HarmonyPatch(typeof(GameNetworkManager), "SaveGame")]
	private static void GameNetworkManager_SaveGame_Pre(out bool __state)
	{
		GameNetworkManager gnm = GameNetworkManager.Instance;
		StartOfRound run = StartOfRound.Instance;
		// False when either manager instance is missing; a missing RoundManager counts as no
		// dungeon being generated.
		__state =
			gnm != null && run != null &&
			DrillSaveData.VanillaSavesProgress(
				gnm.isHostingGame,
				run.isChallengeFile,
				run.inShipPhase,
				run.beganLoadingNewLevel,
				RoundManager.Instance != null && RoundManager.Instance.dungeonIsGenerating);
	}

	// The drill state is saved only when the vanilla save actually stores game
	// progress.
	[HarmonyPostfix, HarmonyPatch(typeof(GameNetworkManager), "SaveGame")]
	private static void GameNetworkManager_SaveGame(bool __state)
	{
		DrillNetworkHandler handler = DrillNetworkHandler.Instance;
		// Only the server writes or deletes drill save data.
		if (handler == null || !handler.IsServer) return;

		if (__state) DrillSaveData.Save(handler);
		else Plugin.Debug("Vanilla save skipped game progress (not in orbit); drill state not saved either.");
	}

	// Vanilla resets the ship when the crew is fired: a new campaign starts, and
	// the drill is either kept and saved or reset, depending on the config.
	[HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "ResetShip")]
	private static void StartOfRound_ResetShip()
	{
		DrillNetworkHandler handler = DrillNetworkHandler.Instance;
		if (handler == null || !handler.IsServer) return;

		// The campaign is reset in both branches, before the drill is either saved or cleared.
		handler.ResetCampaign();
		if (!Plugin.Cfg.ResetDrillWhenFired.Value)
		{
			// With the reset option off, the kept drill state is written at once for the new
			// campaign.
			DrillSaveData.Save(handler);
			return;
		}

		handler.ServerResetAll();
		// The drill is reset in memory first, and its stored save is then removed.
		DrillSaveData.Delete();
		Plugin.Log.LogInfo("Crew fired: drill reset.");
	}

	// A press handled by the charger input skips the vanilla interaction.
	[HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
	private static bool Player_Interact(PlayerControllerB __instance, InputAction.CallbackContext __0)
	{
		InputAction.CallbackContext ctx = __0;
		// Vanilla still runs for callback phases other than performed, and for presses that
		// ChargerInput does not handle; returning false skips the original.
		return !ctx.performed || !ChargerInput.HandlePress(__instance);
	}

	/// <summary>
	/// Runs after vanilla has picked this frame's hover tip and interact trigger.
	/// </summary>
	[HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger")]
	private static void Player_Hover(PlayerControllerB __instance) => ChargerInput.AfterHover(__instance);

	// The vanilla charge is blocked while the charger is busy with the drill. A
	// held drill part with a battery goes through our own charging request.
	[HarmonyPrefix, HarmonyPatch(typeof(ItemCharger), "ChargeItem")]
	private static bool ItemCharger_ChargeItem()
	{
		DrillNetworkHandler handler = DrillNetworkHandler.Instance;
		// A busy charger refuses every item, not only drill parts.
		if (handler != null && (handler.ChargerHot || handler.ChargerInUse.Value))
			return false;

		PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
		DrillPartItem part = player?.currentlyHeldObjectServer as DrillPartItem;
		// Any other held item, or a drill part without a battery, takes the vanilla charge path.
		if (part == null || !part.HasBattery) return true;

		ChargerInput.Request(player, part);
		return false;
	}

	[HarmonyPostfix, HarmonyPatch(typeof(ItemCharger), "Update")]
	private static void ItemCharger_Update(ItemCharger __instance)
	{
		InteractTrigger trigger = __instance.triggerScript;
		if (trigger == null) return;

		DrillNetworkHandler handler = DrillNetworkHandler.Instance;
		// With no handler, the charger is never treated as hot.
		bool hot = handler != null && handler.ChargerHot;

		// The overload component is added once it is needed, and its prompt is
		// kept in sync every frame from then on.
		GrabbableObject held = GameNetworkManager.Instance?.localPlayerController?.currentlyHeldObjectServer;
		bool holding = held is DrillPartItem h && h.HasBattery;
		ChargerOverload over = __instance.GetComponent<ChargerOverload>();
		// The component is added only while the charger is hot or in use, or while the local
		// player holds a drill part with a battery.
		if (over == null && (hot || holding || (handler != null && handler.ChargerInUse.Value)))
			over = __instance.gameObject.AddComponent<ChargerOverload>();
		if (over != null)
			over.Prompt.Sync(trigger, hot, held, handler != null && handler.ChargerInUse.Value);
	}

	// /drill, typed in chat, runs a debug command; the chat field is cleared so
	// vanilla has nothing left to send.
	[HarmonyPrefix, HarmonyPatch(typeof(HUDManager), "SubmitChat_performed")]
	private static void HUDManager_SubmitChat(HUDManager __instance)
	{
		string text = __instance.chatTextField != null ? __instance.chatTextField.text : null;
		// An empty field, or text without the prefix, is left to vanilla.
		if (string.IsNullOrEmpty(text) || !text.StartsWith("/drill")) return;

		// The six-character "/drill" prefix is cut and the rest trimmed, so "/drill  x " passes
		// "x".
		DebugCommands.Run(text.Substring(6).Trim());
		__instance.chatTextField.text = string.Empty;
	}
}
