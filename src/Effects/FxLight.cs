/*
 * Spawns copies of the game's glow light and animates their brightness each frame. Create clones
 * the light, strips shadows and volumetrics, records a base intensity and starts it dark. The
 * owner then sets Target, Flicker and Pulse, and Update eases toward Target and multiplies in
 * noise and a sine before writing the intensity.
 */
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace TheDrill.Effects;

/// A spawned GlowLightPrefab instance that eases its intensity toward a target, with optional
/// flicker (noise) and a pulse (sine).
internal sealed class FxLight : MonoBehaviour {
    public float Target;          // 0..1
    public float Flicker;         // 0 = steady, 1 = very erratic
    public float Pulse;           // Hz; 0 = off
    public float Speed = 2f;

    private Light _light;
    private HDAdditionalLightData _hd;
    private float _base, _current;

    public static FxLight Create(Transform parent, Vector3 localPos, Color? color,
        float intensity, float range) {
        // Returns null when there is no prefab or lights are turned off in config, so callers must
        // check the result.
        if (FxAssets.GlowLightPrefab == null || !Plugin.Cfg.EffectLights.Value) return null;
        var go = Instantiate(FxAssets.GlowLightPrefab, parent, false);
        go.name = "TheDrill_Light";
        go.transform.localPosition = localPos;
        // Activates the copy whatever the prefab child's own active state was.
        go.SetActive(true);
        var fx = go.AddComponent<FxLight>();
        fx._light = go.GetComponent<Light>();
        fx._hd = go.GetComponent<HDAdditionalLightData>();
        fx._light.shadows = LightShadows.None;
        if (fx._hd != null) {
            // No volumetrics and no shadows: these lights are decoration only.
            fx._hd.affectsVolumetric = false;
            fx._hd.EnableShadows(false);
            // Base is the prefab's intensity times the scale; the HDRP data component holds the
            // intensity when present, the plain Light otherwise.
            fx._base = fx._hd.intensity * intensity;
            fx._hd.range *= range;
        } else {
            fx._base = fx._light.intensity * intensity;
            fx._light.range *= range;
        }
        if (color != null) fx._light.color = color.Value;
        fx.Apply(0f);                 // start dark
        return fx;
    }

    private void Update() {
        _current = Mathf.MoveTowards(_current, Target, Speed * Time.deltaTime);
        var k = _current;
        // Noise is seeded per instance so lights flicker out of step; with Flicker 1 the
        // brightness can drop to near zero.
        if (Flicker > 0f) k *= 1f - Flicker * Mathf.PerlinNoise(Time.time * 17f, GetInstanceID() * 0.1f);
        // The factor swings between 0.1 and 1.0, so a pulsing light dims but does not go dark.
        if (Pulse > 0f) k *= 0.55f + 0.45f * Mathf.Sin(Time.time * Pulse * Mathf.PI * 2f);
        Apply(k);
    }

    private void Apply(float k) {
        // Below this threshold the light is disabled rather than left on at near-zero intensity.
        bool on = k > 0.005f;
        if (_light.enabled != on) _light.enabled = on;
        if (!on) return;
        if (_hd != null) _hd.intensity = _base * k; else _light.intensity = _base * k;
    }
}
