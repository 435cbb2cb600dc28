/*
 * Builds, registers and later finishes the drill-part scrap items and the sticky note.
 * CreateAndRegister runs first: it creates each part's Item and network prefab from its
 * DrillPartSpec and fills the static ByKey, ModelRenderers and _noteRenderer tables.
 * FinalizeAssets must run afterwards, once StartOfRound.allItemsList is loaded. It reads those
 * tables to apply the part materials, borrow sounds and icons from vanilla items, and copy the
 * vanilla sticky note's data onto the note. RollValue uses ByKey to give parts their own value
 * range, and the other items the vanilla roll.
 */
using System.Collections.Generic;
using System.Linq;
using LethalLib.Modules;
using TheDrill.Models;
using UnityEngine;

namespace TheDrill.Items;

/// <summary>Item, prefab and model construction for the water-drill parts.</summary>
internal static class DrillItems
{
    internal const int LayerProps = 6; // Props
    internal const int LayerScanNode = 22;
    /// <summary>
    /// Maps each DrillPartSpec.Key to its registered Item; it is empty until CreateAndRegister
    /// runs, so lookups before then find no part.
    /// </summary>
    public static readonly Dictionary<string, Item> ByKey = new();

    internal const float ScrapMultiplier = 0.4f; // RoundManager.scrapValueMultiplier we invert

    /// <summary>
    /// Set only at the end of a completed FinalizeAssets run, so a call that returns early because
    /// the item list is missing is retried on the next call.
    /// </summary>
    private static bool _assetsFinalized;
    /// <summary>
    /// Renderers created by BuildPrefab, kept so FinalizeAssets can assign materials once
    /// MaterialLibrary can supply them.
    /// </summary>
    private static readonly Dictionary<string, MeshRenderer> ModelRenderers = new();
    private static MeshRenderer _noteRenderer;

    /// <summary>Rolls a value: a drill part uses its own range, anything else the vanilla scrap roll.</summary>
    public static int RollValue(Item item)
    {
        // An item counts as a drill part only when it is the exact Item registered under a spec's
        // key.
        DrillPartSpec spec = DrillPartSpec.All.FirstOrDefault(s =>
            ByKey.TryGetValue(s.Key, out Item it) && it == item);
        // The int overload of Random.Range excludes its upper bound, so the +1 makes ValueMax
        // reachable: a range of 40..60 yields 40 through 60.
        if (spec != null)
            return Random.Range(spec.ValueMin, spec.ValueMax + 1);

        float mult = RoundManager.Instance != null ? RoundManager.Instance.scrapValueMultiplier : ScrapMultiplier;
        if (item == null || !item.isScrap)
            return 0;
        // Integer Random.Range again excludes maxValue, and the cast truncates: a roll of 103 at
        // multiplier 0.4 gives 41.2, which becomes 41.
        return (int)(Random.Range(item.minValue, item.maxValue) * mult);
    }

    public static void CreateAndRegister()
    {
        // Parts take consecutive ids from baseId and the note takes baseId + 10, so the ids stay
        // distinct only while there are at most ten specs.
        const int baseId = 7131000;
        int index = 0;
        foreach (DrillPartSpec spec in DrillPartSpec.All)
        {
            // The index increments after use, so the first spec gets baseId itself.
            Item item = BuildItem(spec, baseId + index++);
            ByKey[spec.Key] = item;
            LethalLib.Modules.Items.RegisterItem(item);
            Plugin.Debug($"Registered '{spec.ItemName}' for controlled acquisition.");
        }

        NoteItem = BuildNote(baseId + 10);
        LethalLib.Modules.Items.RegisterItem(NoteItem);
    }

    public static Item NoteItem { get; private set; }

    /// <summary>
    /// Builds the note Item and its prefab: a flat paper mesh, a trigger box, a 3D audio source and
    /// a HullNote. CopyStickyNote later overwrites most of these Item fields.
    /// </summary>
    private static Item BuildNote(int itemId)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = "TheDrill_ScribbledNote";
        item.itemId = itemId;
        item.itemName = "Sticky note";
        item.weight = 1f; // 1 = no carry weight
        item.canBeGrabbedBeforeGameStart = true;
        item.isScrap = false;
        item.itemSpawnsOnGround = false;
        item.canBeInspected = true;
        item.requiresBattery = false;
        item.toolTips = new[] { "Inspect : [Z]" };
        item.positionOffset = new Vector3(0.11f, 0.15f, -0.04f);
        item.rotationOffset = new Vector3(145.0f, -4.2f, -462.81f);
        item.restingRotation = new Vector3(-90.0f, 0f, 0f); // flat like vanilla papers
        item.verticalOffset = 0.02f;
        item.isConductiveMetal = false; // paper, not metal
        item.meshVariants = new Mesh[0];
        item.materialVariants = new Material[0];
        item.spawnPositionTypes = new List<ItemGroup>();
        // Inventory icon from the embedded chip artwork.
        var texture = EmbeddedAssets.Texture("Textures", "chip_note.png", false);
        if (texture != null)
        {
            item.itemIcon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 100f);
            // Keeps the runtime sprite from being freed by an unused-asset sweep while no object
            // references it.
            item.itemIcon.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        var prefab = NetworkPrefabs.CreateNetworkPrefab("TheDrill_ScribbledNote");
        prefab.layer = LayerProps;
        prefab.tag = "PhysicsProp";

        var model = new GameObject("Paper") { layer = LayerProps };
        model.transform.SetParent(prefab.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = Drill.ChipNote.BuildMesh();
        _noteRenderer = model.AddComponent<MeshRenderer>();

        var boxCollider = prefab.AddComponent<BoxCollider>();
        boxCollider.isTrigger = true;
        boxCollider.center = new Vector3(0f, 0f, 0.02f);
        boxCollider.size = new Vector3(0.34f, 0.34f, 0.07f);

        var source = prefab.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.maxDistance = 15f;

        var note = prefab.AddComponent<HullNote>();
        note.itemProperties = item;
        note.grabbable = true;
        note.grabbableToEnemies = false;
        // The same renderer is stored in _noteRenderer, and FinalizeAssets gives it its material
        // later.
        note.mainObjectRenderer = _noteRenderer;

        item.spawnPrefab = prefab;
        return item;
    }

    /// <summary>Item fields the prefab wires with its own assets; everything else comes from the donor.</summary>
    private static readonly HashSet<string> NoteOwnFields = new()
    {
        nameof(Item.itemId), nameof(Item.spawnPrefab), nameof(Item.spawnPositionTypes),
        nameof(Item.itemSpawnsOnGround), nameof(Item.meshVariants), nameof(Item.materialVariants),
    };

    /// <summary>
    /// Copies the vanilla sticky note's public fields onto the note by reflection (found by asset name,
    /// then by item name). Without it, the donor's sounds and a scrap icon are used.
    /// </summary>
    private static void CopyStickyNote(Item note, List<Item> all, Item donor)
    {
        // Tries three lookups in order: the loaded list by asset name, then every loaded Item by
        // asset name, then the list by display name compared case-insensitively. The note itself,
        // and anything sharing its prefab, is excluded, so the note is never its own donor.
        Item stickyNote =
            all.FirstOrDefault(it => it != null && it != note && it.name == "StickyNote")
            ?? Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(it => it != null && it != note && it.name == "StickyNote")
            ?? all.FirstOrDefault(it => it != null && it != note && it.spawnPrefab != note.spawnPrefab
                                        && string.Equals(it.itemName, "Sticky note", System.StringComparison.OrdinalIgnoreCase));
        if (stickyNote == null)
        {
            // Only the grab and pocket sounds come from the donor here. The note keeps its own
            // tooltip and offsets.
            Plugin.Log.LogWarning("Vanilla StickyNote item not found; the hull note keeps its fallback data.");
            if (donor != null)
            {
                note.grabSFX = donor.grabSFX;
                note.pocketSFX = donor.pocketSFX;
            }
            // Keeps the embedded chip icon when no scrap icon is found.
            note.itemIcon = ScrapIcon(all) ?? note.itemIcon;
            return;
        }

        int copied = 0;
        foreach (var field in typeof(Item).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            // Skips readonly fields, which cannot be set, and the fields the note's own prefab
            // owns.
            if (field.IsInitOnly || NoteOwnFields.Contains(field.Name))
                continue;
            object value = field.GetValue(stickyNote);
            // Tool tips are cloned so that later edits to the note's array do not change the
            // vanilla note. Every other reference value, such as sounds and the icon, is shared.
            if (value is string[] tips)
                value = (string[])tips.Clone();
            field.SetValue(note, value);
            copied++;
        }
        // The note's own asset binding never comes from the donor.
        note.itemSpawnsOnGround = false;
        // The copy can bring in a null icon from the donor, so it falls back to a scrap icon.
        if (note.itemIcon == null)
            note.itemIcon = ScrapIcon(all);
        Plugin.Debug($"Hull note copies {copied} fields of '{stickyNote.itemName}': "
                     + $"icon {(note.itemIcon != null ? note.itemIcon.name : "none")}, "
                     + $"tips [{string.Join(" | ", note.toolTips ?? new string[0])}], "
                     + $"grab {(note.grabSFX != null ? note.grabSFX.name : "none")}, "
                     + $"drop {(note.dropSFX != null ? note.dropSFX.name : "none")}.");
    }

    /// <summary>Scrap icon from the loaded content for the note fallback.</summary>
    private static Sprite ScrapIcon(List<Item> all)
    {
        // Returns null when no scrap item has an icon.
        var scraps = all.Where(it => it != null && it.isScrap && it.itemIcon != null).ToList();
        // Prefer an icon named as a scrap sprite, else the most common one.
        Sprite icon = scraps.Select(it => it.itemIcon)
            .FirstOrDefault(i => i.name.IndexOf("Scrap", System.StringComparison.OrdinalIgnoreCase) >= 0);
        // Counts identical sprite references, so the sprite that most scrap items share wins. Ties
        // go to the sprite met first.
        return icon ?? scraps.Select(it => it.itemIcon).GroupBy(i => i).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
    }

    private static Item BuildItem(DrillPartSpec spec, int itemId)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = "TheDrill_" + spec.Key;
        item.itemId = itemId;
        item.itemName = spec.ItemName;
        item.weight = spec.Weight;
        item.twoHanded = spec.TwoHanded;
        item.twoHandedAnimation = spec.TwoHanded;
        item.grabAnim = spec.GrabAnim;
        item.canBeGrabbedBeforeGameStart = true;
        item.isScrap = true;
        // Stores the range divided by ScrapMultiplier so the vanilla roll, times a 0.4 multiplier,
        // comes back to the spec range. For example, ValueMin 40 gives minValue 100, and 100 × 0.4
        // = 40.
        item.minValue = Mathf.RoundToInt(spec.ValueMin / ScrapMultiplier);
        item.maxValue = Mathf.RoundToInt(spec.ValueMax / ScrapMultiplier);
        item.requiresBattery = spec.HasBattery;
        // Battery parts get their charge from DrillPartItem's synced percent instead of from
        // usage.
        item.batteryUsage = 100000f;
        item.automaticallySetUsingPower = false;
        // Makes battery parts save their charge through GetItemDataToSave and LoadItemSaveData.
        item.saveItemVariable = spec.HasBattery;
        item.itemSpawnsOnGround = true;
        item.isConductiveMetal = true;
        item.toolTips = new[] { spec.HeldHint };
        item.positionOffset = spec.PositionOffset;
        item.rotationOffset = spec.RotationOffset;
        item.restingRotation = spec.RestingRotation;
        item.verticalOffset = spec.VerticalOffset;
        item.highestSalePercentage = 80;
        item.meshVariants = new Mesh[0];
        item.materialVariants = new Material[0];
        item.spawnPositionTypes = new List<ItemGroup>();
        item.itemIcon = EmbeddedAssets.Icon(spec.IconFile);

        item.spawnPrefab = BuildPrefab(spec, item);
        return item;
    }

    /// <summary>
    /// Creates the networked prefab: a model child, a padded trigger collider, an audio source, a
    /// scan node and the DrillPartItem, plus a BatteryGrip for battery parts.
    /// </summary>
    private static GameObject BuildPrefab(DrillPartSpec spec, Item item)
    {
        GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("TheDrill_" + spec.Key);
        prefab.layer = LayerProps;
        prefab.tag = "PhysicsProp";

        var tdm = TdmLoader.Load(spec.ModelFile);

        var model = new GameObject("Model") { layer = LayerProps };
        model.transform.SetParent(prefab.transform, false);
        var meshFilter = model.AddComponent<MeshFilter>();
        // A model that fails to load leaves the mesh empty, and the collider falls back to a 0.3 m
        // cube.
        meshFilter.sharedMesh = tdm != null ? tdm.Mesh : null;
        MeshRenderer rend = model.AddComponent<MeshRenderer>();
        // Materials are left unset here and assigned in FinalizeAssets.
        ModelRenderers[spec.Key] = rend;

        Bounds b = tdm != null ? tdm.Mesh.bounds : new Bounds(Vector3.zero, Vector3.one * 0.3f);
        var boxCollider = prefab.AddComponent<BoxCollider>();
        boxCollider.isTrigger = true;
        boxCollider.center = b.center;
        // Adds 0.02 per axis, about 1 cm on each side, so the trigger slightly encloses the mesh.
        boxCollider.size = b.size + Vector3.one * 0.02f;

        var source = prefab.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.maxDistance = 25f;

        var scanRoot = new GameObject("ScanNode") { layer = LayerScanNode };
        scanRoot.transform.SetParent(prefab.transform, false);
        // Centres the scan node on the model's bounds, not on the prefab's origin.
        scanRoot.transform.localPosition = b.center;
        var scanCollider = scanRoot.AddComponent<BoxCollider>();
        scanCollider.isTrigger = true;
        scanCollider.size = Vector3.one * 0.5f;
        var scan = scanRoot.AddComponent<ScanNodeProperties>();
        scan.headerText = spec.ItemName;
        scan.subText = "Value: ???";
        scan.maxRange = 13;
        scan.minRange = 1;
        scan.requiresLineOfSight = true;
        scan.creatureScanID = -1;
        scan.nodeType = 2; // scrap node

        var part = prefab.AddComponent<DrillPartItem>();
        part.partKey = spec.Key;
        // Finds the submesh whose material is named "TankLight". Its result is -1 when that name
        // is absent or the model is missing, and -1 turns off the cell glow swap in DrillPartItem.
        part.cellsSubmesh = tdm != null ? System.Array.IndexOf(tdm.MaterialNames, "TankLight") : -1;
        part.itemProperties = item;
        part.grabbable = true;
        part.grabbableToEnemies = true;
        part.mainObjectRenderer = rend;

        if (spec.HasBattery)
        {
            prefab.AddComponent<BatteryGrip>();
        }

        return prefab;
    }

    /// <summary>Run once the item list exists: applies part materials and borrows vanilla sounds and icons.</summary>
    public static void FinalizeAssets(StartOfRound startOfRound)
    {
        if (_assetsFinalized || startOfRound == null || startOfRound.allItemsList == null)
            return;

        foreach (DrillPartSpec spec in DrillPartSpec.All)
        {
            if (!ModelRenderers.TryGetValue(spec.Key, out MeshRenderer renderer) || renderer == null)
                continue;
            var tdm = TdmLoader.Load(spec.ModelFile);
            if (tdm != null)
                renderer.sharedMaterials = tdm.MaterialNames.Select(MaterialLibrary.Get).ToArray();
        }

        List<Item> all = startOfRound.allItemsList.itemsList;
        string donorName = Plugin.Cfg.SoundDonorItem.Value;

        // Uses the configured donor by display name. Otherwise it takes the first item that has a
        // drop sound, so a mistyped config name still gives the parts sounds.
        Item donor = all.FirstOrDefault(it => it != null
              && string.Equals(it.itemName, donorName, System.StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(it => it != null && it.dropSFX != null);
        // Two-handed parts borrow from the large axle so their sounds suit a heavy carry. Without
        // the axle they fall back to the general donor.
        Item axle = all.FirstOrDefault(it => it != null && it.itemName == "Large axle") ?? donor;

        foreach (DrillPartSpec spec in DrillPartSpec.All)
        {
            if (!ByKey.TryGetValue(spec.Key, out Item item))
                continue;
            Item source = spec.TwoHanded ? axle : donor;
            if (source == null)
                continue;
            // Fills only the sounds that are still empty, so any sound already set is kept.
            item.grabSFX = item.grabSFX != null ? item.grabSFX : source.grabSFX;
            item.dropSFX = item.dropSFX != null ? item.dropSFX : source.dropSFX;
            item.pocketSFX = item.pocketSFX != null ? item.pocketSFX : source.pocketSFX;
            if (item.itemIcon == null)
                item.itemIcon = source.itemIcon;
        }

        // The note's chip artwork material.
        if (_noteRenderer != null)
            _noteRenderer.sharedMaterial = MaterialLibrary.Get("decal:chip_note");
        // Runs after donor is resolved, because the note's fallback path uses the donor's sounds.
        if (NoteItem != null)
            CopyStickyNote(NoteItem, all, donor);

        _assetsFinalized = true;
        Plugin.Debug("Part models finalized.");
    }
}
