/*
 * Turns an interact press at the ship charger into a server charge request for a held drill part
 * that has a battery. AtCharger gates every path: the player must be local and free to act, must
 * hold such a part and must hover the charger's own trigger. HandlePress and AfterHover both go
 * through Request, which drops a second request in the same frame and any request that cannot
 * apply. AfterHover also keeps the cursor tip in step with the charger and battery state.
 */
namespace TheDrill.Effects;

using GameNetcodeStuff;
using TheDrill.Items;
using TheDrill.Networking;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Interact at the charger while holding the drill battery. Only drill parts with a battery
/// are handled here; other battery items keep the stock charger behaviour.
/// </summary>
internal static class ChargerInput
{
    private static bool AtCharger(PlayerControllerB player, out DrillPartItem battery)
    {
        battery = null;
        // Any menu, chat, animation, ladder, jetpack, interact block or sinking past 0.73 rejects
        // the press.
        if (player == null || player != GameNetworkManager.Instance?.localPlayerController ||
            !player.isPlayerControlled || player.isPlayerDead || player.isGrabbingObjectAnimation ||
            player.isTypingChat || player.inTerminalMenu || player.inSpecialMenu || player.throwingObject ||
            player.waitingToDropItem || player.IsInspectingItem || player.inSpecialInteractAnimation ||
            player.inAnimationWithEnemy != null || player.isClimbingLadder || player.jetpackControls ||
            player.disablingJetpackControls || player.disableInteract ||
            player.sinkingValue > 0.73f ||
            (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen))
        {
            return false;
        }

        battery = player.currentlyHeldObjectServer as DrillPartItem;
        var trigger = player.hoveringOverTrigger;
        // Battery may already hold the held item when this returns false, so callers rely only on
        // the returned value.
        if (battery == null || !battery.HasBattery || trigger == null || !trigger.gameObject.activeInHierarchy)
        {
            return false;
        }

        var charger = trigger.GetComponentInParent<ItemCharger>();
        // The hovered trigger must be the charger's own triggerScript, not just any trigger under
        // it.
        return charger != null && charger.triggerScript == trigger;
    }

    /// <summary>Handles an interact press at the charger; returns true when the press was taken.</summary>
    internal static bool HandlePress(PlayerControllerB player)
    {
        if (!AtCharger(player, out var battery))
        {
            return false;
        }

        Request(player, battery);
        return true;
    }

    /// <summary>Runs after the hover refresh: handles the press and keeps the cursor tip current.</summary>
    internal static void AfterHover(PlayerControllerB player)
    {
        if (!AtCharger(player, out var battery))
        {
            return;
        }

        // Reads the Interact action directly, so a press is taken here even when HandlePress did
        // not run; Request's frame guard stops both paths from sending twice in one frame.
        bool press = InputSystem.actions?.FindAction("Interact", false)?.WasPressedThisFrame() == true;
        if (press)
        {
            Request(player, battery);
        }

        var network = DrillNetworkHandler.Instance;
        // In use wins over hot: hot and in use shows "Charging...", hot alone shows the too-hot
        // label, and a battery at 100 shows "Already fully charged".
        string prompt = network != null && network.ChargerInUse.Value ? "Charging..."
            : ChargerPrompt.Label(network != null && network.ChargerHot, battery.Charge);
        // Writing only on change avoids reassigning the text every frame.
        if (player.cursorTip != null && player.cursorTip.text != prompt)
        {
            player.cursorTip.text = prompt;
        }
    }

    /// <summary>
    /// Frame of the last request that was sent; -1 means none yet.
    /// </summary>
    private static int _lastRequestFrame = -1;

    internal static void Request(PlayerControllerB player, DrillPartItem battery)
    {
        if (_lastRequestFrame == Time.frameCount)
        {
            return;
        }

        var network = DrillNetworkHandler.Instance;
        // Without a spawned handler and battery there is nothing to send the request through.
        if (network == null || !network.IsSpawned || battery.NetworkObject == null || !battery.NetworkObject.IsSpawned)
        {
            Plugin.Debug("Charger input received before the battery or handler spawned.");
            return;
        }
        // A hot or busy charger, or a battery at 100 or above, is ignored without a message.
        if (network.ChargerHot || network.ChargerInUse.Value || battery.Charge >= 100)
        {
            return;
        }

        // Set only after every check passes, so a rejected attempt does not block another in the
        // same frame.
        _lastRequestFrame = Time.frameCount;
        Plugin.Debug($"High-Voltage Battery charge requested by player {player.playerClientId} at {battery.Charge}%.");
        // The id is narrowed to int; ChargerOverload.Play compares the same int form with the
        // local player's id.
        network.ChargeBatteryServerRpc(battery.NetworkObject, (int)player.playerClientId);
    }
}
