// Stand-in for the BepInEx loader's plug-in attributes (BepInEx is not served by a registry here).
using System;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version)
    {
        GUID = guid;
        Name = name;
    }

    public string GUID { get; }
    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInProcess : Attribute
{
    public BepInProcess(string processName)
    {
    }
}
