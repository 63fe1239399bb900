/*
 * Binds the plugin's settings to the BepInEx config file and turns the current mode plus a weapon
 * kind into a pair of falloff floats. Three general switches sit in the General section. Each
 * non-vanilla mode owns three sections, one per weapon kind, and each section holds FogFalloff and
 * HeatFalloff entries limited to 0..1. TryGetValues reads the entries' current values at every
 * call rather than caching them. Select picks the per-kind section and falls back to the Generic
 * one.
 */
using BepInEx.Configuration;

namespace GTFOThermalRestore;

/// <summary>
/// Vanilla makes TryGetValues return false so materials are left alone; the other three modes
/// choose which set of sections supplies the values.
/// </summary>
public enum ThermalMode
{
    Vanilla = 0,
    Restored = 1,
    Enhanced = 2,
    Custom = 3
}

/// <summary>
/// ThermalRestoreBehaviour.Classify picks one per material; any value other than PDW or
/// PrecisionRifle, Generic included, reads the Generic section.
/// </summary>
public enum WeaponKind
{
    Generic = 0,
    PDW = 1,
    PrecisionRifle = 2
}

/// <summary>
/// The two floats written to the shader's _FogFalloff and _HeatFalloff properties; default (both 0)
/// is only handed out together with a false return.
/// </summary>
public readonly record struct ThermalValues(float FogFalloff, float HeatFalloff);

public sealed class PluginConfig
{
    public ConfigEntry<ThermalMode> Mode { get; }
    public ConfigEntry<bool> OnlyWhenAiming { get; }
    public ConfigEntry<bool> DiagnosticLogging { get; }

    /// <summary>
    /// One section per non-vanilla mode and weapon kind. Restored and Custom default to 0.10/0.01,
    /// while Enhanced defaults to 0.02/0.002.
    /// </summary>
    private readonly SectionValues _restoredPdw;
    private readonly SectionValues _restoredPr;
    private readonly SectionValues _restoredGeneric;

    private readonly SectionValues _enhancedPdw;
    private readonly SectionValues _enhancedPr;
    private readonly SectionValues _enhancedGeneric;

    private readonly SectionValues _customPdw;
    private readonly SectionValues _customPr;
    private readonly SectionValues _customGeneric;

    /// <summary>
    /// Binds one section's two keys, each with an AcceptableValueRange of 0 to 1 that BepInEx uses
    /// to clamp values outside that range.
    /// </summary>
    private sealed class SectionValues
    {
        public ConfigEntry<float> FogFalloff { get; }
        public ConfigEntry<float> HeatFalloff { get; }

        public SectionValues(ConfigFile config, string section, float fog, float heat, string description)
        {
            // The key names are fixed, so every section exposes the same FogFalloff and
            // HeatFalloff keys; the caller's description is suffixed with what the shader property
            // does.
            FogFalloff = config.Bind(section, "FogFalloff", fog, new ConfigDescription(
                description + "\nShader property: _FogFalloff. 0 = no fog attenuation, higher = more fog attenuation (less visibility).",
                new AcceptableValueRange<float>(0f, 1f)));

            HeatFalloff = config.Bind(section, "HeatFalloff", heat, new ConfigDescription(
                description + "\nShader property: _HeatFalloff. 0 = no distance heat attenuation, higher = more distance attenuation.",
                new AcceptableValueRange<float>(0f, 1f)));
        }
    }

    public PluginConfig(ConfigFile config)
    {
        // Defaults to Restored, so a fresh config already changes thermal materials until Mode is
        // set to Vanilla.
        Mode = config.Bind("General", "Mode", ThermalMode.Restored,
            "Vanilla = leave the current game values untouched.\n" +
            "Restored = pre-ALT://Rundown 2.0 fog/heat attenuation (legacy 0.1 / 0.01 baseline).\n" +
            "Enhanced = stronger fog penetration than Restored.\n" +
            "Custom = use the values in the Custom sections.\n" +
            "Vanilla = 不修改游戏当前数值；Restored = 模拟 ALT://Rundown 2.0 之前的雾/热衰减（0.1 / 0.01 基线）；" +
            "Enhanced = 比 Restored 更强的透雾；Custom = 使用 Custom 段中的数值。");

        // Checked every frame by the component; when false, the aim query is skipped and materials
        // are adjusted in any player state.
        OnlyWhenAiming = config.Bind("General", "OnlyWhenAiming", true,
            "Apply the change only while the local player is in the Aim state. The thermal material is only rendered by the thermal sight, " +
            "so disabling this is still scope-only. " +
            "仅在本地玩家进入瞄准状态时修改热成像材质。热成像材质本身只由热成像瞄具渲染，关闭此选项仍然不会改变普通视角。");

        DiagnosticLogging = config.Bind("General", "DiagnosticLogging", true,
            "Log each material, shader property, original value and modified value. " +
            "记录每个材质、Shader 属性、原始值和修改值。");

        _restoredPdw = new SectionValues(config, "Restored.PDW", 0.10f, 0.01f,
            "Pre-ALT://Rundown 2.0 legacy values for the PDW FLIR sight. / " +
            "削弱前 PDW 热成像基线。");
        _restoredPr = new SectionValues(config, "Restored.PrecisionRifle", 0.10f, 0.01f,
            "Pre-ALT://Rundown 2.0 legacy values for the Precision Rifle EVIL sight. / " +
            "削弱前 Precision Rifle 热成像基线。");
        _restoredGeneric = new SectionValues(config, "Restored.Generic", 0.10f, 0.01f,
            "Fallback legacy values for any other material using Unlit/HolographicSight_Thermal. / " +
            "其他热成像材质的回退基线。");

        _enhancedPdw = new SectionValues(config, "Enhanced.PDW", 0.02f, 0.002f,
            "Stronger-than-Restored values for the PDW FLIR sight. / " +
            "比 Restored 更强的 PDW 透雾。");
        _enhancedPr = new SectionValues(config, "Enhanced.PrecisionRifle", 0.02f, 0.002f,
            "Stronger-than-Restored values for the Precision Rifle EVIL sight. / " +
            "比 Restored 更强的 Precision Rifle 透雾。");
        _enhancedGeneric = new SectionValues(config, "Enhanced.Generic", 0.02f, 0.002f,
            "Fallback Enhanced values for other thermal sight materials. / " +
            "其他热成像材质的增强回退值。");

        // Custom defaults equal the Restored ones, so switching to Custom without editing anything
        // gives the same result.
        _customPdw = new SectionValues(config, "Custom.PDW", 0.10f, 0.01f,
            "User-defined values for the PDW FLIR sight. / " +
            "自定义 PDW 热成像数值。");
        _customPr = new SectionValues(config, "Custom.PrecisionRifle", 0.10f, 0.01f,
            "User-defined values for the Precision Rifle EVIL sight. / " +
            "自定义 Precision Rifle 热成像数值。");
        _customGeneric = new SectionValues(config, "Custom.Generic", 0.10f, 0.01f,
            "User-defined fallback values for other thermal sight materials. / " +
            "其他热成像材质的自定义回退值。");
    }

    /// <summary>
    /// Returns false in Vanilla mode (do not touch the material).
    /// </summary>
    public bool TryGetValues(WeaponKind kind, out ThermalValues values)
    {
        // Read at each call, so a Mode change is seen on the next lookup; a numeric value outside
        // the four members reaches default and behaves like Vanilla.
        switch (Mode.Value)
        {
            case ThermalMode.Vanilla:
                values = default;
                return false;

            case ThermalMode.Restored:
                values = Select(kind, _restoredPdw, _restoredPr, _restoredGeneric);
                return true;

            case ThermalMode.Enhanced:
                values = Select(kind, _enhancedPdw, _enhancedPr, _enhancedGeneric);
                return true;

            case ThermalMode.Custom:
                values = Select(kind, _customPdw, _customPr, _customGeneric);
                return true;

            default:
                values = default;
                return false;
        }
    }

    /// <summary>
    /// Example: in Enhanced mode with default config, PrecisionRifle yields (0.02, 0.002); Generic
    /// or any unlisted value takes the generic section.
    /// </summary>
    private static ThermalValues Select(WeaponKind kind, SectionValues pdw, SectionValues pr, SectionValues generic)
    {
        var section = kind switch
        {
            WeaponKind.PDW => pdw,
            WeaponKind.PrecisionRifle => pr,
            _ => generic
        };

        return new ThermalValues(section.FogFalloff.Value, section.HeatFalloff.Value);
    }
}
