// Stand-in for Jotunn.Configs: item, piece and requirement settings applied to cloned game prefabs.
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs;

public class RequirementConfig
{
    public string Item { get; set; }
    public int Amount { get; set; } = 1;
    public int AmountPerLevel { get; set; }
    public bool Recover { get; set; }
    public RequirementConfig() { }
    public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
    {
        Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
    }
    public bool IsValid() => !string.IsNullOrEmpty(Item) && (Amount > 0 || AmountPerLevel > 0);
    // Resolves the item by prefab name; null when the item prefab is not known (yet).
    public Piece.Requirement GetRequirement()
    {
        // In this stub, the item is looked up when the requirement is built, so a prefab that is
        // not registered yet gives null. Jotunn instead returns a mock reference to the item,
        // which is swapped for the real prefab when references are fixed.
        var drop = PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
        if (drop == null) return null;
        return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
    }
    internal static Piece.Requirement[] Resolve(RequirementConfig[] configs, string owner)
    {
        var result = (configs ?? Array.Empty<RequirementConfig>()).Where(r => r != null && r.IsValid()).Select(r =>
        {
            var req = r.GetRequirement();
            if (req == null) Logger.LogWarning("Requirement item " + r.Item + " of " + owner + " not found");
            return req;
        }).ToArray();
        return result.Any(r => r == null) ? null : result;
    }
}

public class PieceConfig
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string PieceTable { get; set; } = "";
    public string Category { get; set; } = "";
    public string CraftingStation { get; set; } = "";
    public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

    // Writes the settings onto the piece; false when a requirement or station can't be resolved yet.
    public bool Apply(GameObject prefab)
    {
        var piece = prefab.GetComponent<Piece>();
        if (piece == null) { Logger.LogError("Prefab " + prefab.name + " has no Piece component"); return false; }
        if (!string.IsNullOrEmpty(Name)) piece.m_name = Name;
        if (!string.IsNullOrEmpty(Description)) piece.m_description = Description;
        if (!string.IsNullOrEmpty(Category) && Enum.TryParse(Category, true, out Piece.PieceCategory category)) piece.m_category = category;
        bool complete = true;
        if (!string.IsNullOrEmpty(CraftingStation))
        {
            var station = PrefabManager.Instance.GetPrefab(CraftingStation)?.GetComponent<CraftingStation>();
            if (station == null) complete = false;
            piece.m_craftingStation = station;
        }
        var requirements = RequirementConfig.Resolve(Requirements, prefab.name);
        if (requirements != null) piece.m_resources = requirements; else complete = false;
        return complete;
    }
}

public class ItemConfig
{
    public string Name { get; set; }
    public string Description { get; set; }
    public bool Enabled { get; set; } = true;
    public int Amount { get; set; } = 1;
    public string CraftingStation { get; set; } = "";
    public int MinStationLevel { get; set; } = 1;
    public Sprite[] Icons { get; set; }
    public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

    public void Apply(GameObject prefab)
    {
        var shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        if (shared == null) { Logger.LogError("Prefab " + prefab.name + " has no ItemDrop component"); return; }
        if (!string.IsNullOrEmpty(Name)) shared.m_name = Name;
        if (!string.IsNullOrEmpty(Description)) shared.m_description = Description;
        if (Icons != null && Icons.Length > 0) shared.m_icons = Icons;
    }
    // A recipe exists only when the item has requirements; references resolve when it is registered.
    public Recipe GetRecipe(ItemDrop item)
    {
        if (Requirements == null || Requirements.Length == 0) return null;
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item; recipe.m_amount = Amount; recipe.m_enabled = Enabled; recipe.m_minStationLevel = MinStationLevel;
        recipe.m_craftingStation = string.IsNullOrEmpty(CraftingStation) ? null : PrefabManager.Instance.GetPrefab(CraftingStation)?.GetComponent<CraftingStation>();
        recipe.m_resources = RequirementConfig.Resolve(Requirements, item.name) ?? Array.Empty<Piece.Requirement>();
        return recipe;
    }
}
