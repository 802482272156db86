using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FenraTro;

// Whether players are near a settlement point and whether the ground there is loaded.
internal static class SettlementPresence
{
    // True when the local player or a ready peer's character stands within distance, measured on the ground plane.
    internal static bool Near(Vector3 point, float distance)
    {
        if (Player.m_localPlayer != null && Utils.DistanceXZ(Player.m_localPlayer.transform.position, point) <= distance) return true;
        if (ZNet.instance == null || ZDOMan.instance == null) return false;
        foreach (var peer in ZNet.instance.GetPeers())
        {
            ZDO character = peer.IsReady() ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            if (character != null && Utils.DistanceXZ(character.GetPosition(), point) <= distance) return true;
        }
        return false;
    }
    internal static bool Loaded(Vector3 point) => ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(point);
    // Every zone under the plot's rectangle, centre ± half sizes, is loaded.
    internal static bool PlotLoaded(Vector3 centre, float halfX, float halfZ) => new SurveyScene().Plot(centre, halfX, halfZ);
    internal static string LoadingAt(Vector3 centre, float halfX, float halfZ, string label)
    {
        string place = string.IsNullOrEmpty(label) ? "the site" : halfX > 0f || halfZ > 0f ? "the " + label + " plot" : label;
        return "Wait for the ground at " + place + " to finish loading. No materials were spent.";
    }
    // Samples the rectangle's corners and points at most 32 m apart between them, so every
    // 64 m zone the rectangle touches holds a sample.
    static IEnumerable<Vector3> Samples(Vector3 centre, float halfX, float halfZ)
    {
        for (float x = -halfX; ; x = Mathf.Min(x + 32f, halfX))
        {
            for (float z = -halfZ; ; z = Mathf.Min(z + 32f, halfZ)) { yield return centre + new Vector3(x, 0f, z); if (z >= halfZ) break; }
            if (x >= halfX) break;
        }
    }

    // One survey's view of the loaded zones: each zone is asked once and the answer reused for every candidate.
    public sealed class SurveyScene
    {
        readonly Dictionary<Vector2i, bool> zones = new();
        public bool Loaded(Vector3 point)
        {
            if (ZoneSystem.instance == null) return false;
            Vector2i zone = ZoneSystem.GetZone(point);
            if (!zones.TryGetValue(zone, out bool loaded)) zones[zone] = loaded = ZoneSystem.instance.IsZoneLoaded(point);
            return loaded;
        }
        public bool Plot(Vector3 centre, float halfX, float halfZ) => Samples(centre, halfX, halfZ).All(Loaded);
    }
}
