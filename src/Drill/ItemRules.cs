/*
 * One slot's accepted-item rules, parsed once from the comma-separated text of
 * Slot.*.AcceptedItems: '*' takes anything, 'type:ClassName' takes an item whose GrabbableObject
 * is that class or derives from it, anything else is an item name compared case-insensitively.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheDrill.Drill;

public sealed class ItemRules
{
    private readonly bool _any;
    private readonly List<string> _types = [];
    private readonly List<string> _names = [];

    public ItemRules(string rules)
    {
        foreach (string raw in (rules ?? string.Empty).Split(','))
        {
            string rule = raw.Trim();
            if (rule == "*") _any = true;
            else if (rule.StartsWith("type:", StringComparison.OrdinalIgnoreCase)) _types.Add(rule.Substring(5).Trim());
            else if (rule.Length > 0) _names.Add(rule);
        }
    }

    /// <summary>
    /// Tests an item; the class is read from <paramref name="instance"/> when given, else from the
    /// item's spawn prefab.
    /// </summary>
    public bool Matches(Item item, GrabbableObject? instance)
    {
        if (item == null) return false;
        if (_any) return true;
        if (_names.Exists(n => string.Equals(n, item.itemName?.Trim(), StringComparison.OrdinalIgnoreCase))) return true;

        GrabbableObject? grabbable = instance != null ? instance
            : item.spawnPrefab != null ? item.spawnPrefab.GetComponent<GrabbableObject>() : null;
        for (Type? type = grabbable?.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            if (_types.Exists(t => string.Equals(t, type.Name, StringComparison.OrdinalIgnoreCase))) return true;
        }

        return false;
    }
}
