/*
 * Runs each drill part at runtime on top of PhysicsProp. The server owns a charge percent from 0
 * to 100, and each change updates the vanilla Battery, swaps the cell submesh between lit and dark
 * materials, and refreshes the holder's control tips. Equipping applies the configured hold pose.
 * The charge is also saved and loaded for battery parts.
 */
using System.Linq;
using GameNetcodeStuff;
using TheDrill.Models;
using Unity.Netcode;
using UnityEngine;

namespace TheDrill.Items;

/// <summary>Runtime behaviour for one drill part: tool tips, item data and the charge-cell glow.</summary>
public class DrillPartItem : PhysicsProp
{
    /// <summary>The part's key (DrillPartSpec.Key), wired by the prefab builder.</summary>
    public string partKey;

    /// <summary>Index of the TankLight cells submesh in the part model, or -1.</summary>
    public int cellsSubmesh = -1;

    /// <summary>Charge percent, written by the server.</summary>
    public NetworkVariable<int> chargePercent = new NetworkVariable<int>(default,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// When this is zero or more it forces the glow, lit above 0.5 and dark otherwise. A negative
    /// value follows IsCharged.
    /// </summary>
    [System.NonSerialized] public float cellGlowOverride = -1f; // <0: automatic

    private Material[] _litMaterials;
    private Material[] _deadMaterials;
    private MeshRenderer _renderer;
    private bool _cellsLit;
    private bool _cellsApplied;

    public DrillPartSpec Spec => DrillPartSpec.All.FirstOrDefault(s => s.Key == partKey);
    public bool HasBattery => itemProperties != null && itemProperties.requiresBattery;
    public int Charge => chargePercent.Value;
    /// <summary>
    /// Charge of 95 or more counts as full and lights the cells.
    /// </summary>
    public bool IsCharged => Charge >= 95;

    public override void Start()
    {
        base.Start();
        _renderer = mainObjectRenderer;
        if (_renderer != null && cellsSubmesh >= 0)
        {
            // Captures the materials in place at Start as the lit set. The dark set is a copy with
            // only the cells slot replaced.
            _litMaterials = _renderer.sharedMaterials;
            _deadMaterials = (Material[])_litMaterials.Clone();
            if (cellsSubmesh < _deadMaterials.Length)
                _deadMaterials[cellsSubmesh] = MaterialLibrary.Get("color:0.03,0.03,0.025,0.5,0.85");
        }
        // Applies the charge already held, such as a loaded save, because no change event fires
        // for it.
        SyncBatteryFromCharge();
        ApplyCells();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Subscribes on spawn and unsubscribes on despawn, so a pooled or respawned part never
        // handles the event twice.
        chargePercent.OnValueChanged += OnChargeChanged;
    }

    public override void OnNetworkDespawn()
    {
        chargePercent.OnValueChanged -= OnChargeChanged;
        // If the local player still holds this part, clear its control tips.
        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
        if (localPlayer != null && (playerHeldBy == localPlayer || localPlayer.currentlyHeldObjectServer == this)
            && !isPocketed)
            HUDManager.Instance?.ClearControlTips();
        base.OnNetworkDespawn();
    }

    private void OnChargeChanged(int previous, int current)
    {
        SyncBatteryFromCharge();
        ApplyCells();
        // Refreshes the tips only for the local holder with the part in hand, because the tip text
        // depends on IsCharged.
        if (playerHeldBy != null && playerHeldBy == GameNetworkManager.Instance?.localPlayerController
            && playerHeldBy.currentlyHeldObjectServer == this && !isPocketed)
            SetControlTipsForItem();
    }

    public void ServerSetCharge(int percent)
    {
        // Clients return silently, because only the server may write the variable.
        if (!IsServer)
            return;
        chargePercent.Value = Mathf.Clamp(percent, 0, 100);
    }

    /// <summary>Keeps the vanilla Battery struct mirrored from the charge percent (no minutes drain).</summary>
    private void SyncBatteryFromCharge()
    {
        if (!HasBattery)
            return;
        float f = Charge / 100f;
        // A charge of 40 gives Battery(false, 0.4). A charge of 0 marks the battery as empty.
        insertedBattery = new Battery(f <= 0f, f);
    }

    public override void Update()
    {
        base.Update();
        // Polls each frame so that changes to cellGlowOverride take effect. ApplyCells returns at
        // once when nothing changed.
        if (HasBattery)
            ApplyCells();
    }

    private void ApplyCells()
    {
        if (_renderer == null || _litMaterials == null)
            return;
        bool lit = cellGlowOverride >= 0f ? cellGlowOverride > 0.5f : IsCharged;
        // _cellsApplied makes the first call always write materials, whatever state is cached.
        if (_cellsApplied && lit == _cellsLit)
            return;
        _cellsApplied = true;
        _cellsLit = lit;
        _renderer.sharedMaterials = lit ? _litMaterials : _deadMaterials;
    }

    /// <summary>
    /// Shows the part's control tips, then shrinks any rich-text tip line that overflows its box.
    /// </summary>
    public override void SetControlTipsForItem()
    {
        DrillPartSpec spec = Spec;
        HUDManager hud = HUDManager.Instance;
        if (hud == null || spec == null)
            return;
        string[] lines = spec.ControlTips(IsCharged);
        hud.ClearControlTips();
        hud.ChangeControlTipMultiple(lines, false, itemProperties);
        for (int i = 0; i < lines.Length && i < hud.controlTipLines.Length; i++)
        {
            TMPro.TextMeshProUGUI tip = hud.controlTipLines[i];
            if (tip == null || !tip.richText || string.IsNullOrEmpty(tip.text))
                continue;
            // Usable width is the rect's width minus the left and right margins.
            float width = tip.rectTransform.rect.width - tip.margin.x - tip.margin.z;
            if (width <= 0f)
                continue;
            float natural = tip.GetPreferredValues(tip.text, float.PositiveInfinity, float.PositiveInfinity).x;
            if (natural <= width)
                continue;
            // Scales to 98% of the ratio so the text fits with a little room. For example, a
            // 200-wide box and 250-wide text give floor(98 × 200 / 250) = 78%, and the result
            // never drops below 1%.
            int pct = Mathf.Max(1, Mathf.FloorToInt(98f * width / natural));
            // nobr stops the shrunken line from wrapping onto a second line.
            tip.text = $"<size={pct}%><nobr>{tip.text}</nobr></size>";
        }
    }

    /// <summary>Applies the configured hold pose before equipping.</summary>
    public override void EquipItem()
    {
        // Runs before base.EquipItem so the equip uses the new offsets. It writes to the shared
        // Item asset, so every instance of this part gets the same pose.
        ApplyHoldOverrides();
        base.EquipItem();
    }

    /// <summary>Presses the spec's hold pose into the held item's offsets; missing or malformed keys keep the spec's own pose.</summary>
    private void ApplyHoldOverrides()
    {
        DrillPartSpec spec = Spec;
        if (spec == null || Plugin.Cfg == null)
            return;
        itemProperties.positionOffset = ParseOr(
            Plugin.Cfg.HoldPositionOverride.TryGetValue(partKey, out var p) ? p.Value : null,
            spec.PositionOffset);
        itemProperties.rotationOffset = ParseOr(
            Plugin.Cfg.HoldRotationOverride.TryGetValue(partKey, out var r) ? r.Value : null,
            spec.RotationOffset);
    }

    private static Vector3 ParseOr(string s, Vector3 fallback)
    {
        // Accepts "x,y,z" with invariant-culture floats, such as "0.1,0.25,-0.05". A wrong count
        // of parts or any unparseable part returns the fallback.
        if (string.IsNullOrWhiteSpace(s))
            return fallback;
        string[] parts = s.Split(',');
        if (parts.Length != 3)
            return fallback;
        var c = System.Globalization.CultureInfo.InvariantCulture;
        return float.TryParse(parts[0], System.Globalization.NumberStyles.Float, c, out float x)
               && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, c, out float y)
               && float.TryParse(parts[2], System.Globalization.NumberStyles.Float, c, out float z)
            ? new Vector3(x, y, z)
            : fallback;
    }

    public override int GetItemDataToSave()
    {
        // Saves the charge percent from 0 to 100, or 0 for parts without a battery.
        return HasBattery ? Charge : 0;
    }

    public override void LoadItemSaveData(int saveData)
    {
        // Writes only on the server, or before spawn when no network owner exists yet. Values
        // outside 0..100 are clamped.
        if (HasBattery && (IsServer || !IsSpawned))
        {
            chargePercent.Value = Mathf.Clamp(saveData, 0, 100);
        }
    }
}
