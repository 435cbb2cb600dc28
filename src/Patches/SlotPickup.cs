/*
 * Lets the local player pick up a loose prop near the drill when a drill slot collider would
 * otherwise catch the look ray. The prefix casts its own ray, finds the nearest hit that is not a
 * slot and, if it is a free grabbable prop, releases any stale slot hover and disables the slot
 * colliders at or before it. The disabled colliders pass to the postfix through __state, and the
 * postfix enables them again after the original method has run.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using TheDrill.Drill;
using UnityEngine;

namespace TheDrill.Patches;

// When the eye ray near the drill hits a grabbable prop, the drill slot
// colliders at the same or a nearer distance are switched off for the duration
// of the hover / grab call, so the prop wins.
[HarmonyPatch]
internal static class SlotPickup
{
	/// <summary>
	/// The same prefix and postfix wrap both methods.
	/// </summary>
	[HarmonyTargetMethods]
	private static IEnumerable<MethodBase> Targets()
	{
		yield return AccessTools.Method(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger");
		yield return AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");
	}

	/// <summary>
	/// One shared buffer of 32 hits, reused on every call.
	/// </summary>
	private static readonly RaycastHit[] Hits = new RaycastHit[32];

	[HarmonyPrefix]
	private static void Before(PlayerControllerB __instance, int ___interactableObjectsMask, out List<Collider> __state)
	{
		__state = null;
		PlayerControllerB player = __instance;
		// Only the local, one-handed player within 15 units of the drill is handled.
		if (DrillRig.Current == null ||
			player != GameNetworkManager.Instance?.localPlayerController ||
			player.twoHanded || player.gameplayCamera == null ||
			!DrillRig.LocalPlayerNearDrill(15f)) return;

		Transform head = player.gameplayCamera.transform;
		int count = Physics.RaycastNonAlloc(
			new Ray(head.position, head.forward), Hits,
			player.grabDistance, ___interactableObjectsMask);
		// A full buffer may have dropped hits, so nothing is changed then.
		if (count == 0 || count == Hits.Length) return;

		// Nearest hit that is not a drill slot.
		float nearest = float.PositiveInfinity;
		Collider target = null;
		for (int i = 0; i < count; i++)
		{
			RaycastHit hit = Hits[i];
			if (hit.distance >= nearest) continue;
			if (hit.collider.GetComponent<DrillSlotInteract>() != null) continue;
			nearest = hit.distance;
			target = hit.collider;
		}

		if (target == null || target.gameObject.layer == 8 || !target.CompareTag("PhysicsProp")) return;

		var grabbable = target.GetComponent<GrabbableObject>();
		// The prop must still be grabbable and neither held nor pocketed.
		if (grabbable == null || !grabbable.grabbable || grabbable.isHeld || grabbable.isPocketed) return;

		// A slot trigger still hovered from an earlier frame is released.
		InteractTrigger stale = player.hoveringOverTrigger;
		if (stale != null && stale.GetComponent<DrillSlotInteract>() != null)
		{
			stale.StopInteraction();
			stale.isBeingHeldByPlayer = false;
			player.hoveringOverTrigger = null;
		}

		// Slot colliders at or before the prop are switched off until the postfix.
		for (int i = 0; i < count; i++)
		{
			Collider col = Hits[i].collider;
			// Slots at exactly the prop's distance are disabled too.
			if (Hits[i].distance > nearest || col.GetComponent<DrillSlotInteract>() == null) continue;
			(__state ??= new List<Collider>(2)).Add(col);
			col.enabled = false;
		}
	}

	[HarmonyPostfix]
	private static void After(List<Collider> __state)
	{
		if (__state == null) return;
		foreach (Collider col in __state)
		{
			// A collider destroyed during the original call compares equal to null in Unity and is
			// skipped.
			if (col != null) col.enabled = true;
		}
	}
}
