/*
 * Gathers the drill's effect resources from what the game has already loaded and exposes them as
 * static properties for the other effect classes. Resolve indexes every loaded audio clip by name,
 * takes sparks, connect sound, hum and a light from the first item prefab that carries a LungProp,
 * and fills any missing sound from the index by name. It also picks a mixer group and builds the
 * lamp material once. Clip and RandomClip look names up in the index built by the latest Resolve,
 * so they return null before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace TheDrill.Effects;

/// Everything the drill's feedback is built from, taken from the game's own resources: the lung
/// apparatus prefab gives us the spark particle prefab, the connect clip, its hum and a glow light;
/// a lit source material is turned into a black template with a runtime-driven emissive term.
internal static class FxAssets {
    /// <summary>
    /// Name-to-clip index, replaced wholesale by each Resolve.
    /// </summary>
    private static Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();

    /// One-shot prefab for the spark burst. May be null (then nothing spawns).
    public static GameObject SparkPrefab { get; private set; }
    /// The lung apparatus's own light child. May be null.
    public static GameObject GlowLightPrefab { get; private set; }

    public static AudioClip ApparatusConnect { get; private set; }
    public static AudioClip ApparatusHum { get; private set; }

    /// The mixer group our sounds play through, taken from the drill's own audio sources if it has
    /// any, otherwise from any audio source in the scene. May be null.
    public static AudioMixerGroup Mixer { get; private set; }

    /// Source for our own emissive pieces: a copy of the lit source material with its texture
    /// maps cleared, a near-black base and an emissive colour that is driven at runtime.
    public static Material LampTemplate { get; private set; }

    public static void Resolve(Transform drillRoot = null, Material litSource = null) {
        // When several loaded clips share a name, the first one enumerated wins.
        _clips = new Dictionary<string, AudioClip>();
        foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
            if (clip != null && !_clips.ContainsKey(clip.name))
                _clips[clip.name] = clip;

        // Null propagation leaves lung null when StartOfRound or its item list is missing;
        // otherwise it is the first item whose spawn prefab carries a LungProp.
        var lung = (StartOfRound.Instance != null ? StartOfRound.Instance.allItemsList?.itemsList : null)
            ?.Select(i => i != null && i.spawnPrefab != null ? i.spawnPrefab.GetComponent<LungProp>() : null)
            .FirstOrDefault(l => l != null);
        if (lung != null) {
            SparkPrefab = lung.sparkParticle;
            ApparatusConnect = lung.connectSFX;
            // The hum is whatever clip sits on the prefab's own AudioSource, if it has one.
            ApparatusHum = lung.GetComponent<AudioSource>()?.clip;
            // The first child carrying a light serves as the glow model.
            foreach (Transform t in lung.transform)
                if (t.GetComponent<Light>() != null) { GlowLightPrefab = t.gameObject; break; }
        }

        // Fall back to the loaded clips by name.
        if (ApparatusConnect == null) ApparatusConnect = Clip("InsertLungDevice");
        if (ApparatusHum == null) ApparatusHum = Clip("LungMachine");

        // Prefer the drill's own authored sources as the mixer reference.
        Mixer = drillRoot?.GetComponentsInChildren<AudioSource>(true)
                   .Select(a => a.outputAudioMixerGroup).FirstOrDefault(g => g != null)
             ?? UnityEngine.Object.FindObjectsOfType<AudioSource>()
                   .Select(a => a.outputAudioMixerGroup).FirstOrDefault(g => g != null);

        // Built only once: later calls keep the first template even if they pass another lit
        // source.
        if (LampTemplate == null && litSource != null) {
            var mat = new Material(litSource) { name = "TheDrill_Lamp" };
            // The HasProperty guards let the same loop run on shaders that lack some of these
            // maps.
            foreach (var map in new[] { "_BaseColorMap", "_MainTex", "_NormalMap", "_MaskMap",
                                        "_EmissiveColorMap" })
                if (mat.HasProperty(map)) mat.SetTexture(map, null);   // black base/map + flat normal
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", new Color(0.03f, 0.03f, 0.03f));
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.6f);
            // Emission starts off; each lamp drives its own at runtime.
            if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", Color.black);
            LampTemplate = mat;
        }

        Plugin.Debug($"FxAssets: {_clips.Count} clips, sparks={SparkPrefab != null}, "
            + $"glow={GlowLightPrefab != null}, mixer={Mixer != null}");
    }

    /// <summary>
    /// Returns the first given name found in the index, so argument order sets priority: Clip("A",
    /// "B") gives A when both are loaded and B when only B is.
    /// </summary>
    public static AudioClip Clip(params string[] names) {
        foreach (var n in names)
            if (_clips.TryGetValue(n, out var c) && c != null) return c;
        return null;
    }

    /// <summary>
    /// Picks uniformly among the names that were found, so a name passed twice is twice as likely;
    /// null comes back when none is loaded.
    /// </summary>
    public static AudioClip RandomClip(params string[] names) {
        var found = names.Select(n => _clips.TryGetValue(n, out var c) ? c : null)
            .Where(c => c != null).ToArray();
        return found.Length == 0 ? null : found[UnityEngine.Random.Range(0, found.Length)];
    }
}
