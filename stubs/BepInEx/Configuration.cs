// Stand-in for BepInEx configuration (BepInEx.Configuration): .cfg files with typed, bound entries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public string Section { get; }
    public string Key { get; }
    public ConfigDefinition(string section, string key)
    {
        Check(section, nameof(section)); Check(key, nameof(key));
        Section = section; Key = key;
    }
    static void Check(string text, string name)
    {
        if (text == null) throw new ArgumentNullException(name);
        if (text != text.Trim() || text.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
            throw new ArgumentException("Invalid characters or surrounding whitespace in config " + name + ": " + text, name);
    }
    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public static ConfigDescription Empty { get; } = new ConfigDescription("");
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? throw new ArgumentNullException(nameof(description));
        AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>();
    }
}

public abstract class AcceptableValueBase
{
    public Type ValueType { get; }
    protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }
    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
        Description = description ?? ConfigDescription.Empty;
        if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            throw new ArgumentException("AcceptableValues has a different type than the setting", nameof(description));
        DefaultValue = defaultValue;
    }
    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
    public void SetSerializedValue(string value)
    {
        try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
        catch (Exception e) { Logging.Logger.Write(Logging.LogLevel.Warning, "BepInEx", $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
    }
    protected T ClampValue<T>(T value)
    {
        var acceptable = Description.AcceptableValues;
        return acceptable == null ? value : (T)acceptable.Clamp(value);
    }
    protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    public void WriteDescription(TextWriter writer)
    {
        if (!string.IsNullOrEmpty(Description.Description))
            foreach (var line in Description.Description.Replace("\r", "").Split('\n')) writer.WriteLine("## " + line);
        writer.WriteLine("# Setting type: " + SettingType.Name);
        writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
        if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
        else if (SettingType.IsEnum)
        {
            writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            if (SettingType.IsDefined(typeof(FlagsAttribute), false)) writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
        }
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;
    public event EventHandler SettingChanged;
    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        configFile.SettingChanged += (sender, e) => { if (e.ChangedSetting == this) SettingChanged?.Invoke(sender, e); };
        value = ClampValue(defaultValue);
    }
    public T Value
    {
        get => value;
        set
        {
            value = ClampValue(value);
            if (Equals(this.value, value)) return;
            this.value = value;
            OnSettingChanged(this);
        }
    }
    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public ConfigEntryBase ChangedSetting { get; }
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
}

public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    private readonly object sync = new object();
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
    private readonly BepInPlugin owner;
    private bool disableSaving;
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public event EventHandler ConfigReloaded;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        if (configPath == null) throw new ArgumentNullException(nameof(configPath));
        ConfigFilePath = Path.GetFullPath(configPath);
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public int Count { get { lock (sync) return entries.Count; } }
    public ICollection<ConfigDefinition> Keys { get { lock (sync) return entries.Keys.ToList(); } }
    public bool ContainsKey(ConfigDefinition key) { lock (sync) return entries.ContainsKey(key); }
    public ConfigEntryBase this[ConfigDefinition key] { get { lock (sync) return entries[key]; } }
    public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { lock (sync) return entries.ToList().GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public bool Remove(ConfigDefinition key) { lock (sync) return entries.Remove(key); }
    public void Clear() { lock (sync) entries.Clear(); }

    public bool TryGetEntry<T>(ConfigDefinition definition, out ConfigEntry<T> entry)
    {
        lock (sync)
        {
            if (entries.TryGetValue(definition, out var found)) { entry = found as ConfigEntry<T>; return entry != null; }
            entry = null; return false;
        }
    }
    public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
        Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system. Supported types: " + string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(x => x.Name)));
        lock (sync)
        {
            if (entries.TryGetValue(configDefinition, out var existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException("The setting " + configDefinition + " is already bound with type " + existing.SettingType.Name);
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphans.TryGetValue(configDefinition, out var text))
            {
                orphans.Remove(configDefinition);
                bool saving = disableSaving; disableSaving = true;
                try { entry.SetSerializedValue(text); } finally { disableSaving = saving; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }
    }

    public void Reload()
    {
        lock (sync)
        {
            orphans.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                ConfigDefinition definition;
                try { definition = new ConfigDefinition(section, line.Substring(0, split).Trim()); } catch (ArgumentException) { continue; }
                var value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out var entry))
                {
                    bool saving = disableSaving; disableSaving = true;
                    try { entry.SetSerializedValue(value); } finally { disableSaving = saving; }
                }
                else orphans[definition] = value;
            }
        }
        ConfigReloaded?.Invoke(this, EventArgs.Empty);
    }

    public void Save()
    {
        lock (sync)
        {
            if (disableSaving) return;
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var writer = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
            if (owner != null)
            {
                writer.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                writer.WriteLine("## Plugin GUID: " + owner.GUID);
                writer.WriteLine();
            }
            var all = entries.Select(x => (x.Key, Entry: x.Value, Value: x.Value.GetSerializedValue()))
                .Concat(orphans.Select(x => (x.Key, Entry: (ConfigEntryBase)null, x.Value)));
            foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                writer.WriteLine("[" + group.Key + "]");
                foreach (var (definition, entry, value) in group)
                {
                    writer.WriteLine();
                    entry?.WriteDescription(writer);
                    writer.WriteLine(definition.Key + " = " + value);
                }
                writer.WriteLine();
            }
            File.WriteAllText(ConfigFilePath, writer.ToString(), new UTF8Encoding(false));
        }
    }

    internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
    {
        SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
        if (SaveOnConfigSet && !disableSaving) Save();
    }
}

public class TypeConverter
{
    public Func<object, Type, string> ConvertToString { get; set; }
    public Func<string, Type, object> ConvertToObject { get; set; }
}

public static class TomlTypeConverter
{
    /// <summary>
    /// Besides numbers and enums, this stub converts only string, bool and KeyboardShortcut, and
    /// converters cannot be added. BepInEx also converts Color, Vector2, Vector3, Vector4 and
    /// Quaternion, and offers AddConverter. Binding those types throws here but works in BepInEx.
    /// </summary>
    private static readonly Dictionary<Type, TypeConverter> converters = new Dictionary<Type, TypeConverter>
    {
        [typeof(string)] = new TypeConverter { ConvertToString = (o, t) => Escape((string)o), ConvertToObject = (s, t) => Unescape(s) },
        [typeof(bool)] = new TypeConverter { ConvertToString = (o, t) => ((bool)o).ToString().ToLowerInvariant(), ConvertToObject = (s, t) => bool.Parse(s) },
        [typeof(KeyboardShortcut)] = new TypeConverter { ConvertToString = (o, t) => ((KeyboardShortcut)o).Serialize(), ConvertToObject = (s, t) => KeyboardShortcut.Deserialize(s) },
    };
    private static readonly Type[] numbers = { typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) };
    private static readonly TypeConverter number = new TypeConverter
    {
        ConvertToString = (o, t) => ((IFormattable)o).ToString(null, CultureInfo.InvariantCulture),
        ConvertToObject = (s, t) => Convert.ChangeType(s, t, CultureInfo.InvariantCulture)
    };
    private static readonly TypeConverter enumeration = new TypeConverter
    {
        ConvertToString = (o, t) => o.ToString(),
        ConvertToObject = (s, t) => Enum.Parse(t, s, true)
    };

    public static TypeConverter GetConverter(Type valueType)
    {
        if (valueType == null) throw new ArgumentNullException(nameof(valueType));
        if (valueType.IsEnum) return enumeration;
        if (Array.IndexOf(numbers, valueType) >= 0) return number;
        return converters.TryGetValue(valueType, out var c) ? c : null;
    }
    public static bool CanConvert(Type type) => GetConverter(type) != null;
    public static IEnumerable<Type> GetSupportedTypes() => converters.Keys.Concat(numbers);
    public static string ConvertToString(object value, Type valueType) =>
        (GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType)).ConvertToString(value, valueType);
    public static object ConvertToValue(string value, Type valueType) =>
        (GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name)).ConvertToObject(value, valueType);
    public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

    private static string Escape(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length + 2);
        foreach (char c in text)
            sb.Append(c switch { '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", '"' => "\\\"", _ => c.ToString() });
        return sb.ToString();
    }
    private static string Unescape(string text)
    {
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"') text = text.Substring(1, text.Length - 2);
        if (text.IndexOf('\\') < 0) return text;
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
            char n = text[++i];
            sb.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n });
        }
        return sb.ToString();
    }
}
