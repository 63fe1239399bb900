// Stand-in for BepInEx.Configuration: a small working config file. Bind takes the value already in the .cfg file
// (bool, float and enum, invariant culture; a value that does not parse keeps the default), holds it to its
// acceptable range, and writes the file with every entry, its section and its description when the file lacks one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly string _path;
    private readonly Dictionary<(string Section, string Key), string> _values = new();
    private readonly Dictionary<(string Section, string Key), string> _comments = new();

    public ConfigFile(string path)
    {
        _path = path;
        if (!File.Exists(path))
        {
            return;
        }

        var section = string.Empty;
        foreach (var line in File.ReadAllLines(path).Select(line => line.Trim()))
        {
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line[1..^1];
            }
            else if (!line.StartsWith("#") && line.IndexOf('=') is var equals and > 0)
            {
                _values[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// Unlike BepInEx, which hands back the entry already bound for the same section and key, this
    /// stub makes a new entry on every call.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        var entry = new ConfigEntry<T>(defaultValue, description.AcceptableValues);
        var inFile = _values.TryGetValue((section, key), out var text);
        if (inFile)
        {
            try
            {
                entry.Value = (T)(typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text!, true)
                    : Convert.ChangeType(text!, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException)
            {
                // The default stays.
            }
        }

        _values[(section, key)] = Text(entry.Value!);
        _comments[(section, key)] = string.Concat(description.Description.Split('\n').Select(line => $"## {line}\n")) +
                                    $"# Default value: {Text(defaultValue!)}\n" +
                                    (description.AcceptableValues != null ? $"# {description.AcceptableValues}\n" : string.Empty);
        if (!inFile)
        {
            Save();
        }

        return entry;
    }

    internal static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture)!;

    private void Save()
    {
        var file = new StringBuilder();
        foreach (var section in _values.GroupBy(pair => pair.Key.Section))
        {
            file.Append($"[{section.Key}]\n\n");
            foreach (var (key, value) in section)
            {
                file.Append(_comments.GetValueOrDefault(key)).Append($"{key.Key} = {value}\n\n");
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, file.ToString());
    }
}

public sealed class ConfigEntry<T>
{
    private readonly AcceptableValueBase? _acceptable;
    private T _value = default!;

    internal ConfigEntry(T defaultValue, AcceptableValueBase? acceptable)
    {
        _acceptable = acceptable;
        Value = defaultValue;
    }

    /// <summary>
    /// Setting Value here only holds it to range; in BepInEx the setter also raises SettingChanged
    /// and, by default, saves the file.
    /// </summary>
    public T Value
    {
        get => _value;
        set => _value = _acceptable == null ? value : (T)_acceptable.Clamp(value!);
    }
}

public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase? AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    internal abstract object Clamp(object value);
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    private readonly T _min;
    private readonly T _max;

    public AcceptableValueRange(T minValue, T maxValue)
    {
        _min = minValue;
        _max = maxValue;
    }

    internal override object Clamp(object value) =>
        _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;

    public override string ToString() =>
        $"Acceptable value range: From {ConfigFile.Text(_min)} to {ConfigFile.Text(_max)}";
}
