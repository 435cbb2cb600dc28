/*
 * Binds every BepInEx setting of the mod once, in the constructor, and exposes the resulting
 * entries as read-only fields. Per-slot entries come from a loop over DrillSlotDefinitions.All and
 * per-part hold entries from a loop over DrillPartSpec.All; both are stored in dictionaries keyed
 * by slot id or part key. Each slot's accepted-item rule string is passed through
 * PartNames.MigrateRules as it is loaded. BuildSyncedRules later reads the slot entries and the
 * DebugAcceptAnyItem switch and packs them into one delimited string.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TheDrill.Drill;
using TheDrill.Items;

namespace TheDrill
{
    /// <summary>
    /// All configuration entries of the mod.
    /// </summary>
    internal sealed class DrillConfig
    {
        public readonly ConfigEntry<bool> EnableMod;
        public readonly ConfigEntry<string> DrillObjectName;
        public readonly ConfigEntry<bool> ResetDrillWhenFired;
        public readonly ConfigEntry<string> SoundDonorItem;

        /// <summary>
        /// One entry per element of DrillSlotDefinitions.All, added in the constructor loop, so
        /// indexing with a slot id outside that list throws KeyNotFoundException.
        /// </summary>
        public readonly Dictionary<DrillSlotId, ConfigEntry<string>> SlotAcceptedItems = new();
        public readonly Dictionary<DrillSlotId, ConfigEntry<bool>> SlotRequired = new();

        public readonly ConfigEntry<float> ChargerCooldownSeconds;
        public readonly ConfigEntry<int> ChargerOverloadDamage;

        public readonly ConfigEntry<float> SpinUpSeconds;
        public readonly ConfigEntry<float> TravelSeconds;
        public readonly ConfigEntry<float> TravelDistanceOverride;
        public readonly ConfigEntry<float> WallStopMargin;
        public readonly ConfigEntry<float> HeadSpinRpm;
        public readonly ConfigEntry<float> ShakeAmplitude;
        public readonly ConfigEntry<bool> CameraShake;

        public readonly ConfigEntry<bool> EffectsEnabled;
        public readonly ConfigEntry<float> EffectsVolume;
        public readonly ConfigEntry<bool> EffectLights;
        public readonly ConfigEntry<bool> EffectParticles;
        public readonly ConfigEntry<float> EffectsCullDistance;

        /// <summary>
        /// Keyed by DrillPartSpec key. Values are raw "x,y,z" strings, and the default empty string
        /// means the built-in offset is kept.
        /// </summary>
        public readonly Dictionary<string, ConfigEntry<string>> HoldPositionOverride = new();
        public readonly Dictionary<string, ConfigEntry<string>> HoldRotationOverride = new();

        public readonly ConfigEntry<bool> DebugLogging;
        public readonly ConfigEntry<bool> ShowSlotGizmos;
        public readonly ConfigEntry<bool> DebugAcceptAnyItem;

        /// <summary>
        /// Each Bind returns the value stored in the config file when one exists, otherwise the
        /// given default. Because all sections are bound here, a disabled mod still writes a
        /// complete file.
        /// </summary>
        public DrillConfig(ConfigFile cfg)
        {
            EnableMod = cfg.Bind("General", "EnableMod", true,
                "Master switch. When false the mod registers nothing.");
            DrillObjectName = cfg.Bind("General", "DrillObjectName", "GiantDrill",
                "Name of the drill GameObject searched for in every loaded scene " +
                "(vanilla: GiantDrill in CompanyBuilding). Change only if a Gordion overhaul mod renames it.");
            ResetDrillWhenFired = cfg.Bind("General", "ResetDrillWhenFired", true,
                "Host only. When the crew is fired (save reset), the drill loses all inserted parts and returns to its start position.");

            foreach (var d in DrillSlotDefinitions.All)
            {
                // The section name is "Slot." followed by the slot id's string form, so each slot
                // gets its own section with two keys.
                string section = "Slot." + d.Id;
                SlotAcceptedItems[d.Id] = cfg.Bind(section, "AcceptedItems", d.DefaultAcceptedItems,
                    "Comma-separated rules. 'type:ClassName' matches a GrabbableObject class or base " +
                    "class (e.g. type:LungProp = any apparatus); anything else matches the item's in-game " +
                    "name (case-insensitive); '*' matches anything.");
                // When MigrateRules returns a different string, it is assigned back to the entry.
                // The entry is left untouched when the string is unchanged.
                string migrated = PartNames.MigrateRules(SlotAcceptedItems[d.Id].Value);
                if (migrated != SlotAcceptedItems[d.Id].Value) SlotAcceptedItems[d.Id].Value = migrated;
                SlotRequired[d.Id] = cfg.Bind(section, "RequiredToArm", d.RequiredToArm,
                    "If true this slot must be filled before the drill can be started.");
            }

            SoundDonorItem = cfg.Bind("Items", "SoundDonorItem", "Big bolt",
                "Vanilla item whose grab/drop sounds the drill parts borrow.");

            // Per-part hold tuning (local only, like the other Effects values). Empty = built-in offset.
            foreach (var part in DrillPartSpec.All)
            {
                string section = "Hold." + part.Key;
                // The description embeds the part's built-in offset values, so the config file
                // shows what an empty override falls back to.
                HoldPositionOverride[part.Key] = cfg.Bind(section, "PositionOffset", "",
                    $"Local only, for tuning how '{part.ItemName}' sits in the hand. " +
                    $"\"x,y,z\" overrides the built-in offset " +
                    $"({part.PositionOffset.x}, {part.PositionOffset.y}, {part.PositionOffset.z}); " +
                    "empty = built-in. Applied on the next grab (LethalConfig edits work live).");
                HoldRotationOverride[part.Key] = cfg.Bind(section, "RotationOffset", "",
                    $"Local only. \"x,y,z\" Euler degrees overriding the built-in " +
                    $"({part.RotationOffset.x}, {part.RotationOffset.y}, {part.RotationOffset.z}); empty = built-in.");
            }
            ChargerCooldownSeconds = cfg.Bind("Battery", "ChargerCooldownSeconds", 30f,
                "Host only. After charging a High-Voltage Battery, the ship's charger is " +
                "'too hot to touch' for this many seconds.");
            ChargerOverloadDamage = cfg.Bind("Battery", "ChargerOverloadDamage", 10,
                "Damage dealt to the player charging a High-Voltage Battery (never lethal). 0 disables.");

            SpinUpSeconds = cfg.Bind("Motion", "SpinUpSeconds", 6f,
                "Seconds the drill head spins up before the drill starts moving.");
            TravelSeconds = cfg.Bind("Motion", "TravelSeconds", 45f,
                "Seconds the drill takes to travel along its rail to the wall.");
            // Negative -1 is the sentinel for automatic distance. Any other value is taken as
            // metres of travel, and WallStopMargin then has no effect.
            TravelDistanceOverride = cfg.Bind("Motion", "TravelDistanceOverride", -1f,
                "Metres the drill travels. -1 = automatic: stop at the yellow DrillWallMark on the Company wall.");
            WallStopMargin = cfg.Bind("Motion", "WallStopMargin", 0.3f,
                "Automatic mode only: metres short of the wall mark where the drill tip stops.");
            HeadSpinRpm = cfg.Bind("Motion", "HeadSpinRpm", 90f,
                "Drill head spin speed at full power.");
            ShakeAmplitude = cfg.Bind("Motion", "ShakeAmplitude", 0.02f,
                "Body vibration in metres while running (visual only).");
            CameraShake = cfg.Bind("Motion", "CameraShake", true,
                "Shake the camera of players near the running drill.");

            EffectsEnabled = cfg.Bind("Effects", "Enabled", true,
                "Local only. Sounds, sparks, lights and lamps for inserting parts and running the drill.");
            // BepInEx clamps values outside the AcceptableValueRange, so the multiplier stays
            // within 0 to 2.
            EffectsVolume = cfg.Bind("Effects", "Volume", 1f,
                new ConfigDescription("Local only. Volume multiplier for all drill sounds.",
                    new AcceptableValueRange<float>(0f, 2f)));
            EffectLights = cfg.Bind("Effects", "Lights", true,
                "Local only. Extra glow lights (no shadows). Turn off on low-end PCs.");
            EffectParticles = cfg.Bind("Effects", "Particles", true, "Local only. Spark particles.");
            EffectsCullDistance = cfg.Bind("Effects", "CullDistance", 80f,
                "Local only. Beyond this distance (m) visual effects stop updating (sounds still fade naturally).");

            DebugLogging = cfg.Bind("Debug", "DebugLogging", false, "Verbose logging.");
            ShowSlotGizmos = cfg.Bind("Debug", "ShowSlotGizmos", false,
                "Draw translucent boxes over every slot's interact area (for tuning slot positions). Local only.");
            // When true, BuildSyncedRules sends "*" for every slot instead of the configured
            // rules.
            DebugAcceptAnyItem = cfg.Bind("Debug", "DebugAcceptAnyItem", false,
                "Host only. Every slot accepts any item. For testing the full sequence without the real parts.");
        }

        /// <summary>
        /// The slot rules as one string: "slotId=" followed by 1 or 0 (required) and the rules,
        /// one record per slot, joined with '|'.
        /// </summary>
        public string BuildSyncedRules()
        {
            // Builds one record per slot in DrillSlotDefinitions.All order, in the form id as an
            // integer, '=', a single required digit, then the rules with no separator. For
            // example, slot 2, required, rules "Big bolt,type:LungProp" gives "2=1Big
            // bolt,type:LungProp", and records are joined by '|'.
            var parts = new List<string>();
            foreach (var d in DrillSlotDefinitions.All)
            {
                // The '|' and '=' characters are stripped from the rules because they act as the
                // record and field separators. A rule containing them would otherwise split
                // wrongly. The debug override still keeps each slot's required flag.
                string rules = DebugAcceptAnyItem.Value ? "*" : SlotAcceptedItems[d.Id].Value.Replace("|", "").Replace("=", "");
                string required = SlotRequired[d.Id].Value ? "1" : "0";
                parts.Add($"{(int)d.Id}={required}{rules}");
            }
            return string.Join("|", parts);
        }
    }
}
