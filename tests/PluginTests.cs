using System;
using System.IO;
using Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace GTFOThermalRestore.Tests;

// The stand-ins hold static state, so every test lives in this one class (one collection) and destroys what it made.
public sealed class PluginTests : IDisposable
{
    private const string Thermal = "Unlit/HolographicSight_Thermal";
    private const string ConfigPath = "BepInEx/config/com.gtfo.thermalrestore.cfg";
    /// <summary>
    /// Custom mode with its own values per kind. The PDW heat of 1.5 lies above its range, and the
    /// settings test expects it held to 1, giving (0.3, 1).
    /// </summary>
    private const string CustomValues =
        "[General]\nMode = Custom\n[Custom.PDW]\nFogFalloff = 0.3\nHeatFalloff = 1.5\n" +
        "[Custom.PrecisionRifle]\nFogFalloff = 0.2\nHeatFalloff = 0.2\n[Custom.Generic]\nFogFalloff = 0.6\nHeatFalloff = 0.6\n";

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own directory and therefore
    /// its own config file.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Kept so Dispose can put the real console back; until then every log line the plug-in writes
    /// through ManualLogSource lands in _log.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new();
    private readonly PlayerAgent _agent = new();

    public PluginTests()
    {
        // ConfigPath is relative and BasePlugin opens the config under the current directory, so
        // both resolve into this test's directory.
        Directory.SetCurrentDirectory(_directory);
        Console.SetOut(_log);
        SceneManager.LoadScene("Level");
        PlayerManager.SetLocalPlayerAgent(_agent);
    }

    public void Dispose()
    {
        // Destroying every live object empties the static live list and sends OnDestroy, so the
        // next test's scans and frames see none of this test's objects.
        foreach (var item in Resources.FindObjectsOfTypeAll(typeof(UnityEngine.Object)))
        {
            UnityEngine.Object.Destroy(item);
        }

        Console.SetOut(_console);
        // Moving out first keeps the directory from being the current one while it is deleted.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(_directory, true);
    }

    [Fact]
    public void Load_WritesTheConfigFileAndLogsTheSettings()
    {
        // With no .cfg present, each Bind finds no value and saves, so the file ends up with every
        // default entry and its description.
        new Plugin().Load();

        var file = File.ReadAllText(ConfigPath);
        Assert.Contains("[General]", file);
        Assert.Contains("## Vanilla = leave the current game values untouched.", file);
        Assert.Contains("Mode = Restored", file);
        Assert.Contains("OnlyWhenAiming = True", file);
        Assert.Contains("DiagnosticLogging = True", file);
        foreach (var section in new[] { "Restored", "Enhanced", "Custom" })
        {
            foreach (var kind in new[] { "PDW", "PrecisionRifle", "Generic" })
            {
                Assert.Contains($"[{section}.{kind}]", file);
            }
        }

        Assert.Contains("GTFO Thermal Restore 1.0.0 loaded.", _log.ToString());
        Assert.Contains("Mode=Restored; OnlyWhenAiming=True; DiagnosticLogging=True", _log.ToString());
    }

    [Fact]
    public void Settings_AreReadFromTheConfigFileAndHeldToRange()
    {
        WriteConfig(CustomValues);
        var pdw = Make("FLIR_Lens", 0.5f, 0.05f);
        new Plugin().Load();

        Aim(true);
        Frames(2);

        Assert.Equal((0.3f, 1f), Values(pdw));
    }

    [Theory]
    [InlineData("Restored", 0.1f, 0.01f)]
    [InlineData("Enhanced", 0.02f, 0.002f)]
    [InlineData("Vanilla", 0.5f, 0.05f)]
    public void Mode_ChoosesItsSectionOrLeavesTheMaterial(string mode, float fog, float heat)
    {
        // Only Mode is set, so the other settings keep their defaults. Restored expects (0.1,
        // 0.01), Enhanced expects (0.02, 0.002) and Vanilla leaves the material at (0.5, 0.05).
        WriteConfig($"[General]\nMode = {mode}\n");
        var material = Make("FLIR_Lens", 0.5f, 0.05f);
        new Plugin().Load();

        Aim(true);
        Frames(2);

        Assert.Equal((fog, heat), Values(material));
    }

    [Fact]
    public void Aiming_AppliesTheValuesAndLogsThem()
    {
        var material = Make("FLIR_Lens", 0.5f, 0.05f);
        new Plugin().Load();

        // Three frames without aim leave the material as made, since OnlyWhenAiming defaults to
        // True.
        Frames(3);
        Assert.Equal((0.5f, 0.05f), Values(material));

        Aim(true);
        Frames(1);
        Assert.Equal((0.1f, 0.01f), Values(material));
        Assert.Contains("[Apply] kind=PDW material='FLIR_Lens'", _log.ToString());
        Assert.Contains("[Apply] 1 thermal material(s) adjusted in scene 'Level'", _log.ToString());
    }

    [Fact]
    public void OnlyWhenAimingOff_AppliesWithoutAim()
    {
        WriteConfig("[General]\nOnlyWhenAiming = false\n");
        // With no local agent, no aim state can be read, yet the test expects the values applied
        // on the first frame.
        PlayerManager.SetLocalPlayerAgent(null);
        var material = Make("FLIR_Lens", 0.5f, 0.05f);
        new Plugin().Load();

        Frames(1);

        Assert.Equal((0.1f, 0.01f), Values(material));
    }

    /// <summary>
    /// Expected fog shows the chosen kind under CustomValues: 0.3 for PDW, 0.2 for PrecisionRifle
    /// and 0.6 for Generic. Name comes first, then the _HeatTex name, then the original heat, where
    /// 0.02 counts as PDW and 0.019 as Generic.
    /// </summary>
    [Theory]
    [InlineData("FLIR_Lens", null, 0.01f, 0.3f)]
    [InlineData("PDW_Sight", null, 0.01f, 0.3f)]
    [InlineData("EVIL_Scope", null, 0.01f, 0.2f)]
    [InlineData("Precision_Scope", null, 0.01f, 0.2f)]
    [InlineData("Lens", "FLIR_Heat", 0.01f, 0.3f)]
    [InlineData("Lens", "EVIL_Heat", 0.01f, 0.2f)]
    [InlineData("Lens", "Other_Heat", 0.02f, 0.3f)]
    [InlineData("Lens", null, 0.019f, 0.6f)]
    public void Classify_ByNameThenHeatTextureThenOriginalHeat(string name, string? heatTexture, float heat, float expectedFog)
    {
        WriteConfig(CustomValues);
        var material = Make(name, 0.5f, heat, heatTexture);
        new Plugin().Load();

        Aim(true);
        Frames(1);

        Assert.Equal(expectedFog, material.GetFloat("_FogFalloff"));
    }

    [Fact]
    public void OtherShadersAndThermalMaterialsWithoutTheProperties_AreLeftAlone()
    {
        var standard = Make("FLIR_Glass", 0.5f, 0.05f, shader: "Standard");
        // Carries only a heat texture and neither float, so it is not counted among the adjusted
        // materials.
        Make("FLIR_Bare", null, null, "FLIR_Heat");
        var fogOnly = Make("FLIR_Fog", 0.5f, null);
        new Plugin().Load();

        Aim(true);
        Frames(1);

        Assert.Equal((0.5f, 0.05f), Values(standard));
        // Of the three materials only FLIR_Fog counts. It gets fog 0.1, and no _HeatFalloff is
        // added to it.
        Assert.Contains("[Apply] 1 thermal material(s) adjusted", _log.ToString());
        Assert.Equal(0.1f, fogOnly.GetFloat("_FogFalloff"));
        Assert.False(fogOnly.HasProperty("_HeatFalloff"));
    }

    /// <summary>
    /// Frames are 0.1 s apart. At eight attempts a quarter second apart, as the name states,
    /// scanning covers about 2 s, so a material made at 0.5 s is caught and one made at 3 s keeps
    /// 0.5.
    /// </summary>
    [Theory]
    [InlineData(5, 0.1f)]
    [InlineData(30, 0.5f)]
    public void Rescans_EveryQuarterSecondAndStopAfterEightAttempts(int framesBeforeTheMaterial, float expectedFog)
    {
        new Plugin().Load();
        Aim(true);
        Frames(framesBeforeTheMaterial);

        var material = Make("FLIR_Lens", 0.5f, 0.05f);
        Frames(10);

        Assert.Equal(expectedFog, material.GetFloat("_FogFalloff"));
    }

    [Fact]
    public void Restore_OnLeavingAimSceneChangeAndDestroy()
    {
        var material = Make("FLIR_Lens", 0.5f, 0.05f);
        new Plugin().Load();

        Aim(true);
        Frames(1);
        Aim(false);
        Frames(1);
        Assert.Equal((0.5f, 0.05f), Values(material));
        Assert.Contains("[Restore] kind=PDW material='FLIR_Lens' fog=0.5 heat=0.05", _log.ToString());
        Assert.Contains("[Restore] 1 thermal material(s) restored (left aim).", _log.ToString());

        Aim(true);
        Frames(1);
        // Cleared so the scene-change assertions only see lines logged after the switch.
        _log.GetStringBuilder().Clear();
        SceneManager.LoadScene("Level2");
        // One frame in Level2 is expected to restore first and then apply again, which leaves the
        // applied values.
        Frames(1);
        Assert.Contains("restored (scene change)", _log.ToString());
        Assert.Contains("adjusted in scene 'Level2'", _log.ToString());
        Assert.Equal((0.1f, 0.01f), Values(material));

        // Destroy calls OnDestroy at once, so the restore is checked without running a frame.
        foreach (var component in Resources.FindObjectsOfTypeAll(typeof(ThermalRestoreBehaviour)))
        {
            UnityEngine.Object.Destroy(component);
        }

        Assert.Equal((0.5f, 0.05f), Values(material));
        Assert.Contains("restored (plugin destroyed)", _log.ToString());
    }

    /// <summary>
    /// Must run before new Plugin(), because the BasePlugin constructor reads the file while
    /// opening Config.
    /// </summary>
    private static void WriteConfig(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, text);
    }

    /// <summary>
    /// A null fog or heat leaves that property off, so HasProperty is false for it.
    /// </summary>
    private static Material Make(string name, float? fog, float? heat, string? heatTexture = null, string shader = Thermal)
    {
        var material = new Material(new Shader { name = shader }) { name = name };
        if (fog.HasValue)
        {
            material.SetFloat("_FogFalloff", fog.Value);
        }

        if (heat.HasValue)
        {
            material.SetFloat("_HeatFalloff", heat.Value);
        }

        if (heatTexture != null)
        {
            material.SetTexture("_HeatTex", new Texture { name = heatTexture });
        }

        return material;
    }

    /// <summary>
    /// A missing property reads as 0 here.
    /// </summary>
    private static (float, float) Values(Material material) =>
        (material.GetFloat("_FogFalloff"), material.GetFloat("_HeatFalloff"));

    private void Aim(bool aiming) =>
        _agent.FPItemHolder.m_currentState = aiming ? FPItemStateName.Aim : FPItemStateName.Idle;

    /// <summary>
    /// Each frame adds 0.1 s of unscaled time and calls Update once on every live component.
    /// </summary>
    private static void Frames(int count)
    {
        for (var frame = 0; frame < count; frame++)
        {
            Host.RunFrame(0.1f);
        }
    }
}
