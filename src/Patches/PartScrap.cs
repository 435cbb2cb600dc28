/*
 * Adds drill cable and battery scrap to the batch the server is about to sync for a new round.
 * AddParts asks AcquisitionRules whether each part is due, based on moon, quota count and whether
 * the crew already has it. It then gathers the positions of the vanilla scrap in the batch. Spawn
 * picks a free position, spawns the item through the handler and appends its reference and value
 * to the arrays, so vanilla syncs it like the rest. Both spawn calls share one random generator
 * and one occupied list.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TheDrill.Items;
using TheDrill.Networking;
using Unity.Netcode;
using UnityEngine;

namespace TheDrill.Patches;

// Part scrap is added to the same spawn batch as everything else, before the
// batch is synchronized to the clients.
[HarmonyPatch]
internal static class PartScrap
{
	[HarmonyPrefix, HarmonyPatch(typeof(RoundManager), "waitForScrapToSpawnToSync")]
	internal static void AddParts(RoundManager __instance, ref NetworkObjectReference[] __0, ref int[] __1)
	{
		DrillNetworkHandler handler = DrillNetworkHandler.Instance;
		SelectableLevel level = __instance.currentLevel;
		// The two arrays are paired index by index, so a length mismatch aborts instead of
		// misaligning values.
		if (handler == null || !handler.IsServer || !handler.IsSpawned ||
			level == null || !level.spawnEnemiesAndScrap || TimeOfDay.Instance == null ||
			__0 == null || __1 == null || __0.Length != __1.Length)
			return;

		int quotas = TimeOfDay.Instance.timesFulfilledQuota;
		Item cable = DrillItems.ByKey["Cable"];
		Item battery = DrillItems.ByKey["Battery"];
		bool wantCable = AcquisitionRules.Cable(level.riskLevel, quotas, handler.HasPart(cable));
		bool wantBattery = AcquisitionRules.Battery(level.sceneName, level.PlanetName, quotas, handler.BatteryQuota, handler.HasPart(battery));

		Plugin.Debug($"Scrap on {level.PlanetName} ({level.riskLevel}), quotas={quotas}, battery unlock={handler.BatteryQuota}, add cable={wantCable}, add battery={wantBattery}.");
		if (!wantCable && !wantBattery) return;

		RandomScrapSpawn[] points = UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>();
		// The generator is seeded from the round's map seed mixed with a fixed constant, so an
		// equal seed gives the same sequence of rolls.
		var rng = new System.Random(StartOfRound.Instance.randomMapSeed ^ 0x6CCF78);

		// Everything vanilla is about to place is already in the arrays, so its
		// positions count as occupied.
		var occupied = new List<Vector3>();
		foreach (NetworkObjectReference reference in __0)
			if (reference.TryGet(out NetworkObject no, null)) occupied.Add(no.transform.position);

		// The cable is placed first, so the battery later avoids the cable's position.
		if (wantCable) Spawn(__instance, handler, cable, points, rng, occupied, ref __0, ref __1);
		if (wantBattery) Spawn(__instance, handler, battery, points, rng, occupied, ref __0, ref __1);
	}

	private static void Spawn(
		RoundManager round, DrillNetworkHandler handler, Item item,
		RandomScrapSpawn[] points, System.Random rng,
		List<Vector3> occupied, ref NetworkObjectReference[] objects, ref int[] values)
	{
		// Preferred the way vanilla places scrap: a loot point, offset around by
		// its own item range. Failing that, an inside AI node. Placement keeps a
		// minimum distance from everything already placed.
		int start = rng.Next(points.Length);
		// Squared distance, so the minimum gap is 0.6 units.
		const float minSeparationSqr = 0.36f;

		Vector3? position = null;
		for (int k = 0; k < points.Length; k++)
		{
			RandomScrapSpawn spawn = points[(start + k) % points.Length];
			if (spawn == null || spawn.spawnUsed) continue;

			// Points that copy position give their parent's or their own exact position with no
			// vertical offset; other points give a random navmesh spot inside their item range
			// box, raised by the item's vertical offset.
			Vector3 candidate = spawn.spawnedItemsCopyPosition
				? (spawn.spawnWithParent != null ? spawn.spawnWithParent : spawn.transform).position
				: round.GetRandomNavMeshPositionInBoxPredictable(
					spawn.transform.position, spawn.itemSpawnRange, default, rng, ~(1 << 13), 1f)
					+ Vector3.up * item.verticalOffset;

			if (occupied.Exists(p => (p - candidate).sqrMagnitude < minSeparationSqr)) continue;

			position = candidate;
			// Only copy-position points are marked used, so ranged points can take more items.
			if (spawn.spawnedItemsCopyPosition) spawn.spawnUsed = true;
			break;
		}

		if (!position.HasValue && round.insideAINodes != null && round.insideAINodes.Length > 0)
		{
			GameObject[] nodes = round.insideAINodes;
			start = rng.Next(nodes.Length);
			for (int k = 0; k < nodes.Length; k++)
			{
				GameObject node = nodes[(start + k) % nodes.Length];
				if (node == null) continue;
				// If every node is too close to something, the loop ends with the last node tried
				// still set, and the part is placed there.
				position = node.transform.position + Vector3.up * item.verticalOffset;
				if (!occupied.Exists(p => (p - position.Value).sqrMagnitude < minSeparationSqr))
					break;
			}
		}

		if (!position.HasValue)
		{
			Plugin.Log.LogWarning($"No interior scrap point available for {item.itemName}.");
			return;
		}

		int rolled = DrillItems.RollValue(item);
		NetworkObject spawned = handler.ServerSpawnItem(item, position.Value, rolled, 0, levelScrap: true);
		// A failed spawn adds nothing to the arrays or the occupied list.
		if (spawned == null) return;

		// Recorded so the next Spawn call keeps its distance from this part.
		occupied.Add(position.Value);

		// Both arrays grow together to keep object and value at the same index, and through ref
		// the original method receives the enlarged arrays.
		Array.Resize(ref objects, objects.Length + 1);
		Array.Resize(ref values, values.Length + 1);
		objects[^1] = spawned;
		values[^1] = rolled;

		Plugin.Debug($"Added one {item.itemName} at {position.Value} worth {rolled}.");
	}
}
