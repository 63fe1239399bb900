// Stand-in for BepInEx.Logging's ManualLogSource: writes each line to the console with its level and source.
using System;

namespace BepInEx.Logging;

public sealed class ManualLogSource
{
    private readonly string _source;

    public ManualLogSource(string sourceName)
    {
        _source = sourceName;
    }

    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);
    public void LogDebug(object data) => Write("Debug", data);

    private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_source}] {data}");
}
