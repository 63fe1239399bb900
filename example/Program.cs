// The start: does the loader's and the game's part on the stand-ins in stubs/, and nothing of the plug-in's own.
// Arguments: one material each, name,fog,heat[,heatTexture[,shader]]; an empty fog or heat leaves that property off.
using System;
using System.Globalization;
using System.Linq;
using GTFOThermalRestore;
using Il2CppInterop.Runtime;
using Player;
using UnityEngine;
using UnityEngine.SceneManagement;

// Each argument becomes one material, made before Load so it is already live when the plug-in
// looks. For example "Lens,,0.02,EVIL_Heat" gives no _FogFalloff, _HeatFalloff 0.02, a _HeatTex
// named EVIL_Heat and the thermal shader.
var materials = args.Select(argument =>
{
    var parts = argument.Split(',');
    // A missing fifth part gives null and so the thermal shader, but a present empty part gives a
    // shader with an empty name.
    var shader = new Shader { name = parts.ElementAtOrDefault(4) ?? "Unlit/HolographicSight_Thermal" };
    var material = new Material(shader) { name = parts[0] };
    if (parts.ElementAtOrDefault(1) is { Length: > 0 } fog)
    {
        // Invariant culture reads "0.5" the same on any locale; text that is not a number throws
        // here.
        material.SetFloat("_FogFalloff", float.Parse(fog, CultureInfo.InvariantCulture));
    }

    if (parts.ElementAtOrDefault(2) is { Length: > 0 } heat)
    {
        material.SetFloat("_HeatFalloff", float.Parse(heat, CultureInfo.InvariantCulture));
    }

    if (parts.ElementAtOrDefault(3) is { Length: > 0 } heatTexture)
    {
        material.SetTexture("_HeatTex", new Texture { name = heatTexture });
    }

    return material;
}).ToList();

SceneManager.LoadScene("Level");
var agent = new PlayerAgent();
PlayerManager.SetLocalPlayerAgent(agent);
new Plugin().Load();

Step("1. loaded, not aiming");
agent.FPItemHolder.m_currentState = FPItemStateName.Aim;
Step("2. aiming");
agent.FPItemHolder.m_currentState = FPItemStateName.Idle;
Step("3. aim left");
agent.FPItemHolder.m_currentState = FPItemStateName.Aim;
// Step 4 sets aim and runs five frames still in Level, then switches scene and runs five more
// frames before printing.
Frames();
SceneManager.LoadScene("Level2");
Step("4. aiming again, then the active scene changes");
// Destroy takes each component out of the live list and sends OnDestroy, so step 5 prints what
// OnDestroy left and no Update reaches the component afterwards.
foreach (var component in Resources.FindObjectsOfTypeAll(Il2CppType.Of<ThermalRestoreBehaviour>()))
{
    UnityEngine.Object.Destroy(component);
}

Step("5. the plug-in's component destroyed");

void Frames()
{
    for (var frame = 0; frame < 5; frame++)
    {
        Host.RunFrame(0.1f);
    }
}

void Step(string header)
{
    Frames();
    Console.WriteLine($"== {header}");
    foreach (var material in materials)
    {
        Console.WriteLine($"{material.name} fog={Value(material, "_FogFalloff")} heat={Value(material, "_HeatFalloff")}");
    }
}

// GetFloat gives 0 for a missing property, so HasProperty is checked to print n/a instead.
static string Value(Material material, string property) =>
    material.HasProperty(property) ? material.GetFloat(property).ToString(CultureInfo.InvariantCulture) : "n/a";
