/*
 * Runs every frame as a Unity component. While the local player aims, or always if OnlyWhenAiming
 * is off, it overwrites the fog and heat falloff floats on loaded materials whose shader name
 * starts with the thermal-sight shader name. Each touched material's original values are kept in a
 * snapshot dictionary. They are written back when aiming ends, the active scene changes or the
 * component is destroyed. Scans run at most every 0.25 s of unscaled time and stop once a material
 * is tracked or eight attempts have passed; a restore or reset allows scanning again.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;

namespace GTFOThermalRestore;

/// <summary>
/// Adjusts the fog and heat falloff floats on materials whose shader name starts
/// with <c>Unlit/HolographicSight_Thermal</c>, and never throws into Unity's Update loop.
/// </summary>
public sealed class ThermalRestoreBehaviour : MonoBehaviour
{
    private const string TargetShaderName = "Unlit/HolographicSight_Thermal";
    private const string FogProperty = "_FogFalloff";
    private const string HeatProperty = "_HeatFalloff";

    /// <summary>
    /// Retry budget: up to eight Apply passes 0.25 s apart, about 1.75 s in total, before an empty
    /// scan is accepted.
    /// </summary>
    private const float RetryInterval = 0.25f;
    private const int MaxScanAttempts = 8;

    /// <summary>
    /// HasFog and HasHeat record which properties existed, so RestoreAll writes back only those;
    /// Logged keeps the per-material diagnostic line to one print per snapshot.
    /// </summary>
    private sealed class MaterialSnapshot
    {
        public MaterialSnapshot(Material material, WeaponKind kind, bool hasFog, float originalFog,
                                bool hasHeat, float originalHeat)
        {
            Material = material;
            Kind = kind;
            HasFog = hasFog;
            OriginalFog = originalFog;
            HasHeat = hasHeat;
            OriginalHeat = originalHeat;
        }

        public Material Material { get; }
        public WeaponKind Kind { get; }
        public bool HasFog { get; }
        public float OriginalFog { get; }
        public bool HasHeat { get; }
        public float OriginalHeat { get; }
        public bool Logged { get; set; }
    }

    /// <summary>
    /// Keyed by Material.GetInstanceID; an existing entry is reused, so a later pass never replaces
    /// the original values with already-modified ones.
    /// </summary>
    private readonly Dictionary<int, MaterialSnapshot> _snapshots = new();
    private bool _scanSatisfied;
    private int _scanAttempts;
    private float _nextScanAt;
    private bool _loggedException;
    private string _sceneName = string.Empty;

    public ThermalRestoreBehaviour(IntPtr pointer) : base(pointer)
    {
    }

    private void Update()
    {
        try
        {
            Tick();
        }
        catch (Exception exception)
        {
            // Only the first failure is logged, so a fault that repeats every frame does not flood
            // the log; later exceptions are dropped silently.
            if (!_loggedException)
            {
                _loggedException = true;
                Plugin.Instance.Log.LogError($"Thermal restore update failed: {exception}");
            }
        }
    }

    private void Tick()
    {
        // On a scene switch, RestoreAll runs before _sceneName is updated, and the scan state is
        // reset so the new scene's materials are searched with a fresh retry budget.
        var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        if (!string.Equals(scene, _sceneName, StringComparison.Ordinal))
        {
            RestoreAll("scene change");
            _sceneName = scene;
            _scanSatisfied = false;
            _scanAttempts = 0;
            _nextScanAt = 0f;
        }

        var inAim = !Plugin.Settings.OnlyWhenAiming.Value || TryGetLocalAimState();
        // Leaving aim restores the originals and resets the retry budget, so each new aim starts a
        // fresh scan of up to eight attempts.
        if (!inAim)
        {
            if (_snapshots.Count > 0)
            {
                RestoreAll("left aim");
            }

            _scanSatisfied = false;
            _scanAttempts = 0;
            _nextScanAt = 0f;
            return;
        }

        // Once a scan is satisfied, nothing more happens until a restore or reset; otherwise it
        // waits for the next retry time.
        if (_scanSatisfied || Time.unscaledTime < _nextScanAt)
        {
            return;
        }

        Apply();

        _scanAttempts++;
        _nextScanAt = Time.unscaledTime + RetryInterval;

        // Example: with no thermal material loaded, attempts at T, T+0.25 … T+1.75 s all find
        // nothing, and the eighth sets _scanSatisfied, which stops scanning until a reset.
        if (_snapshots.Count > 0 || _scanAttempts >= MaxScanAttempts)
        {
            _scanSatisfied = true;
        }
    }

    /// <summary>
    /// A missing local agent, a null agent or a null item holder counts as not aiming, which sends
    /// Tick down the restore path.
    /// </summary>
    private static bool TryGetLocalAimState()
    {
        if (!PlayerManager.HasLocalPlayerAgent())
        {
            return false;
        }

        var agent = PlayerManager.GetLocalPlayerAgent();
        if (agent == null)
        {
            return false;
        }

        var holder = agent.FPItemHolder;
        if (holder == null)
        {
            return false;
        }

        return holder.m_currentState == FPItemStateName.Aim;
    }

    private void Apply()
    {
        // Probing with Generic is enough because only the mode decides the return value; in
        // Vanilla this skips enumerating all materials.
        if (!Plugin.Settings.TryGetValues(WeaponKind.Generic, out _))
        {
            // Vanilla – nothing to do.
            return;
        }

        Il2CppReferenceArray<UnityEngine.Object> objects;
        try
        {
            // Returns every loaded Material, including ones not placed in the scene; a failure
            // ends this pass, and Tick still counts it as an attempt.
            objects = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Material>());
        }
        catch (Exception exception)
        {
            Plugin.Instance.Log.LogWarning($"Could not enumerate materials: {exception.Message}");
            return;
        }

        var applied = 0;

        foreach (var item in objects)
        {
            Material? material;
            try
            {
                // Casting and reading the shader may throw for a given object; such entries are
                // skipped one by one so one bad material does not end the loop.
                material = item.TryCast<Material>();
            }
            catch
            {
                continue;
            }

            if (material == null)
            {
                continue;
            }

            string shaderName;
            try
            {
                var shader = material.shader;
                shaderName = shader != null ? shader.name : string.Empty;
            }
            catch
            {
                continue;
            }

            // A prefix match, so shaders whose names extend the target name are adjusted too.
            if (!shaderName.StartsWith(TargetShaderName, StringComparison.Ordinal))
            {
                continue;
            }

            var hasFog = material.HasProperty(FogProperty);
            var hasHeat = material.HasProperty(HeatProperty);
            if (!hasFog && !hasHeat)
            {
                continue;
            }

            // An absent property reads as 0 here and is neither written nor restored, because
            // every later write is guarded by hasFog/hasHeat.
            var originalFog = hasFog ? material.GetFloat(FogProperty) : 0f;
            var originalHeat = hasHeat ? material.GetFloat(HeatProperty) : 0f;

            var kind = Classify(material, originalHeat);

            if (!Plugin.Settings.TryGetValues(kind, out var values))
            {
                continue;
            }

            var id = material.GetInstanceID();
            if (!_snapshots.TryGetValue(id, out var snapshot))
            {
                snapshot = new MaterialSnapshot(material, kind, hasFog, originalFog, hasHeat, originalHeat);
                _snapshots.Add(id, snapshot);
            }

            if (hasFog)
            {
                material.SetFloat(FogProperty, values.FogFalloff);
            }

            if (hasHeat)
            {
                material.SetFloat(HeatProperty, values.HeatFalloff);
            }

            applied++;

            if (Plugin.Settings.DiagnosticLogging.Value && !snapshot.Logged)
            {
                snapshot.Logged = true;
                Plugin.Instance.Log.LogInfo(
                    $"[Apply] kind={kind} material='{material.name}' shader='{shaderName}' " +
                    $"fog={Format(hasFog, originalFog)}->{Format(hasFog, values.FogFalloff)} " +
                    $"heat={Format(hasHeat, originalHeat)}->{Format(hasHeat, values.HeatFalloff)}");
            }
        }

        // The not-found line can only appear on the first attempt of a scan cycle, because Tick
        // increments _scanAttempts after Apply returns.
        if (applied > 0)
        {
            Plugin.Instance.Log.LogInfo(
                $"[Apply] {applied} thermal material(s) adjusted in scene '{_sceneName}' " +
                $"({_snapshots.Count} tracked).");
        }
        else if (_scanAttempts == 0 && Plugin.Settings.DiagnosticLogging.Value)
        {
            Plugin.Instance.Log.LogDebug($"No '{TargetShaderName}' material found yet in scene '{_sceneName}'.");
        }
    }

    /// <summary>
    /// Checks in order: the material name (FLIR or PDW before EVIL or PRECISION), then the _HeatTex
    /// texture name, then the original heat value; name matches ignore case.
    /// </summary>
    private static WeaponKind Classify(Material material, float originalHeat)
    {
        string name;
        try
        {
            name = material.name ?? string.Empty;
        }
        catch
        {
            name = string.Empty;
        }

        if (name.IndexOf("FLIR", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("PDW", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return WeaponKind.PDW;
        }

        if (name.IndexOf("EVIL", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("PRECISION", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return WeaponKind.PrecisionRifle;
        }

        // Fall back to the heat texture name.
        try
        {
            var texture = material.GetTexture("_HeatTex");
            if (texture != null)
            {
                var textureName = texture.name ?? string.Empty;
                if (textureName.IndexOf("FLIR", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return WeaponKind.PDW;
                }

                if (textureName.IndexOf("EVIL", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return WeaponKind.PrecisionRifle;
                }
            }
        }
        catch
        {
            // ignored
        }

        // Last resort: an original heat of 0.02 or more counts as PDW, so 0.05 gives PDW while
        // 0.01 gives Generic.
        return originalHeat >= 0.02f ? WeaponKind.PDW : WeaponKind.Generic;
    }

    /// <summary>
    /// Writes back each snapshot's recorded properties and clears the dictionary; clearing
    /// _scanSatisfied lets the next aimed frame scan again, and a failure on one material is logged
    /// while the rest still restore.
    /// </summary>
    private void RestoreAll(string reason)
    {
        if (_snapshots.Count == 0)
        {
            return;
        }

        foreach (var snapshot in _snapshots.Values)
        {
            try
            {
                var material = snapshot.Material;
                if (material == null)
                {
                    continue;
                }

                if (snapshot.HasFog)
                {
                    material.SetFloat(FogProperty, snapshot.OriginalFog);
                }

                if (snapshot.HasHeat)
                {
                    material.SetFloat(HeatProperty, snapshot.OriginalHeat);
                }

                if (Plugin.Settings.DiagnosticLogging.Value)
                {
                    Plugin.Instance.Log.LogDebug(
                        $"[Restore] kind={snapshot.Kind} material='{material.name}' " +
                        $"fog={Format(snapshot.HasFog, snapshot.OriginalFog)} " +
                        $"heat={Format(snapshot.HasHeat, snapshot.OriginalHeat)}");
                }
            }
            catch (Exception exception)
            {
                Plugin.Instance.Log.LogWarning($"Failed to restore a thermal material: {exception.Message}");
            }
        }

        Plugin.Instance.Log.LogInfo($"[Restore] {_snapshots.Count} thermal material(s) restored ({reason}).");
        _snapshots.Clear();
        _scanSatisfied = false;
    }

    /// <summary>
    /// Puts the original values back when the component is destroyed, so the changed floats do not
    /// outlive it.
    /// </summary>
    private void OnDestroy()
    {
        RestoreAll("plugin destroyed");
    }

    /// <summary>
    /// Absent properties print as n/a, and values show at most four decimals, so 0.10 prints as 0.1
    /// and 0.002 as 0.002.
    /// </summary>
    private static string Format(bool present, float value)
    {
        return present ? value.ToString("0.####") : "n/a";
    }
}
