// Stand-in for BepInEx.Unity.IL2CPP's BasePlugin: its constructor does what the loader does for a plug-in,
// naming Log after the plug-in and opening Config at BepInEx/config/<GUID>.cfg under the current directory.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    protected BasePlugin()
    {
        var info = GetType().GetCustomAttribute<BepInPlugin>()!;
        Log = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
    }

    public ManualLogSource Log { get; }
    public ConfigFile Config { get; }

    public abstract void Load();

    /// <summary>Registers T with the interop runtime and puts a new T on the engine, created as IL2CPP creates it.</summary>
    public T AddComponent<T>() where T : Il2CppObjectBase
    {
        ClassInjector.RegisterTypeInIl2Cpp<T>();
        return (T)Activator.CreateInstance(typeof(T), IntPtr.Zero)!;
    }
}
