using System.Collections.Generic;
using UnityEngine;

namespace FenraTro;

// Icons made for the settlement's own pieces, by piece id; the plugin drops them when it unloads.
internal static class SettlementPieceIcons
{
    internal static readonly Dictionary<string, Sprite> Icons = new();
    internal static void Reset() { foreach (var icon in Icons.Values) if (icon) Object.Destroy(icon); Icons.Clear(); }
}
