/*
 * Keeps one looping 3D source that the owner steers by setting TargetVolume and TargetPitch and
 * calling Tick every frame. Tick eases the actual values toward those targets at fixed rates and
 * starts or stops playback as the volume crosses near zero.
 */
using UnityEngine;

namespace TheDrill.Effects;

/// A spatialized loop whose volume and pitch glide toward settable targets.
internal sealed class FxLoop {
    private readonly AudioSource _src;
    private float _volume;
    public float TargetVolume;
    private float _pitch = 1f;
    public float TargetPitch = 1f;
    public float VolumeSpeed = 1.5f;
    public float PitchSpeed = 0.8f;

    public FxLoop(Transform parent, string name, AudioClip clip, float maxDistance) {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        _src = FxAudio.MakeSource(go, maxDistance, loop: true);
        _src.clip = clip;
    }

    public Transform Transform => _src.transform;

    public void Tick(float dt) {
        if (_src.clip == null) return;
        // Turning effects off fades the loop out rather than cutting it.
        float wantVolume = Plugin.Cfg.EffectsEnabled.Value ? TargetVolume * Plugin.Cfg.EffectsVolume.Value : 0f;
        // Linear glide: at VolumeSpeed 1.5, going from 0 to 1 takes about 0.67 s.
        _volume = Mathf.MoveTowards(_volume, wantVolume, VolumeSpeed * dt);
        _pitch = Mathf.MoveTowards(_pitch, TargetPitch, PitchSpeed * dt);
        _src.volume = _volume;
        _src.pitch = Mathf.Max(0.05f, _pitch);
        if (_volume > 0.001f && !_src.isPlaying) {
            // A random start within the first 90% of the clip keeps several loops from sounding in
            // phase.
            _src.time = UnityEngine.Random.Range(0f, _src.clip.length * 0.9f);
            _src.Play();
        } else if (_volume <= 0.001f && _src.isPlaying)
            _src.Stop();
    }

    /// <summary>
    /// Sets both current and target pitch so the next Tick does not glide.
    /// </summary>
    public void SnapPitch(float p) { _pitch = p; TargetPitch = p; }
}
