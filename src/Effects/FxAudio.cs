/*
 * Plays short 3D sounds through a fixed ring of AudioSources created under one parent, handing out
 * the next source on each Play call. FxLoop reuses MakeSource, so both share the same spatial
 * settings.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace TheDrill.Effects;

/// One-shot spatialized sounds played on pooled AudioSources parented to the drill, so everything
/// follows the hull.
internal sealed class FxAudio {
    private readonly AudioSource[] _pool;
    private int _next;

    /// <summary>
    /// size must be at least 1, or the first Play indexes an empty array.
    /// </summary>
    public FxAudio(Transform parent, int size = 4) {
        _pool = new AudioSource[size];
        for (int i = 0; i < size; i++) {
            var go = new GameObject("TheDrill_Sfx" + i);
            go.transform.SetParent(parent, false);
            _pool[i] = MakeSource(go, 30f, loop: false);
        }
    }

    /// <summary>
    /// Fully 3D with linear rolloff: full volume within 2 m, silent at maxDistance. The mixer group
    /// is read at creation, so sources made before Resolve, or when it found none, play without a
    /// group.
    /// </summary>
    public static AudioSource MakeSource(GameObject go, float maxDistance, bool loop) {
        var s = go.AddComponent<AudioSource>();
        s.playOnAwake = false;
        s.loop = loop;
        s.spatialBlend = 1f;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = 2f;
        s.maxDistance = maxDistance;
        // Doppler off and routed through the game's mixer bus when one was found.
        s.dopplerLevel = 0f;
        s.outputAudioMixerGroup = FxAssets.Mixer;
        return s;
    }

    public void Play(AudioClip clip, Vector3 position, float volume = 1f, float pitch = 1f,
        float maxDistance = 30f) {
        if (clip == null || !Plugin.Cfg.EffectsEnabled.Value) return;
        // Round robin: with size 4 the fifth call reuses source 0, and since PlayOneShot layers
        // sounds, one still playing there is heard from the new position.
        var s = _pool[_next];
        _next = (_next + 1) % _pool.Length;
        s.transform.position = position;
        s.pitch = pitch;
        s.maxDistance = maxDistance;
        s.PlayOneShot(clip, volume * Plugin.Cfg.EffectsVolume.Value);
    }
}
