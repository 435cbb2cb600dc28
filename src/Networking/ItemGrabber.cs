/*
 * Lets the mod put an item into a player's hand without the game's interact input. CanGrab checks
 * that the player is in a state to take an item and has a free slot. TryGrab adds item-side
 * checks, marks the item as being grabbed, resets the grab animator flags, updates carry weight,
 * and sends the server RPC. It then restarts the player's own grab coroutine to finish the pickup.
 */
using GameNetcodeStuff;
using TheDrill.Drill;
using TMPro;
using UnityEngine;
using Unity.Netcode;

namespace TheDrill.Networking
{
    /// <summary>
    /// Runs the client grab sequence by hand: grab animation, weight update,
    /// a GrabObjectServerRpc and the player's grab coroutine.
    /// </summary>
    internal static class ItemGrabber
    {
        public static bool CanGrab(PlayerControllerB player, GrabbableObject item)
        {
            // Fails for a dead player, one already holding a two-handed item, one sunk past 0.73,
            // one in a special or grab animation, or one with no free inventory slot for this
            // item.
            return player != null
                && !player.isPlayerDead
                && !player.twoHanded
                && player.sinkingValue <= 0.73f
                && !player.inSpecialInteractAnimation
                && !player.isGrabbingObjectAnimation
                && item != null
                && player.FirstEmptyItemSlot(item) >= 0;
        }

        public static void TryGrab(PlayerControllerB player, GrabbableObject item)
        {
            // Also refuses items that are not grabbable, already held, pocketed, or not yet
            // spawned on the network.
            if (!CanGrab(player, item) || !item.grabbable || item.isHeld || item.isPocketed || !item.IsSpawned)
            {
                return;
            }

            // Sets the player's current grab target before the animation and coroutine start, so
            // GrabObject picks up this item.
            player.currentlyGrabbingObject = item;
            player.grabInvalidated = false;

            item.InteractItem();

            Animator anim = player.playerBodyAnimator;
            anim.SetBool("GrabInvalidated", false);
            anim.SetBool("GrabValidated", false);
            anim.SetBool("cancelHolding", false);
            anim.ResetTrigger("Throw");
            player.SetSpecialGrabAnimationBool(true);
            player.isGrabbingObjectAnimation = true;
            player.cursorIcon.enabled = false;
            player.cursorTip.text = string.Empty;
            player.twoHanded = item.itemProperties.twoHanded;
            // Item weights include 1 as a baseline, so the extra over 1 is added; a carry weight
            // of 1.0 plus an item weight of 1.2 gives 1.2, kept within 1 to 10.
            player.carryWeight = Mathf.Clamp(player.carryWeight + item.itemProperties.weight - 1f, 1f, 10f);
            StartOfRound.Instance.SendChangedWeightEvent();

            float animTime = item.itemProperties.grabAnimationTime;
            // Falls back to 0.4 seconds when the item defines no positive grab animation time.
            player.grabObjectAnimationTime = animTime > 0f ? animTime : 0.4f;

            // Test players skip the server RPC, while the local grab coroutine still runs.
            if (!player.isTestingPlayer)
            {
                player.GrabObjectServerRpc(item.NetworkObject);
            }

            // Stops any earlier grab coroutine so two do not run against the same player at once.
            if (player.grabObjectCoroutine != null)
            {
                player.StopCoroutine(player.grabObjectCoroutine);
            }
            player.grabObjectCoroutine = player.StartCoroutine(player.GrabObject());
        }
    }
}
