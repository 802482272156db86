using UnityEngine;

namespace FenraTro;

// Runtime owner on the VisEquipment object. When destroyed it disposes the
// underlayer, restoring the native mesh/material/renderer state.
internal sealed class EddaWardrobeMarker : VisualInstances<EddaWardrobeMarker>
{
    internal Transform Visual;
    internal SkinnedMeshRenderer Body;
    internal BoundGarment[] Garments;
    internal EddaUnderlayer Underlayer;

    /// <summary>
    /// Bit i shows garment i; bits 0 or 1 apply the underlayer. Layers 0b100 shows garment 2 alone
    /// and restores the body.
    /// </summary>
    internal void SetLayers(int layers)
    {
        if (Garments == null)
        {
            return;
        }
        for (int i = 0; i < Garments.Length; i++)
        {
            Garments[i].gameObject.SetActive((layers & (1 << i)) != 0);
        }
        if ((layers & 0b11) != 0)
        {
            Underlayer?.Apply();
        }
        else
        {
            Underlayer?.Restore();
        }
    }

    private void OnDestroy() => Underlayer?.Dispose();
}
