/*
 * Holds a fixed catalogue of three part specs, each bundling spawn and hold pose, weight, value
 * range and HUD text for one salvage part. PartNames.Migrate walks All and each entry's
 * LegacyNames to map old names onto ItemName. ControlTips turns a spec into the two tip lines
 * shown while the part is carried.
 */
namespace TheDrill.Items;

using System;
using UnityEngine;

/// Catalogue entry: how each extraction item spawns, moves and reads on the
/// HUD.
public sealed class DrillPartSpec
{
    public string Key;
    public string ItemName;
    /// <summary>
    /// ControlTips uses this in the drop tip and falls back to ItemName when it is null, e.g. "Drop
    /// Hose : [G]" for the hydraulic line.
    /// </summary>
    public string ShortName;
    /// <summary>Old display names recognised when loading existing saves.</summary>
    public string[] LegacyNames = Array.Empty<string>();
    public string Description;
    /// <summary>
    /// Second ControlTips line; for a part with HasBattery it is replaced by "Humming softly." once
    /// charged.
    /// </summary>
    public string HeldHint;
    public string ModelFile;
    public string IconFile;
    public float Weight;
    /// <summary>
    /// Only the battery entry is two-handed; ChargerPrompt turns on twoHandedItemAllowed while such
    /// a part is held so it can still use the charger trigger.
    /// </summary>
    public bool TwoHanded;
    /// <summary>
    /// Only the battery entry sets this; ChargerInput and ChargerPrompt check it to decide whether
    /// a held part is handled at the charger.
    /// </summary>
    public bool HasBattery;
    public string HoldTemplate;
    public string GrabAnim;
    public Vector3 PositionOffset;
    public Vector3 RotationOffset;
    public Vector3 RestingRotation;
    public float VerticalOffset;
    /// <summary>
    /// Lower and upper value bounds; the battery has the highest range, 80 to 120.
    /// </summary>
    public int ValueMin;
    public int ValueMax;

    /// <summary>
    /// Migrate scans these entries in order, so if two entries shared a legacy name the first would
    /// win.
    /// </summary>
    public static readonly DrillPartSpec[] All =
    [
        new()
        {
            Key = "DataChip",
            ItemName = "Data Chip",
            ShortName = "Data Chip",
            LegacyNames = ["Drill Data Chip"],
            Description = "A Company data cartridge.",
            HeldHint = "Access cartridge.",
            ModelFile = "data_chip.tdm",
            IconFile = "data_chip.png",
            Weight = 1.02f,
            TwoHanded = false,
            HoldTemplate = "Old phone",
            GrabAnim = "",
            PositionOffset = new(0.11f, 0.15f, -0.04f),
            RotationOffset = new(145f, -4.2f, -462.81f),
            RestingRotation = new(-90f, 0f, -90f),
            VerticalOffset = 0.035f,
            ValueMin = 40,
            ValueMax = 70,
        },

        new()
        {
            Key = "Battery",
            ItemName = "High-Voltage Battery",
            ShortName = "Battery",
            LegacyNames = ["Drill Battery"],
            Description = "PROPRIETARY. DO NOT REPURPOSE.",
            HeldHint = "Needs a charge.",
            ModelFile = "battery.tdm",
            IconFile = "battery.png",
            Weight = 1.38f,
            TwoHanded = true,
            HasBattery = true,
            HoldTemplate = "Toilet paper (HoldLung)",
            GrabAnim = "HoldLung",
            PositionOffset = new(-0.09f, 0.37f, -0.22f),
            RotationOffset = new(-41.45f, -156.8f, 81.76f),
            RestingRotation = Vector3.zero,
            VerticalOffset = 0.08f,
            ValueMin = 80,
            ValueMax = 120,
        },

        new()
        {
            Key = "Cable",
            ItemName = "Hydraulic Line",
            ShortName = "Hose",
            LegacyNames = ["Drill Cable"],
            Description = "Coiled high-pressure hydraulic line with quick couplings.",
            HeldHint = "Quick couplings.",
            ModelFile = "cable.tdm",
            IconFile = "cable.png",
            Weight = 1.15f,
            TwoHanded = false,
            HoldTemplate = "Steering wheel",
            GrabAnim = "",
            PositionOffset = new(0f, 0.08f, -0.17f),
            RotationOffset = new(65.6f, 97.32f, -454.5f),
            RestingRotation = new(-90f, 0f, 0f),
            VerticalOffset = 0.08f,
            ValueMin = 30,
            ValueMax = 55,
        },
    ];

    /// <summary>Context tips for the carried item.</summary>
    internal string[] ControlTips(bool charged) => [
        $"Drop {ShortName ?? ItemName} : [G]",
        HasBattery && charged ? "Humming softly." : HeldHint,
    ];
}
