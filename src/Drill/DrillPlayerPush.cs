/*
 * Moves only the local player's character, in response to the drill's motion. Before each advance
 * step, BeforeAdvance checks the controller's column against DrillClearance in the body's frame.
 * It side-steps toward a walkable side when one is free and pushes the player ahead by no more
 * than the clearance needed. CarryRider and CarryClimber add the drill's own displacement to a
 * player standing on the body or climbing one of its ladders. Every entry point returns early when
 * no player qualifies.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace TheDrill.Drill;

/// Keeps the local player out of the drill's path and carries them along when they ride or
/// climb it. Overlap is measured in the body's local frame.
internal static class DrillPlayerPush {
    /// <summary>
    /// advance is this step's forward movement and remaining is the travel still left, both along
    /// body.forward.
    /// </summary>
    internal static void BeforeAdvance(Transform body, float advance, float remaining) {
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null || !player.isPlayerControlled || player.isPlayerDead ||
            player.isClimbingLadder || player.inSpecialInteractAnimation ||
            player.inVehicleAnimation || player.isInHangarShipRoom) return;

        var cc = player.thisController;
        if (cc == null || !cc.enabled || !cc.gameObject.activeInHierarchy) return;

        var bounds = cc.bounds;
        Vector3 local = body.InverseTransformPoint(bounds.center);
        // The larger horizontal extent serves as the radius; feet and top use the world
        // half-height, taken along the body's local y.
        float radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
        float feet = local.y - bounds.extents.y;
        float top = local.y + bounds.extents.y;
        float clearance = DrillClearance.ForwardOverlap(
            local.x, feet, top, local.z, radius, advance);
        if (clearance <= 0f) return;

        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // The nearer edge is tried first (x = 0 counts as +x), then the far edge; if neither is
        // free, there is no side-step and the player is only pushed forward.
        int side = local.x < 0f ? -1 : 1;
        float sideDistance = DrillClearance.SideDistance(local.x, radius, side);
        if (!CanStep(body, bounds, sideDistance, radius, mask)) {
            sideDistance = DrillClearance.SideDistance(local.x, radius, -side);
            if (!CanStep(body, bounds, sideDistance, radius, mask)) sideDistance = 0f;
        }

        // The forward push per call is capped at this step's advance plus 3 cm.
        float steppedAdvance = Mathf.Min(clearance, advance + 0.03f);
        // Side-step gradually, unless the travel is nearly over or the way forward is blocked;
        // then take the whole side-step at once.
        bool finish = remaining < radius * 2f + 0.4f ||
                      Obstructed(bounds, radius, body.forward, steppedAdvance + 0.15f, mask);
        // With radius 0.4 the whole side-step is taken once less than 1.2 m of travel remains.
        // Otherwise each call moves at most max(2 × advance, 2.5 m/s × dt), at least about 4 cm
        // per frame at 60 fps.
        if (sideDistance != 0f) {
            float sideStep = finish
                ? sideDistance
                : Mathf.MoveTowards(0f, sideDistance,
                      Mathf.Max(advance * 2f, Time.deltaTime * 2.5f));
            cc.Move(body.right * sideStep);
            // Re-measure after the move, since cc.Move can be stopped short by collisions; feet
            // and top keep their earlier values, and if the new x is out of reach no forward push
            // is needed.
            local = body.InverseTransformPoint(cc.bounds.center);
            clearance = DrillClearance.ForwardOverlap(
                local.x, feet, top, local.z, radius, advance);
            if (clearance <= 0f) return;
        }
        // Pushes by the smaller of the capped step and the clearance still needed.
        cc.Move(body.forward * Mathf.Min(steppedAdvance, clearance));
    }

    /// Moves the local player by the body's displacement when they are standing on it.
    internal static void CarryRider(Transform body, Vector3 worldDelta) {
        // Near-zero displacements are skipped.
        if (worldDelta.sqrMagnitude < 1e-10f) return;

        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null || !player.isPlayerControlled || player.isPlayerDead ||
            player.isClimbingLadder || player.inSpecialInteractAnimation ||
            player.inVehicleAnimation || player.isInHangarShipRoom) return;

        var cc = player.thisController;
        if (cc == null || !cc.enabled || !cc.gameObject.activeInHierarchy) return;

        var bounds = cc.bounds;
        var sole = bounds.center - Vector3.up * bounds.extents.y;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // Ground counts when it lies within 0.35 m below the sole: the ray starts 0.15 m above it
        // and is 0.5 m long.
        if (!Physics.Raycast(sole + Vector3.up * 0.15f, Vector3.down, out var hit, 0.5f, mask,
                             QueryTriggerInteraction.Ignore)) return;
        // Only the drill body or its children carry the rider; standing on anything else does
        // nothing.
        if (hit.transform != body && !hit.transform.IsChildOf(body)) return;

        // cc.Move keeps collision, so walls can stop a rider while the drill moves on.
        cc.Move(worldDelta);
    }

    /// Moves the local player's body by the drill's displacement while they are climbing one of
    /// the given ladders.
    internal static void CarryClimber(ICollection<InteractTrigger> ladders,
                                      Vector3 worldDelta) {
        if (worldDelta.sqrMagnitude < 1e-10f || ladders == null || ladders.Count == 0) return;

        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null || !player.isPlayerControlled || player.isPlayerDead ||
            !player.isClimbingLadder) return;

        var trigger = player.currentTriggerInAnimationWith;
        // Only ladders in the given collection count.
        if (trigger == null || !ladders.Contains(trigger)) return;
        // Moves the body transform directly, without the controller's collision checks.
        player.thisPlayerBody.position += worldDelta;
    }

    /// Whether the character can side-step by `offset` along the body's lateral axis: the capsule
    /// sweep must be free and the ground along the way must be walkable and not part of the body.
    private static bool CanStep(
        Transform body, Bounds bounds, float offset, float radius, int mask) {
        var direction = body.right * Mathf.Sign(offset);
        float distance = Mathf.Abs(offset);
        if (Obstructed(bounds, radius, direction, distance, mask)) return false;

        var soleCenter = bounds.center - Vector3.up * bounds.extents.y;
        // Ground is probed every 0.45 m or less along the path, from the first sample past the
        // start to the end point; 1 m gives three samples.
        int samples = Mathf.CeilToInt(distance / 0.45f);
        for (int i = 1; i <= samples; i++) {
            var start = soleCenter + direction * (distance * i / samples) + Vector3.up * 0.45f;
            // Each probe starts 0.45 m above the sole and reaches 1.25 m, so ground up to 0.8 m
            // below the sole counts; normal.y under 0.65 (steeper than about 49°) or ground that
            // belongs to the body fails the step.
            if (!Physics.Raycast(start, Vector3.down, out var hit, 1.25f, mask,
                                 QueryTriggerInteraction.Ignore) ||
                hit.normal.y < 0.65f || hit.transform.IsChildOf(body)) return false;
        }
        return true;
    }

    private static bool Obstructed(
        Bounds bounds, float radius, Vector3 direction, float distance, int mask) {
        // The capsule matches the controller's height and is swept with 90% of its radius.
        var axis = Vector3.up * Mathf.Max(0f, bounds.extents.y - radius);
        return Physics.CapsuleCast(bounds.center - axis, bounds.center + axis, radius * 0.9f,
                                   direction, distance, mask, QueryTriggerInteraction.Ignore);
    }
}
