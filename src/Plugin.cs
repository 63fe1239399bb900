/*
 * Registers a BepInEx IL2CPP plugin for GTFO.exe. On load it publishes itself and its
 * configuration through static properties, attaches the component that edits thermal-sight
 * materials, and logs the chosen settings.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace GTFOThermalRestore;

[BepInPlugin(Guid, Name, Version)]
[BepInProcess("GTFO.exe")]
public sealed class Plugin : BasePlugin
{
    public const string Guid = "com.gtfo.thermalrestore";
    public const string Name = "GTFO Thermal Restore";
    public const string Version = "1.0.0";

    internal static Plugin Instance { get; private set; }
    internal static PluginConfig Settings { get; private set; }

    public override void Load()
    {
        Instance = this;
        // The component's Update reads Plugin.Instance and Plugin.Settings, so both are assigned
        // before AddComponent.
        Settings = new PluginConfig(Config);

        AddComponent<ThermalRestoreBehaviour>();

        Log.LogInfo($"{Name} {Version} loaded.");
        Log.LogInfo($"Mode={Settings.Mode.Value}; OnlyWhenAiming={Settings.OnlyWhenAiming.Value}; " +
                    $"DiagnosticLogging={Settings.DiagnosticLogging.Value}");
        Log.LogInfo("Target shader: Unlit/HolographicSight_Thermal; properties: _FogFalloff, _HeatFalloff");
    }
}
