/*
 * Rewrites item names from older saves to current ones. Migrate compares a trimmed,
 * case-insensitive name with the old note name and then with every LegacyNames entry in
 * DrillPartSpec.All. MigrateRules applies Migrate to each entry of a comma-separated list.
 */
namespace TheDrill.Items;

using System;

/// <summary>Maps item names from older saves and rule lists onto the current names.</summary>
internal static class PartNames
{
    internal const string NoteName = "Sticky note";
    private const string LegacyNoteName = "Scribbled Note";

    internal static string Migrate(string name)
    {
        // Null and empty input come back as given.
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }

        if (string.Equals(name.Trim(), LegacyNoteName, StringComparison.OrdinalIgnoreCase))
        {
            return NoteName;
        }

        foreach (var spec in DrillPartSpec.All)
        {
            foreach (var legacy in spec.LegacyNames)
            {
                if (string.Equals(name.Trim(), legacy, StringComparison.OrdinalIgnoreCase))
                {
                    return spec.ItemName;
                }
            }
        }

        // Unmatched names are returned untouched and untrimmed, e.g. " Shovel " stays " Shovel ".
        return name;
    }

    /// <summary>Migrates every entry of a comma-separated list, keeping its spacing.</summary>
    internal static string MigrateRules(string rules)
    {
        if (string.IsNullOrEmpty(rules))
        {
            return rules;
        }

        // StringSplitOptions.None keeps empty entries, so the join puts every comma back.
        string[] entries = rules.Split(',', StringSplitOptions.None);
        for (int i = 0; i < entries.Length; i++)
        {
            string trimmed = entries[i].Trim();
            string migrated = Migrate(trimmed);
            if (migrated != trimmed)
            {
                // Replacing only the trimmed text keeps the surrounding spaces, e.g. " Drill
                // Cable" becomes " Hydraulic Line".
                entries[i] = entries[i].Replace(trimmed, migrated);
            }
        }

        return string.Join(",", entries);
    }
}
