/*
 * Unit tests for the mod's rule logic: item-matching rule strings, reasons for refusing a chip
 * order, when part scrap is due, renaming of old part names, drill clearance geometry, loading of
 * .tdm models and item-name hashing. Each test calls static helpers or small rule objects directly
 * with literal inputs, so no game session is needed.
 */
using TheDrill.Drill;
using TheDrill.Items;
using UnityEngine;
using Xunit;

namespace TheDrill.Tests;

public class RuleTests
{
    /// <summary>
    /// Builds a bare Item whose spawn prefab carries a component of type T, so that "type:" rules
    /// can match on the prefab's component and its base classes. CreateInstance is used because
    /// Unity ScriptableObjects are not meant to be made with new.
    /// </summary>
    private static Item ItemWith<T>(string name) where T : GrabbableObject
    {
        GameObject prefab = new GameObject(name);
        prefab.AddComponent<T>();
        Item item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name;
        item.spawnPrefab = prefab;
        return item;
    }

    [Fact]
    public void ItemRulesMatchNameTypeBaseTypeAndAny()
    {
        Item apparatus = ItemWith<LungProp>("Apparatus");
        Item bolt = ItemWith<PhysicsProp>("Big bolt");
        Assert.True(new ItemRules("type:LungProp").Matches(apparatus, null));
        Assert.True(new ItemRules("type:GrabbableObject").Matches(bolt, null));
        // Entries are comma-separated, and the name entry still matches despite its outer spaces
        // and different letter case.
        Assert.True(new ItemRules(" big BOLT ,Data Chip").Matches(bolt, null));
        Assert.False(new ItemRules("Data Chip,type:LungProp").Matches(bolt, null));
        Assert.True(new ItemRules("*").Matches(bolt, null));
        // "*" matches any item, but an empty rule string matches none.
        Assert.False(new ItemRules("").Matches(bolt, null));
    }

    [Fact]
    public void ChipOrderRejectsInOrder()
    {
        // A null result means the order is accepted; any other result is the text of the refusal.
        Assert.Null(AcquisitionRules.Reject(ChipOrder.Available, 500, 0, false));
        Assert.StartsWith("One per crew", AcquisitionRules.Reject(ChipOrder.Queued, 500, 0, false));
        Assert.StartsWith("The delivery is full", AcquisitionRules.Reject(ChipOrder.Available, 500, 12, false));
        // A second argument of 10 and a true last flag each cause a refusal, and the test expects
        // the two refusal messages to differ.
        Assert.NotEqual(AcquisitionRules.Reject(ChipOrder.Available, 10, 0, false), AcquisitionRules.Reject(ChipOrder.Available, 500, 0, true));
    }

    [Fact]
    public void PartScrapIsDueOnlyOnItsMoonsAfterItsQuotas()
    {
        Assert.True(AcquisitionRules.Cable("S+", 2, false));
        Assert.False(AcquisitionRules.Cable("B", 5, false));
        Assert.False(AcquisitionRules.Cable("A", 1, false));
        Assert.False(AcquisitionRules.Cable("A", 2, true));
        Assert.True(AcquisitionRules.Battery("TitanLevel", null, 3, 3, false));
        // The second string may name the moon alone, with leading spaces, and still count.
        Assert.True(AcquisitionRules.Battery(null, " 8 Titan", 2, 2, false));
        Assert.False(AcquisitionRules.Battery("TitanLevel", "8 Titan", 2, 3, false));
        Assert.False(AcquisitionRules.Battery("TitanLevel", "8 Titan", 4, 4, false));
        Assert.False(AcquisitionRules.Battery("RendLevel", "85 Rend", 3, 2, false));
    }

    [Fact]
    public void PartNamesMigrateOldNamesAndKeepTheRest()
    {
        Assert.Equal("Data Chip", PartNames.Migrate(" drill data chip "));
        Assert.Equal(PartNames.NoteName, PartNames.Migrate("Scribbled Note"));
        // An unknown name is returned unchanged, spaces included.
        Assert.Equal(" Shovel ", PartNames.Migrate(" Shovel "));
        // Only the old name inside the list is replaced; the other entries, the spacing and the
        // trailing comma stay as they were.
        Assert.Equal("type:LungProp, High-Voltage Battery,", PartNames.MigrateRules("type:LungProp, Drill Battery,"));
    }

    [Fact]
    public void ClearancePushesOnlyAColumnInReach()
    {
        Assert.Equal(0.89f, DrillClearance.ForwardOverlap(0.5f, 0f, 1.8f, 5f, 0.4f, 0.05f), 3);
        // When the last argument is zero, the overlap is zero.
        Assert.Equal(0f, DrillClearance.ForwardOverlap(0.5f, 0f, 1.8f, 5f, 0.4f, 0f));
        Assert.Equal(0f, DrillClearance.ForwardOverlap(0.5f, 1.6f, 3f, 1f, 0.4f, 0.05f));
        // A negative fourth argument also gives zero overlap.
        Assert.Equal(0f, DrillClearance.ForwardOverlap(0.5f, 0f, 1.8f, -0.1f, 0.4f, 0.05f));
        Assert.Equal(0f, DrillClearance.ForwardOverlap(2.5f, 0f, 1.8f, 1f, 0.4f, 0.05f));
        Assert.Equal(3.2f + 0.4f + 0.12f + 0.05f - 1f, DrillClearance.ForwardOverlap(2.2f, 0f, 1.8f, 1f, 0.4f, 0.05f), 3);
        Assert.Equal(1.97f, DrillClearance.SideDistance(0.5f, 0.4f, 1), 3);
        // The third argument picks the side, and the two sides give distances of different sizes.
        Assert.Equal(-2.97f, DrillClearance.SideDistance(0.5f, 0.4f, -1), 3);
    }

    [Fact]
    public void TdmBlocksBecomeSubmeshesWithTheirMaterials()
    {
        // The path is relative, so the file must be in the test run's working directory.
        TheDrill.Models.TdmLoader.TdmModel model = TheDrill.Models.TdmLoader.Load("battery.tdm");
        Assert.Equal(["color:0.5,0.5,0.5", "TankLight"], model.MaterialNames);
        Assert.Equal(6, model.Mesh.vertices.Length);
        // Submesh 1 uses indices 3 to 5, so the second block's vertices come after the first
        // block's three.
        Assert.Equal([3, 4, 5], model.Mesh.GetTriangles(1));
    }

    [Fact]
    public void ItemHashIgnoresCaseAndKeepsZeroForNoItem()
    {
        Assert.Equal(TheDrill.Networking.ItemLookup.Hash("Data Chip"), TheDrill.Networking.ItemLookup.Hash("DATA CHIP"));
        Assert.NotEqual(TheDrill.Networking.ItemLookup.Hash("Data Chip"), TheDrill.Networking.ItemLookup.Hash("Key"));
        Assert.Equal(0, TheDrill.Networking.ItemLookup.Hash(""));
        // The test expects zero to stand for no item, so a lookup of hash 0 finds nothing.
        Assert.Null(TheDrill.Networking.ItemLookup.Find(0));
    }
}
