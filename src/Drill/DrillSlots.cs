/*
 * The drill's part slots: their ids (which index the network lists and the save), the fixed
 * definition of each (default rules, where its mouth sits, how its part goes in) and the list that
 * every per-slot loop walks in id order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheDrill.Drill;

public enum DrillSlotId
{
    ApparatusFront,
    ApparatusRear,
    DataChip,
    Battery,
    PumpCable,
    PumpKey,
}

/// <summary>Waiting for parts, then ready, then the run; the order is compared with &gt;=.</summary>
public enum DrillPhase : byte
{
    Dormant,
    Armed,
    SpinningUp,
    Drilling,
    Finished,
}

/// <summary>The transform a slot's anchor hangs under: the stationary shell or the moving body.</summary>
public enum SlotSpace
{
    DrillRoot,
    Body,
}

/// <summary>How a filled slot shows its part: a copy of the part's model, or the mended pump cord.</summary>
public enum SlotFillVisual
{
    Part,
    RepairPumpCord,
}

public sealed class DrillSlotDefinition
{
    public DrillSlotId Id;
    public string DisplayName = string.Empty;
    public string DefaultAcceptedItems = string.Empty;
    public bool RequiredToArm = true;
    public bool Removable = true;
    /// <summary>Charge percent the inserted part must hold; 0 for slots that take no battery.</summary>
    public int MinBatteryCharge;
    public SlotSpace Space = SlotSpace.Body;
    public SlotFillVisual FillVisual = SlotFillVisual.Part;
    /// <summary>Mouth position in the space's local coordinates, and the direction out of it.</summary>
    public Vector3 Mouth;
    public Vector3 OutAxis;
    public Vector3 TriggerSize;
    /// <summary>How far (m) the part sits inside the mouth.</summary>
    public float InsertDepth;
    public bool TurnAfterInsert;
}

public static class DrillSlotDefinitions
{
    public static readonly IReadOnlyList<DrillSlotDefinition> All =
    [
        new() { Id = DrillSlotId.ApparatusFront, DisplayName = "Front apparatus", DefaultAcceptedItems = "type:LungProp",
            Mouth = new Vector3(0.9f, 0.6f, 1.5f), OutAxis = Vector3.right, TriggerSize = new Vector3(0.8f, 0.8f, 0.6f), InsertDepth = 0.3f },
        new() { Id = DrillSlotId.ApparatusRear, DisplayName = "Rear apparatus", DefaultAcceptedItems = "type:LungProp",
            Mouth = new Vector3(-0.9f, 0.6f, -1.5f), OutAxis = Vector3.left, TriggerSize = new Vector3(0.8f, 0.8f, 0.6f), InsertDepth = 0.3f },
        new() { Id = DrillSlotId.DataChip, DisplayName = "Data chip", DefaultAcceptedItems = "Data Chip",
            Mouth = new Vector3(0.3f, -0.3f, -4.15f), OutAxis = Vector3.back, TriggerSize = new Vector3(0.4f, 0.4f, 0.4f), InsertDepth = 0.05f },
        new() { Id = DrillSlotId.Battery, DisplayName = "Battery", DefaultAcceptedItems = "High-Voltage Battery", MinBatteryCharge = 95,
            Mouth = new Vector3(-0.5f, -0.3f, -4.15f), OutAxis = Vector3.back, TriggerSize = new Vector3(0.6f, 0.6f, 0.6f), InsertDepth = 0.25f },
        new() { Id = DrillSlotId.PumpCable, DisplayName = "Pump cable", DefaultAcceptedItems = "Hydraulic Line", Removable = false,
            Space = SlotSpace.DrillRoot, FillVisual = SlotFillVisual.RepairPumpCord,
            Mouth = new Vector3(1.5f, -2.5f, -5.5f), OutAxis = Vector3.back, TriggerSize = new Vector3(0.8f, 0.8f, 0.6f), InsertDepth = 0.1f },
        new() { Id = DrillSlotId.PumpKey, DisplayName = "Pump key", DefaultAcceptedItems = "type:KeyItem", Removable = false,
            Space = SlotSpace.DrillRoot, TurnAfterInsert = true,
            Mouth = new Vector3(1.8f, -2.0f, -5.5f), OutAxis = Vector3.back, TriggerSize = new Vector3(0.4f, 0.4f, 0.4f), InsertDepth = 0.05f },
    ];

    public static int Count => All.Count;

    public static DrillSlotDefinition Get(DrillSlotId id) => All[(int)id];
}

/// <summary>The evaluated motion at one moment: travel along the run, head spin and shake, each 0..1.</summary>
public struct DrillPose
{
    public float Travel01;
    public float Spin01;
    public float Shake01;
}
