/*
 * Saves and restores the drill's per-save-file state through ES3, keyed by the game's current save
 * file name. The server calls Save to write slot part names, values, charges, phase, phase
 * progress and the acquisition results. LoadInto reads these back, renames old part names, drops
 * parts that no longer resolve, and hands the result to the handler. LoadAcquisition restores the
 * battery quota and chip order on its own, MigrateLethalLibItemOrder renames old part names inside
 * LethalLib's stored item list, and Delete clears every key this class writes. Each ES3 call is
 * wrapped so a read or write error is logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ItemSaveOrderData = LethalLib.Modules.Items.ItemSaveOrderData;
using TheDrill.Drill;
using TheDrill.Items;

namespace TheDrill.Networking
{
    /// <summary>
    /// Persists drill state across rejoins of the same save file.
    ///
    /// Slot item names, values, charges, phase and phase progress are stored per
    /// save file through ES3. Item names (not network IDs) are stored so they
    /// survive game version updates.
    /// </summary>
    internal static class DrillSaveData
    {
        /// <summary>
        /// ES3 key names inside the save file; changing any of them orphans values already stored
        /// under the old name.
        /// </summary>
        private const string KeySlots = "TheDrill_SlotItemNames";
        private const string KeyPhase = "TheDrill_Phase";
        private const string KeyElapsed = "TheDrill_PhaseElapsed";
        private const string KeyVersion = "TheDrill_SaveVersion";
        private const string KeyValues = "TheDrill_SlotValues";
        private const string KeyCharges = "TheDrill_SlotCharges";
        /// <summary>
        /// Written on every Save; LoadInto compares it against 2 to decide whether a missing
        /// charges array means an older save.
        /// </summary>
        private const int SaveVersion = 3;

        // Acquisition roll results are per-save too: lose your world, get a new roll.
        private const string KeyBatteryQuota = "TheDrill_BatteryQuota";
        private const string KeyChip = "TheDrill_ChipOrder";

        /// <summary>
        /// Restores (or, for quota 0, rolls and persists) this save's acquisition state.
        /// A save with no TheDrill keys yet counts as quota 0, i.e. unrolled.
        /// </summary>
        internal static void LoadAcquisition(DrillNetworkHandler handler)
        {
            // Only the server reads or rolls acquisition state, so clients keep whatever the
            // handler already holds.
            if (handler == null || !handler.IsServer)
            {
                return;
            }
            string file = SaveFile;
            try
            {
                // With no save file name, or no stored key, the quota counts as 0, the unrolled
                // case.
                int quota = string.IsNullOrEmpty(file)
                    ? 0
                    : ES3.Load<int>(KeyBatteryQuota, file, 0);
                // The quota is always passed through AcquisitionRules, even without a save file;
                // in that case the result is set on the handler but never persisted, and ChipState
                // is left as it was.
                handler.BatteryQuota = AcquisitionRules.BatteryQuota(quota, new System.Random());
                if (string.IsNullOrEmpty(file))
                {
                    return;
                }
                int chip = ES3.Load<int>(KeyChip, file, 0);
                // Clamps the stored chip value into 0..2 before casting, so a stored 5 becomes 2
                // and -1 becomes 0.
                handler.ChipState = (ChipOrder)Math.Max(0, Math.Min(2, chip));
                // Writes back only when AcquisitionRules produced a value different from the
                // stored one, so a freshly rolled quota sticks for later loads of this file.
                if (quota != handler.BatteryQuota)
                {
                    ES3.Save(KeyBatteryQuota, handler.BatteryQuota, file);
                }
                Plugin.Debug($"Campaign battery quota={handler.BatteryQuota}, chip={handler.ChipState}.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Failed to load acquisition state: " + e);
            }
        }

        /// <summary>
        /// Null when there is no GameNetworkManager; every public method treats null or empty as
        /// "no save file" and returns early.
        /// </summary>
        private static string SaveFile =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;

        /// <summary>
        /// Renames parts stored under old names in LethalLib's saved item order, so
        /// parts kept on the ship in old saves are restored.
        /// </summary>
        internal static void MigrateLethalLibItemOrder()
        {
            string file = SaveFile;
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            try
            {
                // Nothing to rename when LethalLib has not stored an item list in this file.
                if (!ES3.KeyExists("LethalLibAllItemsList", file))
                {
                    return;
                }
                List<ItemSaveOrderData> entries = ES3.Load<List<ItemSaveOrderData>>("LethalLibAllItemsList", file);
                int migrated = 0;
                for (int i = 0; i < entries.Count; i++)
                {
                    ItemSaveOrderData entry = entries[i];
                    // PartNames.Migrate maps an old part name to its current one; entries whose
                    // name comes back unchanged are left alone.
                    string name = PartNames.Migrate(entry.itemName);
                    if (name != entry.itemName)
                    {
                        entry.itemName = name;
                        // The changed entry is written back into the list so the later ES3.Save
                        // stores the new name.
                        entries[i] = entry;
                        migrated++;
                    }
                }
                // The file is rewritten only when at least one name changed.
                if (migrated == 0)
                {
                    return;
                }
                ES3.Save("LethalLibAllItemsList", entries, file);
                Plugin.Log.LogInfo($"Migrated {migrated} renamed part(s) in LethalLib's saved item order.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not migrate LethalLib item order (parts stored on the ship in old saves may be lost): " + e.Message);
            }
        }

        /// <summary>
        /// Whether the game's own save pass will persist progress: only when hosting a
        /// non-challenge file, in the ship phase, outside level load/generation.
        /// </summary>
        internal static bool VanillaSavesProgress(
            bool hosting, bool challengeFile, bool inShipPhase, bool loadingLevel, bool generating)
        {
            // Pure check; all five conditions must hold, so for example hosting a normal file in
            // the ship phase while a level is generating returns false.
            return hosting && !challengeFile && inShipPhase && !loadingLevel && !generating;
        }

        public static void Save(DrillNetworkHandler handler)
        {
            string file = SaveFile;
            if (handler == null || !handler.IsServer || string.IsNullOrEmpty(file))
            {
                return;
            }
            try
            {
                // One entry per slot, indexed by the DrillSlotId value; an empty slot is stored as
                // an empty name.
                string[] names = new string[DrillSlotDefinitions.Count];
                int[] values = new int[names.Length];
                int[] charges = new int[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    DrillSlotId slot = (DrillSlotId)i;
                    // Stores the item's name rather than any network ID, so LoadInto can find it
                    // again through ItemLookup.Hash.
                    names[i] = handler.GetSlotItem(slot)?.itemName ?? string.Empty;
                    values[i] = handler.GetSlotValue(slot);
                    charges[i] = handler.GetSlotCharge(slot);
                }
                // The acquisition keys are saved alongside slot state, so a Delete and a later
                // LoadAcquisition start from quota 0 together.
                ES3.Save(KeyBatteryQuota, handler.BatteryQuota, file);
                ES3.Save(KeyChip, (int)handler.ChipState, file);
                ES3.Save(KeyValues, values, file);
                ES3.Save(KeyCharges, charges, file);
                ES3.Save(KeyVersion, SaveVersion, file);
                // KeySlots is the key LoadInto checks for existence, so without it the other saved
                // values are never read.
                ES3.Save(KeySlots, names, file);
                ES3.Save(KeyPhase, (int)handler.Phase, file);
                ES3.Save(KeyElapsed, handler.PhaseElapsed, file);
                Plugin.Debug($"Saved drill state to {file}: phase={handler.Phase}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Failed to save drill state: " + e);
            }
        }

        public static void LoadInto(DrillNetworkHandler handler)
        {
            string file = SaveFile;
            if (handler == null || !handler.IsServer || string.IsNullOrEmpty(file))
            {
                return;
            }
            try
            {
                // No saved slot list means nothing was stored for this file, and the handler's
                // current state is kept.
                if (!ES3.KeyExists(KeySlots, file))
                {
                    return;
                }
                string[] names = ES3.Load(KeySlots, file, new string[0]);
                // The stored int is narrowed to a byte before becoming a DrillPhase; a value that
                // isn't a defined phase is replaced with Dormant further down.
                DrillPhase phase = (DrillPhase)(byte)ES3.Load(KeyPhase, file, 0);
                float elapsed = ES3.Load(KeyElapsed, file, 0f);

                List<int> hashes = new List<int>();
                int[] values = ES3.Load(KeyValues, file, new int[0]);
                int[] charges = ES3.Load(KeyCharges, file, new int[0]);

                // Migration: saves from before charges were stored get a full
                // battery of 100 if the battery slot holds a part.
                if (charges.Length == 0 && ES3.Load(KeyVersion, file, 1) < 2)
                {
                    charges = new int[DrillSlotDefinitions.Count];
                    // The battery slot gets a charge of 100 only if a part name was stored there.
                    if (names.Length > (int)DrillSlotId.Battery && !string.IsNullOrEmpty(names[(int)DrillSlotId.Battery]))
                    {
                        charges[(int)DrillSlotId.Battery] = 100;
                    }
                }

                for (int i = 0; i < DrillSlotDefinitions.Count; i++)
                {
                    // Slots beyond the stored array's length are treated as empty.
                    string stored = i < names.Length ? names[i] : string.Empty;
                    string itemName = PartNames.Migrate(stored);
                    // An empty name hashes to 0, meaning no item, so empty slots skip the
                    // existence check and the warning.
                    int hash = ItemLookup.Hash(itemName);
                    // A non-zero hash that no loaded item matches, for example a part from a
                    // removed mod, is cleared to 0 rather than restored.
                    if (hash != 0 && ItemLookup.Find(hash) == null)
                    {
                        Plugin.Log.LogWarning($"Saved drill part '{itemName}' no longer exists (mod removed?); slot {(DrillSlotId)i} left empty.");
                        hash = 0;
                    }
                    hashes.Add(hash);
                }
                // Guards against a stored phase number that the current DrillPhase enum does not
                // define.
                if (!Enum.IsDefined(typeof(DrillPhase), phase))
                {
                    phase = DrillPhase.Dormant;
                }
                // Hashes always have one entry per slot; values and charges are passed as loaded
                // and may be shorter than the slot count.
                handler.ServerApplyLoaded(hashes, values, charges, phase, elapsed);
                Plugin.Log.LogInfo($"Loaded drill state from {file}: phase={phase}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Failed to load drill state: " + e);
            }
        }

        /// <summary>Removes saved drill state (keeps parts list absent -> fresh start).</summary>
        public static void Delete()
        {
            string file = SaveFile;
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            try
            {
                // Removing KeySlots makes LoadInto return early, and removing the acquisition keys
                // makes LoadAcquisition read quota 0 again; unlike Save and LoadInto, this runs
                // whether or not the caller is the server.
                string[] keys = { KeySlots, KeyValues, KeyCharges, KeyPhase, KeyElapsed, KeyVersion, KeyBatteryQuota, KeyChip };
                foreach (string key in keys)
                {
                    if (ES3.KeyExists(key, file))
                    {
                        ES3.DeleteKey(key, file);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Failed to clear drill save: " + e);
            }
        }
    }
}
