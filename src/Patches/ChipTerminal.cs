/*
 * Adds a terminal purchase flow and drop-ship delivery for the Data Chip through Harmony patches.
 * The terminal prefix catches an order word, shows a confirm screen, and on confirm calls the
 * server RPC, keeping the buying terminal until Receipt shows the server's answer. On the server
 * the drop-ship Update postfix launches a flight while the chip is Queued and no vanilla order is
 * waiting. The landing postfix records that flight, and the door-opening prefix spawns the chip on
 * it and moves the state to Delivered. The screen nodes and the buyer are static state shared
 * across these methods.
 */
using System;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using TheDrill.Items;
using TheDrill.Networking;
using UnityEngine;

namespace TheDrill.Patches
{
    /// <summary>
    /// The Data Chip is ordered through the terminal (request, then confirm or deny) and
    /// delivered by the item drop ship like a vanilla purchase.
    /// </summary>
    [HarmonyPatch]
    internal static class ChipTerminal
    {
        /// <summary>
        /// Values passed to the node's playSyncedClip; the code passes -1 where no sound should
        /// play.
        /// </summary>
        private const int PurchaseSound = 0;
        private const int ErrorSound = 1;

        /// <summary>
        /// Each node is created on first use by Screen and then reused, so _reply carries whichever
        /// message was written last.
        /// </summary>
        private static TerminalNode _confirm, _pending, _reply;
        /// <summary>
        /// The terminal waiting for a server answer. It is set on confirm and cleared by Receipt.
        /// </summary>
        private static Terminal _buyer;

        /// <summary>
        /// Lazily creates the node referenced by the ref argument, then overwrites its text and
        /// settings on every call.
        /// </summary>
        private static TerminalNode Screen(ref TerminalNode node, string text, bool clear, int sound, int maxChars)
        {
            if (node == null)
            {
                node = ScriptableObject.CreateInstance<TerminalNode>();
                // An empty option list, so the node itself leads to no further nouns.
                node.terminalOptions = System.Array.Empty<CompatibleNoun>();
            }
            node.displayText = text;
            node.clearPreviousText = clear;
            node.playSyncedClip = sound;
            node.maxCharactersToType = maxChars;
            return node;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
        private static bool Parse(Terminal __instance, ref TerminalNode __result)
        {
            Terminal term = __instance;
            string typed = term.screenText.text;
            int added = term.textAdded;
            // textAdded is the length of what the player typed, so only that tail is read. For
            // example, screen text ending in "buy chip" with textAdded 8 yields "buy chip".
            // Out-of-range counts fall through to the game.
            if (added < 1 || added > typed.Length) return true;
            string command = typed.Substring(typed.Length - added).Trim();

            bool asking = _confirm != null && term.currentNode == _confirm;
            bool ordering = !asking && AcquisitionRules.IsOrder(command);

            // Anything else belongs to the game. Only the confirm screen takes a confirm or deny.
            if (!ordering && !asking) return true;
            // On the confirm screen, anything other than a confirm or deny word goes to the game's
            // parser.
            if (asking && !AcquisitionRules.IsConfirm(command) && !AcquisitionRules.IsDeny(command)) return true;

            DrillNetworkHandler handler = DrillNetworkHandler.Instance;
            PlayerControllerB buyer = GameNetworkManager.Instance?.localPlayerController;
            if (handler == null || !handler.IsSpawned || buyer == null)
            {
                __result = Screen(ref _reply, "The ordering system is offline.\n\n", false, ErrorSound, 35);
                return false;
            }
            if (asking && AcquisitionRules.IsDeny(command))
            {
                __result = Screen(ref _reply, AcquisitionRules.CancelText, false, -1, 35);
                return false;
            }

            // Reject returns null when the purchase is allowed, otherwise the refusal text. It
            // runs both on the order and on the confirm, so a change in credits or drop-ship load
            // between the two is still caught.
            string reject = AcquisitionRules.Reject(
                handler.ChipState, term.groupCredits, term.numberOfItemsInDropship, term.vehicleInDropship);
            if (reject != null)
            {
                __result = Screen(ref _reply, reject, false, ErrorSound, 35);
            }
            else if (ordering)
            {
                __result = Screen(ref _confirm, AcquisitionRules.RequestText, true, -1, 15);
            }
            else
            {
                // The terminal is stored before the RPC so Receipt can find it when the server
                // answers.
                _buyer = term;
                __result = Screen(ref _pending, "Processing order...\n\n", true, -1, 35);
                handler.BuyDataChipServerRpc((int)buyer.playerClientId);
            }
            return false;
        }

        /// <summary>Server reply, delivered to whoever is still reading the screen.</summary>
        internal static void Receipt(string message, bool success)
        {
            // The reply is shown only if the same terminal is still in use and still on the
            // processing screen; otherwise it is dropped. A successful reply clears the previous
            // text.
            if (_buyer != null && _buyer.terminalInUse && _buyer.currentNode == _pending)
                _buyer.LoadNewNode(Screen(ref _reply, message, success, success ? PurchaseSound : ErrorSound, 35));
            _buyer = null;
        }

        /// <summary>
        /// Sends the drop ship for a queued chip on the vanilla timer, once no other order is
        /// pending or in flight.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDropship), "Update")]
        private static void Dispatch(ItemDropship __instance, Terminal ___terminalScript)
        {
            ItemDropship dropShip = __instance;
            DrillNetworkHandler handler = DrillNetworkHandler.Instance;
            if (handler == null || !handler.IsServer || handler.ChipState != ChipOrder.Queued)
                return;
            if (dropShip.deliveringOrder || dropShip.deliveringVehicle || ___terminalScript == null
                || ___terminalScript.orderedItemsFromTerminal.Count != 0
                || ___terminalScript.orderedVehicleFromTerminal != -1
                || StartOfRound.Instance == null || !StartOfRound.Instance.shipHasLanded)
                return;

            // On the campaign's first order the timer is set to 20, so the flight comes after
            // about 20 seconds instead of the full 40.
            if (dropShip.playersFirstOrder)
            {
                dropShip.playersFirstOrder = false;
                dropShip.shipTimer = 20f;
            }
            dropShip.shipTimer += Time.deltaTime;
            if (dropShip.shipTimer > 40f)
                AccessTools.Method(typeof(ItemDropship), "LandShipOnServer").Invoke(dropShip, null);
        }

        /// <summary>Remembers the flight carrying the chip; only that one spawns it.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDropship), "LandShipOnServer")]
        private static void OnFlight(ItemDropship __instance)
        {
            DrillNetworkHandler handler = DrillNetworkHandler.Instance;
            // Only a flight launched while the chip is Queued is recorded, whoever launched it.
            if (handler != null && handler.IsServer && handler.ChipState == ChipOrder.Queued)
                handler.ChipFlight = __instance;
        }

        /// <summary>
        /// When the flight carrying the chip opens its doors, spawns the chip at the next free
        /// spawn position and locks further purchases.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemDropship), "OpenShipDoorsOnServer")]
        private static void Deliver(ItemDropship __instance, System.Collections.Generic.List<int> ___itemsToDeliver)
        {
            ItemDropship dropShip = __instance;
            DrillNetworkHandler handler = DrillNetworkHandler.Instance;
            // Spawns only on the recorded flight, only once it has landed, and only before its
            // doors have opened.
            if (handler == null || !handler.IsServer || handler.ChipState != ChipOrder.Queued
                || handler.ChipFlight != dropShip || !dropShip.shipLanded || dropShip.shipDoorsOpened
                || dropShip.itemSpawnPositions == null || dropShip.itemSpawnPositions.Length == 0)
                return;

            // Uses the slot after the vanilla items. For example, 3 queued items and 4 positions
            // give index 3; with 4 items the modulo wraps it to 0.
            Transform spawn = dropShip.itemSpawnPositions[___itemsToDeliver.Count % dropShip.itemSpawnPositions.Length];
            Item item = DrillItems.ByKey["DataChip"];
            // If the spawn position is missing or spawning fails, the state stays Queued and the
            // flight stays recorded.
            if (spawn == null || handler.ServerSpawnItem(item, spawn.position, DrillItems.RollValue(item), 0, false, StartOfRound.Instance.propsContainer) == null)
                return;

            // Marks the chip Delivered and clears the flight before notifying, so no later door
            // opening can spawn a second chip.
            handler.ChipState = ChipOrder.Delivered;
            handler.ChipFlight = null;
            handler.ChipDelivered();
            Plugin.Debug("Data chip delivered. Further purchases locked for this campaign.");
        }
    }
}
