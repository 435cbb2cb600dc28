// Stand-in for UnityEngine's components: rendering, audio, lights, particles, animation, input, events
// and a small box-collider physics. Rendering, audio, particles and lights only keep the values set on them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering { public enum IndexFormat { UInt16, UInt32 } public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } }

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity, range, volumetricDimmer, shadowDimmer;
        public bool affectsVolumetric;
        public void SetIntensity(float v) => intensity = v;
        public void SetRange(float v) => range = v;
        /// <summary>
        /// Shadows are left as they are in this stub; HDRP turns them on or off.
        /// </summary>
        public void EnableShadows(bool on) { }
    }
}

namespace UnityEngine.Audio { public class AudioMixerGroup : Object { } }

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _calls = new();
        public void AddListener(Action a) => _calls.Add(a);
        public void RemoveListener(Action a) => _calls.Remove(a);
        public void Invoke() { foreach (var c in _calls.ToList()) c(); }
    }
    public class UnityEvent<T>
    {
        private readonly List<Action<T>> _calls = new();
        public void AddListener(Action<T> a) => _calls.Add(a);
        public void RemoveListener(Action<T> a) => _calls.Remove(a);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T v) { foreach (var c in _calls.ToList()) c(v); }
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public string name;
        public bool pressed;
        public bool WasPressedThisFrame() => pressed;
        public struct CallbackContext { public bool performed; public bool canceled; }
    }
    public class InputActionAsset
    {
        public readonly List<InputAction> actions = new();
        /// <summary>
        /// throwIfNotFound is ignored, so a missing name always gives null; the Input System throws
        /// in that case when the flag is true.
        /// </summary>
        public InputAction FindAction(string name, bool throwIfNotFound = false) => actions.FirstOrDefault(a => a.name == name);
    }
    public static class InputSystem { public static InputActionAsset actions = new(); }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32, ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ParticleSystemSimulationSpace { Local, World }

    /// <summary>
    /// Always returns a new shader with the given name; Unity returns null when no such shader is
    /// found.
    /// </summary>
    public class Shader : Object { public static Shader Find(string name) => new() { name = name }; }
    public class Texture : Object { public int width = 2, height = 2; public TextureWrapMode wrapMode; public FilterMode filterMode; public int anisoLevel; }
    public class Texture2D : Texture
    {
        public Texture2D(int w, int h, TextureFormat f = TextureFormat.RGBA32, bool mipChain = true, bool linear = false) { width = w; height = h; }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        /// <summary>
        /// SetPixel and Apply store nothing in this stub; in Unity they write and upload pixel
        /// data.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { }
    }
    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG header.</summary>
        public static bool LoadImage(Texture2D t, byte[] data, bool markNonReadable = false)
        {
            // Only a PNG header is read, and only for width and height; Unity decodes the whole
            // image, JPG included, into the texture.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            t.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            t.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// pivot and pixels-per-unit are dropped in this stub, unlike Unity's Sprite.
        /// </summary>
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu = 100f) => new() { texture = t, rect = r };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new();
        private readonly HashSet<string> _keywords = new();
        public Shader shader;
        public Material(Shader s)
        {
            shader = s;
            foreach (var p in new[] { "_BaseColor", "_Color", "_Metallic", "_Smoothness", "_EmissiveColor", "_BaseColorMap", "_MainTex", "_NormalMap", "_MaskMap", "_EmissiveColorMap", "_DetailMap" })
                _props[p] = null;
        }
        public Material(Material m) { shader = m.shader; name = m.name; foreach (var p in m._props) _props[p.Key] = p.Value; }
        public bool HasProperty(string p) => _props.ContainsKey(p);
        public void SetColor(string p, Color c) => _props[p] = c;
        public Color GetColor(string p) => _props.TryGetValue(p, out var v) && v is Color c ? c : Color.black;
        public void SetFloat(string p, float f) => _props[p] = f;
        public float GetFloat(string p) => _props.TryGetValue(p, out var v) && v is float f ? f : 0f;
        public void SetTexture(string p, Texture t) => _props[p] = t;
        public Texture GetTexture(string p) => _props.TryGetValue(p, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    }

    public class Mesh : Object
    {
        private readonly List<int[]> _subs = new() { Array.Empty<int>() };
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Vector3[] normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;
        public int subMeshCount { get => _subs.Count; set { while (_subs.Count < value) _subs.Add(Array.Empty<int>()); if (_subs.Count > value) _subs.RemoveRange(value, _subs.Count - value); } }
        public int[] triangles { get => _subs.SelectMany(s => s).ToArray(); set { subMeshCount = 1; _subs[0] = value; } }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        /// <summary>
        /// calculateBounds is ignored, so bounds stay as they were; Unity recalculates them by
        /// default.
        /// </summary>
        public void SetTriangles(int[] t, int sub, bool calculateBounds = true) => _subs[sub] = t;
        public int[] GetTriangles(int sub) => _subs[sub];
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices) { lo = new(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z)); hi = new(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z)); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
        /// <summary>
        /// Gives zero vectors instead of normals computed from the triangles, as Unity does.
        /// </summary>
        public void RecalculateNormals() { if (normals.Length != vertices.Length) normals = new Vector3[vertices.Length]; }
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Material material { get { if (sharedMaterial != null && !sharedMaterial.name.EndsWith("(Instance)")) sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" }; return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        /// <summary>
        /// A unit box at the position, unlike Unity's bounds, which come from the mesh in world
        /// space.
        /// </summary>
        public Bounds bounds => new(transform.position, Vector3.one);
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; public bool receiveShadows = true;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; public Transform[] bones = Array.Empty<Transform>(); public Transform rootBone; }
    public class LineRenderer : Renderer
    {
        public int positionCount; public float widthMultiplier, startWidth, endWidth; public bool useWorldSpace;
        private Vector3[] _points = Array.Empty<Vector3>();
        public void SetPositions(Vector3[] p) { _points = p.ToArray(); positionCount = p.Length; }
        public void SetPosition(int i, Vector3 p) { if (_points.Length < positionCount) Array.Resize(ref _points, positionCount); _points[i] = p; }
    }

    public class AudioClip : Object { public float length = 1f; }
    public class AudioSource : Behaviour
    {
        public AudioClip clip; public bool playOnAwake = true, loop, spatialize, mute; public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread, time;
        public AudioRolloffMode rolloffMode; public int priority = 128; public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying never turns false when a clip ends, as it does in Unity; PlayOneShot and
        /// PlayClipAtPoint make no sound.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void PlayOneShot(AudioClip c, float v = 1f) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 p, float v = 1f) { }
    }

    public class Light : Behaviour
    {
        public float intensity = 1f, range = 10f, spotAngle = 30f, bounceIntensity; public Color color = Color.white; public LightType type = LightType.Point; public LightShadows shadows; public int cullingMask = -1;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> _p = new();
        public float speed = 1f;
        public void SetBool(string n, bool v) => _p[n] = v;
        public bool GetBool(string n) => _p.TryGetValue(n, out var v) && v is bool b && b;
        public void SetTrigger(string n) => _p[n] = true;
        public void ResetTrigger(string n) => _p.Remove(n);
        public void SetFloat(string n, float v) => _p[n] = v;
        public void SetInteger(string n, int v) => _p[n] = v;
        public void Play(string n) { }
    }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// The two-value constructor keeps only the second value, unlike Unity's random range
        /// between the two.
        /// </summary>
        public struct MinMaxCurve { public float constant; public MinMaxCurve(float c) { constant = c; } public MinMaxCurve(float a, float b) { constant = b; } public static implicit operator MinMaxCurve(float c) => new(c); }
        public struct Burst { public float time; public MinMaxCurve count; public Burst(float t, short count) { time = t; this.count = count; } }
        public struct MainModule
        {
            internal ParticleSystem ps;
            public bool loop { get => ps._loop; set => ps._loop = value; }
            public bool playOnAwake { get => ps._playOnAwake; set => ps._playOnAwake = value; }
            public int maxParticles { get => ps._max; set => ps._max = value; }
            public float startSpeedMultiplier { get => ps._speed; set => ps._speed = value; }
            public float duration { get => ps._duration; set => ps._duration = value; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
        }
        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps._emit; set => ps._emit = value; }
            public MinMaxCurve rateOverTime { get => ps._rate; set => ps._rate = value; }
            public int burstCount => ps._bursts.Length;
            public void SetBursts(Burst[] b) => ps._bursts = b.ToArray();
            public void SetBurst(int i, Burst b) => ps._bursts[i] = b;
            public Burst GetBurst(int i) => ps._bursts[i];
        }
        internal bool _loop, _playOnAwake = true, _emit = true; internal int _max = 1000; internal float _speed = 1f, _duration = 5f; internal MinMaxCurve _rate; internal Burst[] _bursts = Array.Empty<Burst>();
        public MainModule main => new() { ps = this };
        public EmissionModule emission => new() { ps = this };
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Emit(int count) { }
        public void Clear() { }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal; public float distance; public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Bounds bounds => new(transform.position, Vector3.one);
        /// <summary>Ray against this collider's box in its local space.</summary>
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!Box(out Vector3 center, out Vector3 size)) return false;
            Vector3 o = transform.InverseTransformPoint(ray.origin) - center, d = transform.InverseTransformVector(ray.direction);
            float tmin = 0f, tmax = float.PositiveInfinity; int axis = -1; float sign = 1;
            for (int i = 0; i < 3; i++)
            {
                float h = size[i] * 0.5f;
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < -h || o[i] > h) return false; continue; }
                float t1 = (-h - o[i]) / d[i], t2 = (h - o[i]) / d[i], s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0) return false; // as in Unity, a ray that starts inside the box does not hit it
            Vector3 local = o + d * tmin + center;
            Vector3 point = transform.TransformPoint(local);
            float dist = (point - ray.origin).magnitude;
            if (dist > maxDistance) return false;
            Vector3 n = Vector3.zero; n[axis] = sign;
            hit = new RaycastHit { point = point, distance = dist, collider = this, normal = transform.TransformDirection(n).normalized };
            return true;
        }
        /// <summary>
        /// Every collider other than a box or character controller is raycast as a unit box,
        /// whatever its real shape.
        /// </summary>
        internal virtual bool Box(out Vector3 center, out Vector3 size) { center = Vector3.zero; size = Vector3.one; return true; }
    }
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override bool Box(out Vector3 c, out Vector3 s) { c = center; s = size; return true; }
    }
    public class SphereCollider : Collider { public float radius = 0.5f; public Vector3 center; }
    public class CapsuleCollider : Collider { public float radius = 0.5f, height = 2f; public Vector3 center; }
    public class MeshCollider : Collider { public Mesh sharedMesh; public bool convex; }
    public class Rigidbody : Component { public bool isKinematic, useGravity = true; public Vector3 velocity; }
    public class CharacterController : Collider
    {
        public float radius = 0.4f, height = 2f;
        public new Bounds bounds => new(transform.position + Vector3.up * (height * 0.5f), new Vector3(radius * 2, height, radius * 2));
        /// <summary>
        /// Moves without any collision, unlike Unity's CharacterController.
        /// </summary>
        public void Move(Vector3 motion) => transform.position += motion;
        internal override bool Box(out Vector3 c, out Vector3 s) { c = Vector3.up * (height * 0.5f); s = new Vector3(radius * 2, height, radius * 2); return true; }
    }

    /// <summary>Physics over the enabled box colliders of the loaded scenes.</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        private static IEnumerable<RaycastHit> All(Ray ray, float max, int mask, QueryTriggerInteraction q)
        {
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (mask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                // These are skipped here, while Unity raycasts do hit character controllers and
                // mesh colliders.
                if (c is CharacterController || c is MeshCollider) continue;
                if (c.Raycast(ray, out var hit, max)) yield return hit;
            }
        }
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, dir), out hit, max, mask, q);
        public static bool Raycast(Ray ray, out RaycastHit hit, float max, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = All(ray, max, mask, q).OrderBy(h => h.distance).ToList();
            hit = hits.FirstOrDefault();
            return hits.Count > 0;
        }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float max, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var h in All(ray, max, mask, q)) { if (n == results.Length) break; results[n++] = h; }
            return n;
        }
        public static bool CapsuleCast(Vector3 p1, Vector3 p2, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray((p1 + p2) * 0.5f, dir), out _, max + radius, mask, q);
    }

    public class Camera : Behaviour { public float fieldOfView = 60f; public static Camera main; }
    public class RectTransform : Transform { public Rect rect = new(0, 0, 400, 30); }
}
