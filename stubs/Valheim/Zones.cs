// Stand-in for the game's world systems (ZoneSystem, Location, EnvMan, RandEventSystem, ClutterSystem): flat ground, all zones loaded.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public bool m_iconAlways;
        public float m_exteriorRadius = 10f;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public const float c_ZoneSize = 64f;
    private static ZoneSystem s_instance;
    public float m_waterLevel = 30f;
    // The height of the whole (flat) ground; the host may change it.
    public float m_groundHeight = 32f;
    // Zones listed here count as not loaded; every other zone is loaded.
    public readonly HashSet<Vector2i> m_unloadedZones = new HashSet<Vector2i>();
    public readonly Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    public static ZoneSystem instance => s_instance;

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2i zoneID) => !m_unloadedZones.Contains(zoneID);
    public bool IsZoneReadyForType(Vector2i zoneID, ZDO.ObjectType type) => IsZoneLoaded(zoneID);

    /// <summary>
    /// The point is ignored and the one flat height is returned, even for zones listed as unloaded;
    /// the game's ZoneSystem samples the terrain under the point.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => m_groundHeight;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        if (IsZoneLoaded(p)) return true;
        height = 0f;
        return false;
    }


    public void AddLocation(string prefabName, Vector3 position, bool placed = true)
    {
        var location = new ZoneLocation { m_prefabName = prefabName, m_iconAlways = true };
        m_locationInstances[GetZone(position)] = new LocationInstance { m_location = location, m_position = position, m_placed = placed };
    }

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (LocationInstance li in m_locationInstances.Values)
            if (li.m_location != null && li.m_location.m_prefabName == name) { pos = li.m_position; return true; }
        pos = Vector3.zero;
        return false;
    }
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);

    public bool IsInside(Vector3 point, float radius, bool buildCheck = false)
    {
        float range = m_exteriorRadius + (buildCheck ? 1f : 0f);
        return Utils.DistanceXZ(transform.position, point) < range + radius;
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
            if (location && location.m_noBuild && location.IsInside(point, 0f, true)) return true;
        return false;
    }
}

public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;
    public long m_dayLengthSec = 1200;

    public static EnvMan instance => s_instance;

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    private double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0.0;
    public int GetDay() => GetDay(Now);
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    // 0 is midnight, 0.5 noon; the game's days start in the morning (0.25).
    public float GetDayFraction() => (float)((Now / m_dayLengthSec + 0.25) % 1.0);
}

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public float m_duration = 60f;
    public float m_eventRange = 60f;
    public Vector3 m_pos;
    public float m_time;
    public bool m_active;
}

public class RandEventSystem : MonoBehaviour
{
    private static RandEventSystem s_instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    private RandomEvent m_randomEvent;

    public static RandEventSystem instance => s_instance;

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (ev != null) { ev.m_pos = pos; ev.m_active = true; ev.m_time = 0f; }
        if (m_randomEvent != null && m_randomEvent != ev) m_randomEvent.m_active = false;
        m_randomEvent = ev;
    }

    private void Update()
    {
        if (m_randomEvent == null) return;
        m_randomEvent.m_time += Time.deltaTime;
        if (m_randomEvent.m_time > m_randomEvent.m_duration) SetRandomEvent(null, Vector3.zero);
    }
}

public class ClutterSystem : MonoBehaviour
{
    private static ClutterSystem s_instance;
    public int m_grassResets;

    public static ClutterSystem instance => s_instance;

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    /// <summary>
    /// Only counts the call: centre and radius are ignored and no grass is touched, whereas the
    /// game's ClutterSystem rebuilds the grass patches within that radius.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) => m_grassResets++;
}
