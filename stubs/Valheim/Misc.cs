// Stand-in for the game's global helpers (Utils, StringExtensionMethods, ZLog) and small shared enums.
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: stable across runs and processes. Every string key of a ZDO,
    // every ZDOVars key and every prefab hash goes through this one function.
    public static int GetStableHashCode(this string str)
    {
        if (str == null) return 0;
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public static class Utils
{
    private static string s_saveDataPath;

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => Camera.main;

    public static string GetPrefabName(GameObject gameObject) => gameObject == null ? "" : GetPrefabName(gameObject.name);

    // A clone is named "Prefab(Clone)" and duplicates "Prefab (1)": the prefab name is the part before them.
    public static string GetPrefabName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut > 0 ? name.Substring(0, cut) : name;
    }

    // Null until the host or the pilot redirect sets it; without it, saves stay in memory.
    public static void SetSaveDataPath(string path) => s_saveDataPath = path;

    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) => s_saveDataPath;

    public static long GenerateUID() => System.Random.Shared.NextInt64(1, long.MaxValue);
}

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
    public static void LogError(object o) => Debug.LogError(o);
}

public enum RelationsManagerPermissionResult { Allow, Deny, Error }
