/*
 * Drives glowing primitives attached to the drill. Create builds a primitive without collider or
 * shadows and gives it its own clone of FxAssets.LampTemplate. Owners then call Set or SetInstant
 * with an HDR colour, and Update eases toward it, applies flicker and blink, and writes
 * _EmissiveColor only when the result has moved. The cloned material is destroyed with the lamp.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace TheDrill.Effects;

/// Our own emissive housing: a primitive with its own copy of the lamp template material whose
/// _EmissiveColor eases toward a target colour, with optional flicker and blinking.
internal sealed class EmissiveLamp : MonoBehaviour {
    private Color _current = Color.black, _target = Color.black;
    private Color _lastWritten = new(-1f, -1f, -1f);   // != any clamped value → first Set writes
    private Material _mat;

    public float Speed = 12f;          // ease rate toward target (per second)
    public float Flicker;              // 0 none; 1 very erratic
    public float BlinkHz;              // hard on/off pulse

    /// A lamp placed on the parent's local axes, without collider or shadows.
    public static EmissiveLamp Create(Transform parent, string name, PrimitiveType shape,
        Vector3 localPos, Quaternion localRot, Vector3 localScale) {
        // Returns null until Resolve has built the template.
        if (FxAssets.LampTemplate == null) return null;
        var go = GameObject.CreatePrimitive(shape);
        go.name = name;
        // Destroy takes effect at the end of the frame, so the collider still exists for the rest
        // of this call.
        Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localRotation = localRot;
        go.transform.localScale = localScale;
        var r = go.GetComponent<MeshRenderer>();
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        var lamp = go.AddComponent<EmissiveLamp>();
        lamp._mat = new Material(FxAssets.LampTemplate);   // per lamp: each pulses independently
        r.sharedMaterial = lamp._mat;
        return lamp;
    }

    /// <summary>
    /// Update eases toward this target; SetInstant skips the ease.
    /// </summary>
    public void Set(Color hdr) => _target = hdr;
    public void SetInstant(Color hdr) { _target = hdr; _current = hdr; }

    private void Update() {
        // Exponential ease that does not depend on frame rate: at Speed 12 and 60 fps, each frame
        // closes about 18% of the remaining gap.
        _current = Color.Lerp(_current, _target, 1f - Mathf.Exp(-Speed * Time.deltaTime));
        var c = _current;
        if (Flicker > 0f) c *= 1f - Flicker * Mathf.PerlinNoise(Time.time * 23f, GetInstanceID() * 0.13f);
        // Dims to 15% for the second half of each cycle; at 2 Hz that is 0.25 s bright, then 0.25
        // s dim.
        if (BlinkHz > 0f && Mathf.Repeat(Time.time * BlinkHz, 1f) > 0.5f) c *= 0.15f;
        // Skip the material write once the colour has settled. Lerp never reaches the exact
        // target, so compare with a tolerance.
        if (Approximately(c, _lastWritten)) return;
        _lastWritten = c;
        _mat.SetColor("_EmissiveColor", c);
    }

    /// <summary>
    /// Alpha is ignored, and channel changes under 0.01 are not written.
    /// </summary>
    private static bool Approximately(Color a, Color b) =>
        Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f && Mathf.Abs(a.b - b.b) < 0.01f;

    /// <summary>
    /// The material was cloned in Create, so it is not cleaned up with the GameObject and must be
    /// destroyed here.
    /// </summary>
    private void OnDestroy() { if (_mat != null) Destroy(_mat); }
}
