/*
 * Handles the /drill text subcommands. Run splits the arguments, answers "status" for any player,
 * and restricts fill, start, reset, chip and give to the host. It acts through the network
 * handler's server methods, and Give resolves a typed key to an item definition before spawning it
 * in front of the local player. Every result is shown as a HUD tip and also logged.
 */
using System.Linq;
using GameNetcodeStuff;
using TheDrill.Drill;
using TheDrill.Items;
using TheDrill.Networking;
using UnityEngine;

namespace TheDrill.Patches
{
    internal static class DebugCommands
    {
        public static void Run(string args)
        {
            DrillNetworkHandler handler = DrillNetworkHandler.Instance;
            // Repeated spaces produce no empty parts. With no argument at all, the subcommand
            // defaults to "status".
            string[] parts = args.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            string sub = parts.Length > 0 ? parts[0].ToLowerInvariant() : "status";

            if (handler == null) { Tip("TheDrill", "Network handler not spawned yet."); return; }

            if (sub == "status")
            {
                string slots = string.Join("\n",
                    DrillSlotDefinitions.All.Select(d => $"{d.Id}: {(handler.IsSlotFilled(d.Id) ? handler.GetSlotItem(d.Id)?.itemName ?? "?" : "-")}"));
                Tip($"Drill: {handler.Phase}", slots);
                return;
            }

            // All other subcommands are host only.
            if (!handler.IsServer) { Tip("TheDrill", "Only the host can use /drill " + sub); return; }

            switch (sub)
            {
                case "fill":
                    handler.ServerDebugFillAll();
                    // The tip depends only on whether filling reached the Armed phase.
                    Tip("TheDrill", handler.Phase == DrillPhase.Armed ? "All slots filled." : "Install any existing loose cable or battery by hand.");
                    break;
                case "start":
                    // Start fills first and only changes phase when the drill is Armed, so a drill
                    // missing parts is never started.
                    handler.ServerDebugFillAll();
                    if (handler.Phase == DrillPhase.Armed)
                    {
                        handler.ServerSetPhase(DrillPhase.SpinningUp, 0, true);
                        Tip("TheDrill", "Drill started.");
                    }
                    else Tip("TheDrill", "Install existing loose parts before starting.");
                    break;
                case "reset":
                    handler.ServerResetAll();
                    Tip("TheDrill", "Drill reset.");
                    break;
                case "chip":
                    if (parts.Length > 1 && parts[1].Equals("reset", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // The previous order state is returned and shown so the host sees what was
                        // cleared.
                        var was = handler.ServerResetChipOrder();
                        Tip("TheDrill", $"Data chip order reset (was {was}). It can be ordered again. Saved next time the game saves.");
                    }
                    else Tip("TheDrill", $"Data chip order: {handler.ChipState}. Use /drill chip reset to clear it.");
                    break;
                case "give":
                    // Multi-word keys are rejoined with single spaces. Without a key, the command
                    // gives "Battery".
                    var key = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : "Battery";
                    Give(handler, key);
                    break;
                default:
                    Tip("TheDrill", "Commands: status, fill, start, reset, give <Battery|DataChip|Cable|Apparatus|Key|name>, chip [reset]");
                    break;
            }
        }

        private static void Give(DrillNetworkHandler handler, string key)
        {
            // The key is tried in order: mod item key, exact vanilla name, "Apparatus" as any
            // LungProp, "Key" as any KeyItem, then a substring match (for example "bolt" finds
            // "Big bolt"). All matches ignore case, and a missing mod key yields a default pair
            // whose Value is null.
            Item item = DrillItems.ByKey.FirstOrDefault(pair => string.Equals(pair.Key, key, System.StringComparison.OrdinalIgnoreCase)).Value;
            // Keeps only items whose prefab has both GrabbableObject and NetworkObject, so they
            // can be network-spawned. The query is lazy and re-runs for each lookup below.
            var grabbables = StartOfRound.Instance.allItemsList.itemsList
                .Where(i => i != null && i.spawnPrefab != null
                            && i.spawnPrefab.GetComponent<GrabbableObject>() != null
                            && i.spawnPrefab.GetComponent<Unity.Netcode.NetworkObject>() != null);
            if (item == null)
                item = grabbables.FirstOrDefault(i => string.Equals(i.itemName, key, System.StringComparison.OrdinalIgnoreCase));
            if (item == null && key.Equals("Apparatus", System.StringComparison.OrdinalIgnoreCase))
                item = grabbables.FirstOrDefault(i => i.spawnPrefab.GetComponent<LungProp>() != null);
            if (item == null && key.Equals("Key", System.StringComparison.OrdinalIgnoreCase))
                item = grabbables.FirstOrDefault(i => i.spawnPrefab.GetComponent<KeyItem>() != null);
            if (item == null)
                item = grabbables.FirstOrDefault(i => i.itemName?.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0);
            if (item == null) { Tip("TheDrill", "Unknown item: " + key); return; }
            if (handler.IsDuplicate(item)) { Tip("TheDrill", item.itemName + " already exists."); return; }

            PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
            // Drops the item 1.2 m in front of the local player and 0.5 m up.
            Vector3 drop = local.transform.position + local.transform.forward * 1.2f + Vector3.up * 0.5f;
            var spawned = handler.ServerSpawnItem(item, drop, DrillItems.RollValue(item), 0);
            Tip("TheDrill", (spawned != null ? "Spawned " : "Could not spawn ") + item.itemName);
        }

        /// <summary>
        /// Always logs; the HUD tip is shown only when a HUD exists.
        /// </summary>
        private static void Tip(string header, string body)
        {
            if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip(header, body);
            Plugin.Log.LogInfo(header + ": " + body);
        }
    }
}
