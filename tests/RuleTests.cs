using TheDrill.Drill;
using TheDrill.Items;
using UnityEngine;
using Xunit;

namespace TheDrill.Tests;

public class RuleTests
{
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
        Assert.True(new ItemRules(" big BOLT ,Data Chip").Matches(bolt, null));
        Assert.False(new ItemRules("Data Chip,type:LungProp").Matches(bolt, null));
        Assert.True(new ItemRules("*").Matches(bolt, null));
        Assert.False(new ItemRules("").Matches(bolt, null));
    }

    [Fact]
    public void ChipOrderRejectsInOrder()
    {
        Assert.Null(AcquisitionRules.Reject(ChipOrder.Available, 500, 0, false));
        Assert.StartsWith("One per crew", AcquisitionRules.Reject(ChipOrder.Queued, 500, 0, false));
        Assert.StartsWith("The delivery is full", AcquisitionRules.Reject(ChipOrder.Available, 500, 12, false));
        Assert.NotEqual(AcquisitionRules.Reject(ChipOrder.Available, 10, 0, false), AcquisitionRules.Reject(ChipOrder.Available, 500, 0, true));
    }

    [Fact]
    public void PartNamesMigrateOldNamesAndKeepTheRest()
    {
        Assert.Equal("Data Chip", PartNames.Migrate(" drill data chip "));
        Assert.Equal(PartNames.NoteName, PartNames.Migrate("Scribbled Note"));
        Assert.Equal(" Shovel ", PartNames.Migrate(" Shovel "));
        Assert.Equal("type:LungProp, High-Voltage Battery,", PartNames.MigrateRules("type:LungProp, Drill Battery,"));
    }
}
