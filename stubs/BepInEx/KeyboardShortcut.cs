// Stand-in for BepInEx's KeyboardShortcut config value: a main key plus modifier keys, parsed from "F8 + LeftControl".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
    private readonly KeyCode[] allKeys;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        if (mainKey == KeyCode.None && modifiers != null && modifiers.Any()) throw new ArgumentException("Can't set modifiers without a main key");
        allKeys = new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => (int)k)).ToArray();
    }
    private KeyboardShortcut(KeyCode[] keys) { allKeys = keys; }

    public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;
    public IEnumerable<KeyCode> Modifiers => (allKeys ?? Array.Empty<KeyCode>()).Skip(1);

    public static KeyboardShortcut Deserialize(string str)
    {
        try
        {
            var keys = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
        catch (Exception e)
        {
            Logging.Logger.Write(Logging.LogLevel.Error, "BepInEx", "Failed to read keybind from settings: " + e.Message);
            return Empty;
        }
    }
    public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", allKeys.Select(k => k.ToString()));

    // True on the frame the main key goes down while every modifier is held.
    public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
    /// <summary>
    /// This stub checks only that the modifiers are held. BepInEx's shortcut also fails to fire
    /// while some other key is held.
    /// </summary>
    private bool ModifiersHeld() => Modifiers.All(k => Input.GetKey(k));

    public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
    public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
    public override int GetHashCode() => MainKey == KeyCode.None ? 0 : allKeys.Aggregate(17, (h, k) => h * 31 + (int)k);
    public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", allKeys.Select(k => k.ToString()));
}
