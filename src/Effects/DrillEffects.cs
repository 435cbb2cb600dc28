/*
 * Drives the sounds, lights, particles and shakes for one drill rig from two kinds of input: slot
 * insert and remove calls, and a per-frame Tick carrying the network handler, pose and phase. Init
 * must run first, because every other path reads the rig, the audio loops and the lamps it builds.
 * PlayInsert and PlayRemove start timed coroutines, one tracked per slot, and raise flags such as
 * _connecting, _turningKey, _repairingCable and _batterySequenceRunning. Tick and UpdateLamps read
 * those flags so the steady ambience and lamp states wait until an animation ends. Jolt state set
 * by the inserts is exposed through JoltOffset as a decaying offset.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TheDrill.Drill;
using TheDrill.Networking;
using UnityEngine;

namespace TheDrill.Effects
{
    // The visible side of the drill: arrival sounds for every slotted item, sparks when
    // hardware mates, head heat and sparks while it works, flickering platform lights,
    // and camera shake near the machine.
    public class DrillEffects : MonoBehaviour
    {
        // ---- display constants ------------------------------------------------

        private static readonly Vector3 HeadTip = new Vector3(0f, 0f, 5.15f);
        /// <summary>
        /// Body-local point used both for the knob glow light and, through Body.TransformPoint, as
        /// the position of the start-up pull sound.
        /// </summary>
        private static readonly Vector3 KnobTop = new Vector3(0f, 2.20f, 0.40f);
        /// <summary>
        /// The two apparatus slots that Tick walks every frame to keep their hum and glow in step
        /// with whether the slot is filled.
        /// </summary>
        private static readonly DrillSlotId[] ApparatusSlots =
        {
            DrillSlotId.ApparatusRear, DrillSlotId.ApparatusFront
        };

        // Gauge bar: grows along local Z from GaugeZ0 toward GaugeZ1.
        private const float GaugeY = 1.992f;
        /// <summary>
        /// Near end of the gauge bar; UpdateLamps keeps the bar's back edge pinned here while its
        /// length changes.
        /// </summary>
        private const float GaugeZ0 = 1.330f;
        /// <summary>
        /// Full-scale end; the usable span is 1.655 - 1.330 = 0.325 units along local Z.
        /// </summary>
        private const float GaugeZ1 = 1.655f;
        /// <summary>
        /// Bar width on local X, reapplied each frame when UpdateLamps rescales the bar.
        /// </summary>
        private const float GaugeWidth = 0.12f;

        /// <summary>
        /// Channel values above 1 give bright emissive colours; call sites scale them further, for
        /// example by 1.3 during the battery sequence or 0.6 for the blinking red lamp.
        /// </summary>
        private static readonly Color LampRed = new Color(5f, 0.25f, 0.15f, 1f);
        private static readonly Color LampYellow = new Color(5f, 3.8f, 0.60f, 1f);
        private static readonly Color LampGreen = new Color(0.4f, 5f, 0.6f, 1f);
        /// <summary>
        /// Used only by the per-socket part lamps.
        /// </summary>
        private static readonly Color LampAmber = new Color(5f, 4.4f, 1.35f, 1f);

        // ---- per-rig state --------------------------------------------------

        private DrillRig _rig;
        /// <summary>
        /// One-shot player created in Init; every Sfx call goes through it after the Enabled check
        /// and a small random pitch jitter.
        /// </summary>
        private FxAudio _sfx;
        /// <summary>
        /// Looping sounds are driven only by the TargetVolume and TargetPitch values that Tick
        /// sets, followed by a Tick(dt) call on each loop.
        /// </summary>
        private FxLoop _powerHum;
        private FxLoop _engine;
        /// <summary>
        /// Sits at the head tip and is only given a non-zero volume during the Drilling phase.
        /// </summary>
        private FxLoop _grind;
        /// <summary>
        /// Stays null when the rig has no PumpKey anchor, and Tick skips all pump handling in that
        /// case.
        /// </summary>
        private FxLoop _pump;
        /// <summary>
        /// True from the start of a key insert until TurnKey finishes or CancelInsert runs; while
        /// set, the pump is not treated as running.
        /// </summary>
        private bool _turningKey;
        /// <summary>
        /// Same role as _turningKey for the cable repair animation.
        /// </summary>
        private bool _repairingCable;
        /// <summary>
        /// Raised by a key or cable insert and cleared by Tick the first time the pump counts as
        /// running, so the start-up sounds play once per insert.
        /// </summary>
        private bool _pumpStartPending;
        /// <summary>
        /// Running power-down lamp sequence; a battery insert or a second removal stops it so two
        /// lamp sequences never interleave.
        /// </summary>
        private Coroutine _batteryShutdown;

        /// <summary>
        /// At most one running insert coroutine per slot; CancelInsert stops the previous one
        /// before a new insert or removal for the same slot begins.
        /// </summary>
        private readonly Dictionary<DrillSlotId, Coroutine> _inserts = new Dictionary<DrillSlotId, Coroutine>();
        /// <summary>
        /// Apparatus slots still mid-insert; Tick treats them as not alive, so steady ambience
        /// waits until InsertApparatus reaches its end.
        /// </summary>
        private readonly HashSet<DrillSlotId> _connecting = new HashSet<DrillSlotId>();
        /// <summary>
        /// Hums and glows are created lazily per apparatus slot and reused on later inserts; after
        /// a removal they remain and Tick drives their targets to zero.
        /// </summary>
        private readonly Dictionary<DrillSlotId, FxLoop> _apparatusHums = new Dictionary<DrillSlotId, FxLoop>();
        private readonly Dictionary<DrillSlotId, FxLight> _slotGlows = new Dictionary<DrillSlotId, FxLight>();
        /// <summary>
        /// One small LED per socket in the offsets table of BuildLamps; null results from Create
        /// are left out.
        /// </summary>
        private readonly Dictionary<DrillSlotId, EmissiveLamp> _partLamps = new Dictionary<DrillSlotId, EmissiveLamp>();

        private FxLight _knobGlow;
        private FxLight _headGlow;
        private EmissiveLamp _gaugeBar;
        private EmissiveLamp _lampRed;
        private EmissiveLamp _lampYellow;
        private EmissiveLamp _lampGreen;

        private ParticleSystem _headSparks;
        /// <summary>
        /// Per-renderer material instance created in BuildHead and destroyed in OnDestroy.
        /// </summary>
        private Material _headMaterial;
        /// <summary>
        /// Original emissive colour, so each frame's heat glow is added to this base rather than
        /// piling onto the last frame's result.
        /// </summary>
        private Color _headEmissiveBase;

        /// <summary>
        /// Parallel arrays, empty when no platform light group is found, which makes flicker a
        /// no-op.
        /// </summary>
        private Light[] _platformLights = new Light[0];
        /// <summary>
        /// Snapshot of each light's starting intensity; flicker always scales from these values, so
        /// repeated flickers never drift the lights darker.
        /// </summary>
        private float[] _platformBase = new float[0];
        private Coroutine _flicker;

        /// <summary>
        /// 0..1 power shown on the hum, gauge and red lamp, eased toward the real value in Tick.
        /// </summary>
        private float _displayPower;
        /// <summary>
        /// 0..1 head temperature, updated every frame in Tick whether or not the player is near.
        /// </summary>
        private float _heat;
        private DrillPhase _phase;
        /// <summary>
        /// False until the first Tick, so the first phase seen is recorded without being treated as
        /// a live transition.
        /// </summary>
        private bool _phaseKnown;
        /// <summary>
        /// While true, UpdateLamps leaves the red, yellow and green lamps to the running battery
        /// sequence.
        /// </summary>
        private bool _batterySequenceRunning;
        /// <summary>
        /// Next Time.time at which a random crumble sound or head spark may fire; the same pattern
        /// applies to the next camera shake.
        /// </summary>
        private float _nextCrumble;
        private float _nextHeadSpark;
        private float _nextCamShake;
        /// <summary>
        /// Mirrors the last constant-shake request so SetConstantShake only calls the HUD on an
        /// actual change.
        /// </summary>
        private bool _constantShake;
        private Vector3 _joltDir;
        private float _joltAmp;
        /// <summary>
        /// Starts past the 1 s cutoff in JoltOffset, so the offset stays zero until the first Jolt.
        /// </summary>
        private float _joltTime = 99f;

        // ---- setup ----------------------------------------------------------

        public void Init(DrillRig rig)
        {
            // Every other member reads _rig, so this assignment has to come before the builders
            // below.
            _rig = rig;
            // Passes null as the material when the body has no Renderer.
            FxAssets.Resolve(rig.Root, rig.Body.GetComponent<Renderer>()?.sharedMaterial);

            // Parenting to the rig's Mover keeps one-shot sounds attached to the moving part of
            // the drill.
            Transform audioParent = new GameObject("TheDrill_Audio").transform;
            audioParent.SetParent(rig.Mover, false);   // travel with the drill; spatial
            _sfx = new FxAudio(audioParent, 8);

            // Each loop gets candidate clip names and a range; the speed values are set once here
            // and only targets change afterwards.
            _powerHum = new FxLoop(Body, "TheDrill_PowerHum",
                FxAssets.Clip("BreakerBoxHum", "LungMachine", "UVLightHum"), 18f)
            { VolumeSpeed = 0.4f };
            _powerHum.Transform.localPosition = new Vector3(0f, -1.0f, -1f);
            _engine = new FxLoop(Body, "TheDrill_Engine",
                FxAssets.Clip("Cruiser_EngineRun2", "Cruiser_EngineRun", "BigMachineRoom1"), 55f)
            { VolumeSpeed = 0.8f, PitchSpeed = 0.35f };
            _engine.Transform.localPosition = new Vector3(0f, -2.2f, 0f);
            _grind = new FxLoop(Body, "TheDrill_Grind",
                FxAssets.Clip("BurrowingRumble1", "BurrowingRumble2", "Rumble2Local", "BigMachineRoom3"), 45f)
            { VolumeSpeed = 0.5f };
            _grind.Transform.localPosition = HeadTip;

            // The pump loop exists only when the rig exposes a PumpKey anchor; its sound is placed
            // at that anchor.
            if (rig.TryGetAnchor(DrillSlotId.PumpKey, out Transform key))
            {
                _pump = new FxLoop(key, "TheDrill_Pump",
                    FxAssets.Clip("BreakerBoxHum", "LungMachine"), 15f);
            }

            // BuildHead and BuildPlatformLights both use _rig, which was set above.
            BuildLamps();
            BuildHead();
            BuildPlatformLights();
        }

        /// <summary>
        /// Releases any constant camera shake so the local camera is not left shaking after the rig
        /// goes, and frees the material instance BuildHead made.
        /// </summary>
        private void OnDestroy()
        {
            if (_constantShake) SetConstantShake(false);
            if (_headMaterial != null) Destroy(_headMaterial);
        }

        private void BuildLamps()
        {

            // Rotating -90 degrees about X lays each cylinder's axis along local -Z; with the thin
            // Y scale that gives flat discs on the panel.
            Quaternion flat = Quaternion.Euler(-90f, 0f, 0f);
            Vector3 scale = new Vector3(0.05f, 0.004f, 0.05f);
            _lampRed = EmissiveLamp.Create(Body, "TheDrill_LampRed", PrimitiveType.Cylinder,
                new Vector3(0.116f, -0.304f, -4.103f), flat, scale);
            _lampYellow = EmissiveLamp.Create(Body, "TheDrill_LampYellow", PrimitiveType.Cylinder,
                new Vector3(0.211f, -0.305f, -4.094f), flat, scale * 0.85f);
            _lampGreen = EmissiveLamp.Create(Body, "TheDrill_LampGreen", PrimitiveType.Cylinder,
                new Vector3(0.296f, -0.305f, -4.094f), flat, scale * 0.85f);

            // X and Y positions on the panel face for each socket LED; all share the same Z depth
            // below.
            Dictionary<DrillSlotId, Vector2> offsets = new Dictionary<DrillSlotId, Vector2>
            {
                { DrillSlotId.ApparatusRear, new Vector2(-0.499f, 0.094f) },
                { DrillSlotId.ApparatusFront, new Vector2(-0.421f, 0.094f) },
                { DrillSlotId.DataChip, new Vector2(-0.499f, -0.081f) },
                { DrillSlotId.PumpCable, new Vector2(-0.421f, -0.081f) },
            };
            foreach (KeyValuePair<DrillSlotId, Vector2> entry in offsets)
            {
                EmissiveLamp led = EmissiveLamp.Create(Body, "TheDrill_PartLamp_" + entry.Key,
                    PrimitiveType.Cylinder, new Vector3(entry.Value.x, entry.Value.y, -4.135f),
                    flat, scale);
                // Only successfully created lamps are stored, so UpdateLamps can use every entry
                // without a null check.
                if (led != null) _partLamps[entry.Key] = led;
            }

            // Pressure gauge: grows outward from its anchor corner.
            _gaugeBar = EmissiveLamp.Create(Body, "TheDrill_GaugeBar",
                PrimitiveType.Cube, new Vector3(0f, GaugeY, GaugeZ0),
                Quaternion.identity, new Vector3(GaugeWidth, 0.004f, 0.001f));
            if (_gaugeBar != null) _gaugeBar.Speed = 6f;

            // Small warm light above the knob; Tick turns its target up only during the Armed
            // phase.
            _knobGlow = FxLight.Create(Body, KnobTop, new Color(1f, 0.8f, 0.45f),
                intensity: 0.35f, range: 0.5f);
            if (_knobGlow != null) _knobGlow.Pulse = 0.8f;
        }

        private void BuildHead()
        {
            Transform head = _rig.HeadSpinner;
            Renderer headRenderer = head != null ? head.GetComponent<Renderer>() : null;
            if (headRenderer != null)
            {
                _headMaterial = headRenderer.material;   // instance, so the shared material stays untouched
                // Falls back to black when the shader has no _EmissiveColor, and UpdateHead checks
                // the same property before writing.
                _headEmissiveBase = _headMaterial.HasProperty("_EmissiveColor")
                    ? _headMaterial.GetColor("_EmissiveColor") : Color.black;
            }

            // Placed 0.4 units beyond the head tip along local Z.
            _headGlow = FxLight.Create(Body, HeadTip + new Vector3(0f, 0f, 0.4f),
                new Color(1f, 0.55f, 0.2f), intensity: 0.6f, range: 0.9f);

            // The particle setting is read once here, so turning particles on later does not add
            // the head emitter.
            if (FxAssets.SparkPrefab != null && Plugin.Cfg.EffectParticles.Value)
            {
                GameObject emitter = Instantiate(FxAssets.SparkPrefab, Body);
                emitter.name = "TheDrill_HeadSparks";
                emitter.transform.localPosition = HeadTip;
                emitter.transform.localRotation = Quaternion.identity;
                foreach (Light light in emitter.GetComponentsInChildren<Light>(true))
                    light.gameObject.SetActive(false);   // particles only

                // The emitter is set to loop but starts with no bursts and zero rate, so
                // UpdateHead's rateOverTime alone decides when sparks appear.
                _headSparks = emitter.GetComponent<ParticleSystem>();
                ParticleSystem.MainModule main = _headSparks.main;
                main.loop = true;
                main.maxParticles = 60;
                main.startSpeedMultiplier = 0.7f;

                // Nothing until the drill is actually boring.
                main.playOnAwake = false;
                ParticleSystem.EmissionModule emission = _headSparks.emission;
                emission.SetBursts(new ParticleSystem.Burst[0]);
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
                emitter.SetActive(true);
                // Playing now means a later rate change in UpdateHead produces particles straight
                // away, with no separate start call.
                _headSparks.Play();
            }
        }

        private void BuildPlatformLights()
        {
            // Looks for a child named DrillPlatformLights under the rig root's parent, and
            // includes inactive lights.
            Transform group = _rig.Root.parent != null ? _rig.Root.parent.Find("DrillPlatformLights") : null;
            // Without that group the arrays stay empty and FlickerPlatformLights returns early.
            if (group == null) return;
            _platformLights = group.GetComponentsInChildren<Light>(true);
            _platformBase = _platformLights.Select(l => l.intensity).ToArray();
        }

        // ---- one-shot sounds -------------------------------------------------

        private void Sfx(AudioClip clip, Vector3 pos, float volume = 1f, float pitch = 1f, float range = 30f)
        {
            if (!Enabled) return;
            // Pitch is jittered by up to 4% either way, so repeated clips do not sound identical.
            _sfx.Play(clip, pos, volume, pitch * Random.Range(0.96f, 1.04f), range);
        }

        // ---- public effect primitives ----------------------------------------

        // Spark burst. `strength` 0 is a faint plink, 1 is a full shower. Shadows off.
        public static void Sparks(Vector3 position, Vector3 direction, float strength = 1f)
        {
            // Needs both the master effects switch and the particle switch on, plus a loaded
            // prefab; otherwise nothing is spawned.
            if (!Plugin.Cfg.EffectsEnabled.Value || !Plugin.Cfg.EffectParticles.Value
                || FxAssets.SparkPrefab == null) return;
            // LookRotation needs a non-zero vector, so a zero direction falls back to straight up.
            GameObject burst = Instantiate(FxAssets.SparkPrefab, position,
                Quaternion.LookRotation(direction.sqrMagnitude > 0f ? direction : Vector3.up));
            burst.name = "TheDrill_SparkBurst";

            ParticleSystem ps = burst.GetComponent<ParticleSystem>();
            // At strength 0.99 or more the prefab's own speed and burst are kept; below that both
            // are scaled, for example 0.25 gives a speed factor Lerp(0.4,1,0.25)=0.55 and a burst
            // of 7.5 to 8.75 particles.
            if (ps != null && strength < 0.99f)
            {
                ParticleSystem.MainModule main = ps.main;
                main.startSpeedMultiplier *= Mathf.Lerp(0.4f, 1f, strength);
                ParticleSystem.EmissionModule emission = ps.emission;
                if (emission.burstCount > 0)
                {
                    ParticleSystem.Burst burstShape = emission.GetBurst(0);
                    burstShape.count = new ParticleSystem.MinMaxCurve(
                        Mathf.Max(4f, 30f * strength), Mathf.Max(6f, 35f * strength));
                    emission.SetBurst(0, burstShape);
                }
            }

            Light[] lights = burst.GetComponentsInChildren<Light>(true);
            foreach (Light light in lights)
            {
                // Scales light intensity from 25% at strength 0 up to unchanged at strength 1,
                // even when the particle branch above was skipped.
                light.intensity *= Mathf.Lerp(0.25f, 1f, strength);
                light.shadows = LightShadows.None;
                // With effect lights off, the lights still exist but are disabled.
                if (!Plugin.Cfg.EffectLights.Value) light.enabled = false;
            }

            burst.SetActive(true);
            // Each burst removes itself after 2 seconds.
            Destroy(burst, 2f);
        }

        // Small pulse on the rig, damped like a struck machine. Used on latches and
        // connections. Cheap and always on.
        private void Jolt(Vector3 localDir, float amplitude)
        {
            // Normalizing a zero vector gives zero, which yields no offset; a new Jolt restarts
            // the timer and replaces any jolt in progress.
            _joltDir = localDir.normalized;
            _joltAmp = amplitude;
            _joltTime = 0f;
        }

        public Vector3 JoltOffset
        {
            get
            {
                if (_joltTime > 1f) return Vector3.zero;
                // Damped sine, for example 0.025 amplitude at t=0.03 s gives 0.025 x exp(-0.27) x
                // sin(1.65), about 0.019; after 1 s it returns exactly zero.
                return _joltDir * (_joltAmp * Mathf.Exp(-_joltTime * 9f) * Mathf.Sin(_joltTime * 55f));
            }
        }

        private Transform Body => _rig.Body;
        private Vector3 HeadWorld => Body.TransformPoint(HeadTip);
        private bool Enabled => Plugin.Cfg.EffectsEnabled.Value;

        // Platform lights gutter once as a parts socket closes — classic arcing panel.
        private void FlickerPlatformLights(float strength)
        {
            // Restarting stops the previous flicker so two routines never write the light
            // intensities at once.
            if (!Enabled || _platformLights.Length == 0) return;
            if (_flicker != null) StopCoroutine(_flicker);
            _flicker = StartCoroutine(FlickerRoutine(strength));
        }

        private IEnumerator FlickerRoutine(float strength)
        {
            // Intensity multipliers paired with hold times; the whole flicker lasts 0.38 s and the
            // final step of 1 restores the base intensities.
            float[] pattern = { 0.15f, 1f, 0.35f, 1f, 0.6f, 1f };
            float[] times = { 0.06f, 0.08f, 0.05f, 0.12f, 0.07f, 0f };
            for (int i = 0; i < pattern.Length; i++)
            {
                // Strength blends each step toward full brightness, for example strength 0.8 turns
                // the 0.15 step into 1 + (0.15 - 1) x 0.8 = 0.32.
                float amount = Mathf.Lerp(1f, pattern[i], strength);
                for (int j = 0; j < _platformLights.Length; j++)
                    if (_platformLights[j] != null) _platformLights[j].intensity = _platformBase[j] * amount;
                if (times[i] > 0f) yield return new WaitForSeconds(times[i]);
            }
            _flicker = null;
        }

        // While the hull audibly groans under the drill, the whole ship shakes
        // (ScreenShakeType.Constant). Applied locally, like everything else visual.
        private void SetConstantShake(bool on)
        {
            // Returns when nothing changes, so calling this every frame does not retrigger the HUD
            // shake.
            if (_constantShake == on || HUDManager.Instance == null) return;
            _constantShake = on;
            // Turning off requests a Big shake and then clears the animator's ShakingConstant
            // flag.
            HUDManager.Instance.ShakeCamera(on ? ScreenShakeType.Constant : ScreenShakeType.Big);
            if (!on && HUDManager.Instance.playerScreenShakeAnimator != null)
                HUDManager.Instance.playerScreenShakeAnimator.SetBool("ShakingConstant", false);
        }

        // ==================== slot mate/unmate ====================

        public void PlayInsert(DrillSlotDefinition def, Transform anchor, GameObject visual)
        {
            // Cancelling first clears stale flags and stops any older animation for this slot,
            // even when effects are disabled.
            CancelInsert(def.Id);
            // With effects off the visual stays where the caller placed it and no flags are
            // raised.
            if (!Enabled) return;

            switch (def.Id)
            {
                case DrillSlotId.ApparatusRear:
                case DrillSlotId.ApparatusFront:
                    // Marked connecting before the coroutine starts, so the same frame's Tick does
                    // not build steady ambience early.
                    _connecting.Add(def.Id);
                    _inserts[def.Id] = StartCoroutine(InsertApparatus(def, anchor, visual));
                    break;
                case DrillSlotId.DataChip:
                    _inserts[def.Id] = StartCoroutine(InsertDataChip(anchor, visual));
                    break;
                case DrillSlotId.Battery:
                    // A new battery stops any running power-down so its lamps do not fight the
                    // power-up sequence.
                    if (_batteryShutdown != null) StopCoroutine(_batteryShutdown);
                    _batteryShutdown = null;
                    _inserts[def.Id] = StartCoroutine(InsertBattery(anchor, visual));
                    break;
                case DrillSlotId.PumpCable:
                    // Both pump inserts arm the one-time pump start sound, which Tick plays once
                    // key and cable are both present.
                    _repairingCable = true;
                    _pumpStartPending = true;
                    _inserts[def.Id] = StartCoroutine(RepairCable(anchor));
                    break;
                case DrillSlotId.PumpKey:
                    _turningKey = true;
                    _pumpStartPending = true;
                    _inserts[def.Id] = StartCoroutine(TurnKey(anchor, visual));
                    break;
                default:
                    // Slots without a dedicated routine just ease into their seat from 0.25 units
                    // out over 0.25 s.
                    _inserts[def.Id] = StartCoroutine(Slide(visual, 0.25f, 0.25f));
                    break;
            }
        }

        private void CancelInsert(DrillSlotId id)
        {
            // A stopped coroutine never reaches its own clean-up lines, so the flags it would have
            // cleared are reset here instead.
            if (_inserts.TryGetValue(id, out Coroutine running)) StopCoroutine(running);
            _inserts.Remove(id);
            _connecting.Remove(id);
            if (id == DrillSlotId.PumpKey) _turningKey = false;
            if (id == DrillSlotId.PumpCable) _repairingCable = false;
            if (id == DrillSlotId.Battery) _batterySequenceRunning = false;
        }

        private IEnumerator TurnKey(Transform anchor, GameObject visual)
        {
            // Starts the key upright so the turn below always begins from the same angle.
            if (visual != null) visual.transform.localRotation = Quaternion.identity;
            Sfx(FxAssets.Clip("Cruiser_InsertKey", "SmallClick"), anchor.position, pitch: 1f);
            // Yielding a nested IEnumerator makes Unity run it to completion before the next step.
            yield return Slide(visual, 0.14f, 0.20f);
            // Turns the key 90 degrees about its local forward axis after it seats.
            yield return RotateKey(visual, 90f);
            Sfx(FxAssets.Clip("DoorUnlock", "TurnCrank1"), anchor.position, volume: 0.85f);
            _turningKey = false;
        }

        private static IEnumerator RotateKey(GameObject visual, float degrees)
        {
            if (visual == null) yield break;
            Quaternion from = visual.transform.localRotation;
            Quaternion to = Quaternion.AngleAxis(degrees, Vector3.forward);
            const float duration = 0.2f;
            // The loop ends early if the visual is destroyed mid-turn; SmoothStep eases both the
            // start and the end of the 0.2 s turn.
            for (float t = 0; t < duration && visual != null; t += Time.deltaTime)
            {
                visual.transform.localRotation = Quaternion.Slerp(from, to, Mathf.SmoothStep(0f, 1f, t / duration));
                yield return null;
            }
            // Snaps to the exact angle, since the last frame of the loop can stop short of t equal
            // to duration.
            if (visual != null) visual.transform.localRotation = to;
        }

        public void PlayRemove(DrillSlotDefinition def, Transform anchor, GameObject visual)
        {
            CancelInsert(def.Id);
            if (!Enabled) { if (visual != null) Destroy(visual); return; }

            switch (def.Id)
            {
                case DrillSlotId.ApparatusRear:
                case DrillSlotId.ApparatusFront:
                {
                    Sfx(FxAssets.Clip("DisconnectLungDevice", "PullLever2"), anchor.position);
                    Sparks(anchor.position, anchor.forward, 0.9f);
                    FlickerPlatformLights(0.9f);
                    Sfx(FxAssets.Clip("LungMachineDisconnect", "BreakerLever2"), anchor.position, volume: 0.8f);
                    // The hum and glow are left in place; their speed values are raised here
                    // before Tick sets their targets to zero, and those raised values stay on the
                    // reused objects.
                    if (_apparatusHums.TryGetValue(def.Id, out FxLoop hum)) hum.VolumeSpeed = 1f;
                    if (_slotGlows.TryGetValue(def.Id, out FxLight glow)) glow.Speed = 1.8f;
                    break;
                }
                case DrillSlotId.Battery:
                    Sfx(FxAssets.Clip("BreakerLever2", "MetalClank1"), anchor.position);
                    if (_batteryShutdown != null) StopCoroutine(_batteryShutdown);
                    // Any earlier shutdown is stopped first, so only one power-down sequence runs.
                    _batteryShutdown = StartCoroutine(BatteryShutdown(anchor));
                    break;
                case DrillSlotId.PumpCable:
                    Sparks(anchor.position, anchor.forward, 0.6f);
                    Sfx(FxAssets.Clip("ShipTeleporterSpark", "BeeZap2"), anchor.position, volume: 0.65f);
                    break;
                default:
                    Sfx(FxAssets.Clip("SmallClick", "DoorUnlock"), anchor.position, volume: 0.8f, pitch: 0.85f);
                    break;
            }

            // Every removal ends with the withdraw animation, which destroys the visual
            // afterwards.
            if (visual != null) StartCoroutine(Withdraw(visual, def));
        }

        // Unmate animation: rotate back out first (keys), then slide well clear
        // before destroying the purely visual stand-in.
        private IEnumerator Withdraw(GameObject visual, DrillSlotDefinition def)
        {
            // Only definitions that turn after insert unwind to 0 degrees before sliding out.
            if (def.TurnAfterInsert) yield return RotateKey(visual, 0f);
            if (visual == null) yield break;

            Vector3 start = visual.transform.localPosition;
            const float duration = 0.24f;
            for (float t = 0; t < duration && visual != null; t += Time.deltaTime)
            {
                // Moves out along local +Z by InsertDepth + 0.1 over 0.24 s, measured from where
                // the visual sat when withdrawal began.
                visual.transform.localPosition = start + Vector3.forward
                    * Mathf.SmoothStep(0f, def.InsertDepth + 0.1f, t / duration);
                yield return null;
            }
            if (visual != null) Destroy(visual);
        }

        // Powering down: the lamps step green -> yellow -> red, then all go dark.
        private IEnumerator BatteryShutdown(Transform anchor)
        {
            // Holds off UpdateLamps for the roughly 0.8 s sequence.
            _batterySequenceRunning = true;
            EmissiveLamp[] lamps = { _lampGreen, _lampYellow, _lampRed };
            Color[] colors = { LampGreen, LampYellow, LampRed };
            // Runs one step more than there are lamps: steps 0 to 2 light green, yellow and red in
            // turn, and step 3 only blacks them all out; click pitch falls 1.2, 1.08, 0.96, 0.84.
            for (int i = 0; i <= lamps.Length; i++)
            {
                foreach (EmissiveLamp lamp in lamps)
                    if (lamp != null) { lamp.BlinkHz = 0f; lamp.Set(Color.black); }
                if (i < lamps.Length && lamps[i] != null) lamps[i].SetInstant(colors[i]);
                Sfx(FxAssets.Clip("SmallClick", "FlashlightClickMini"), anchor.position,
                    pitch: 1.2f - 0.12f * i, volume: 0.6f);
                yield return new WaitForSeconds(0.2f);
            }
            _batterySequenceRunning = false;
            _batteryShutdown = null;
        }


        // Shared slide: ease from `distance` ahead of the target seat down onto it.
        private IEnumerator Slide(GameObject visual, float distance, float duration)
        {
            // The visual's current local position is taken as its seat, so the caller must place
            // it there before starting the slide.
            if (visual == null) yield break;
            Transform t = visual.transform;
            Vector3 seat = t.localPosition;
            for (float e = 0f; e < duration; e += Time.deltaTime)
            {
                if (t == null) yield break;
                float p = e / duration;
                // Cubic ease-out plus a sine wobble; for example distance 0.35 at halfway gives
                // 0.35 x 0.125 - 0.021, about 0.023 units out.
                float eased = 1f - Mathf.Pow(1f - p, 3f);
                float wobble = Mathf.Sin(p * Mathf.PI) * 0.06f * distance;  // brief blur-nudge
                t.localPosition = seat + Vector3.forward * (distance * (1f - eased) - wobble);
                yield return null;
            }
            // Snaps onto the seat, since the loop's last frame can stop short of it.
            if (t != null) t.localPosition = seat;
        }

        private IEnumerator InsertApparatus(DrillSlotDefinition def, Transform anchor, GameObject visual)
        {
            // About 0.9 s passes between this connect sound and the steady ambience at the end.
            Sfx(FxAssets.ApparatusConnect, anchor.position);
            yield return Slide(visual, 0.35f, 0.30f);

            // Contact: spark plink + a short jolt on the rig.
            Sparks(anchor.position + anchor.forward * 0.05f, anchor.forward, 1f);
            Sfx(FxAssets.RandomClip("ShipTeleporterSpark", "BeeZap2", "BeeZap4"), anchor.position,
                volume: 0.55f);
            // The jolt direction is the anchor's back axis in its parent's frame.
            Jolt(anchor.localRotation * Vector3.back, 0.025f);

            yield return new WaitForSeconds(0.35f);
            FlickerPlatformLights(0.8f);
            Sfx(FxAssets.Clip("BreakerLever1", "PullLever2"), anchor.position, volume: 0.5f, pitch: 0.85f);

            yield return new WaitForSeconds(0.25f);
            // Dropping the slot from _connecting lets Tick count it as alive from the next frame.
            _connecting.Remove(def.Id);
            EnsureApparatusAmbience(def.Id, anchor, fadeIn: true);
        }

        /// <summary>
        /// Called with fadeIn from InsertApparatus and without it from Tick; the second case covers
        /// slots found filled without a live insert, so hum and glow come up almost at once.
        /// </summary>
        private void EnsureApparatusAmbience(DrillSlotId id, Transform anchor, bool fadeIn)
        {
            if (!_apparatusHums.ContainsKey(id) && FxAssets.ApparatusHum != null)
            {
                FxLoop hum = new FxLoop(anchor, "TheDrill_ApparatusHum", FxAssets.ApparatusHum, 10f)
                { VolumeSpeed = fadeIn ? 0.35f : 10f };
                // The hum sits 0.3 units behind the anchor.
                hum.Transform.localPosition = Vector3.back * 0.3f;
                _apparatusHums[id] = hum;
            }

            if (!_slotGlows.ContainsKey(id))
            {
                FxLight glow = FxLight.Create(anchor, Vector3.forward * 0.35f, null,
                    intensity: 0.30f, range: 0.6f);
                if (glow != null)
                {
                    glow.Speed = fadeIn ? 0.8f : 100f;
                    glow.Flicker = fadeIn ? 0.6f : 0f;
                    _slotGlows[id] = glow;
                    // The heavy start-up flicker of 0.6 settles to 0.06 after 1.4 s, though Tick
                    // overrides Flicker while spinning.
                    if (fadeIn) StartCoroutine(SettleFlicker(glow, 1.4f));
                }
            }
        }

        private static IEnumerator SettleFlicker(FxLight glow, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (glow != null) glow.Flicker = 0.06f;
        }

        private IEnumerator InsertDataChip(Transform anchor, GameObject visual)
        {
            Sfx(FxAssets.Clip("Cruiser_InsertKey", "DoorUnlock"), anchor.position, volume: 0.9f);
            yield return Slide(visual, 0.22f, 0.18f);
            Sfx(FxAssets.Clip("RemoteClick", "SmallClick"), anchor.position, volume: 0.8f);
            Sparks(anchor.position, anchor.forward, 0.25f);
            // Smaller jolt than the other inserts.
            Jolt(anchor.localRotation * Vector3.back, 0.008f);
            yield return new WaitForSeconds(0.25f);
            Sfx(FxAssets.Clip("GhostDeviceHum", "FlashlightClickMini"), anchor.position,
                volume: 0.5f, pitch: 1.2f);
        }

        private IEnumerator InsertBattery(Transform anchor, GameObject visual)
        {
            // Set before the slide so UpdateLamps does not overwrite the lamps during the roughly
            // 1.6 s power-up sequence.
            _batterySequenceRunning = true;
            yield return Slide(visual, 0.25f, 0.22f);
            Sfx(FxAssets.Clip("DropMetalBox", "MetalClank1", "DropMetalObject2"), anchor.position, volume: 0.9f);
            Jolt(anchor.localRotation * Vector3.back, 0.02f);

            // Main-breaker sequence on the panel lamps: red -> yellow -> green.
            yield return new WaitForSeconds(0.15f);
            Sfx(FxAssets.Clip("BreakerLever2", "BreakerLever1"), anchor.position, volume: 0.7f);
            Sparks(anchor.position, anchor.forward, 0.35f);

            EmissiveLamp[] steps = { _lampRed, _lampYellow, _lampGreen };
            Color[] colors = { LampRed, LampYellow, LampGreen };
            for (int i = 0; i < steps.Length; i++)
            {
                // Each step waits 0.28 s, blanks all three lamps, then lights one at 1.3 times its
                // colour; click pitch rises 1, 1.08, 1.16.
                yield return new WaitForSeconds(0.28f);
                foreach (EmissiveLamp lamp in steps)
                    if (lamp != null) lamp.Set(Color.black);
                if (steps[i] != null) steps[i].SetInstant(colors[i] * 1.3f);
                Sfx(FxAssets.Clip("SmallClick", "FlashlightClickMini"), anchor.position,
                    pitch: 1f + i * 0.08f, volume: 0.6f);
            }

            Sfx(FxAssets.Clip("ChargeItem", "GhostDeviceHum"), anchor.position, pitch: 1f, volume: 0.6f);
            yield return new WaitForSeconds(0.4f);
            // Clearing the flag hands the lamps back to UpdateLamps.
            _batterySequenceRunning = false;
        }

        private IEnumerator RepairCable(Transform anchor)
        {
            // About 0.77 s of sparks, a lock sound and priming before the pump can count as
            // running.
            Sparks(anchor.position, Vector3.up, 0.6f);
            Sfx(FxAssets.RandomClip("BeeZap1", "BeeZap3", "BeeZap5", "ShipTeleporterSpark"),
                anchor.position, volume: 0.7f);
            yield return new WaitForSeconds(0.22f);
            Sparks(anchor.position + Random.insideUnitSphere * 0.15f, Vector3.up, 0.4f);
            Sfx(FxAssets.RandomClip("BeeZap2", "BeeZap4", "BeeZap6"), anchor.position, volume: 0.5f);
            yield return new WaitForSeconds(0.3f);
            Sfx(FxAssets.Clip("TurnCrank1", "MetalSqueak1"), anchor.position, volume: 0.6f);  // lock
            yield return new WaitForSeconds(0.25f);
            Sfx(FxAssets.Clip("SprayStart", "ShakeSpraycanFull1"), anchor.position,
                pitch: 0.6f, volume: 0.5f, range: 12f);                                       // priming
            FlickerPlatformLights(0.35f);
            // Only after this can Tick treat the pump as running and play its start sound.
            _repairingCable = false;
        }

        // ==================== phase / drilling ====================

        private void OnPhaseEntered(DrillPhase phase, bool fresh)
        {
            // Transitions seen on the first Tick, or more than 1.5 s into a phase, play nothing
            // here.
            if (!fresh || !Enabled) return;   // late joiners get no catch-up playback
            Vector3 head = HeadWorld;
            Vector3 body = Body.position;
            switch (phase)
            {
                case DrillPhase.Armed:
                    Sfx(FxAssets.Clip("GhostDeviceFullyCharged", "FinishCharging"), body + Vector3.up,
                        volume: 0.9f);
                    Sfx(FxAssets.Clip("FinishCharging"), body, volume: 0.35f, pitch: 1f,
                        range: 30f);   // nearby distinct tone
                    FlickerPlatformLights(0.3f);
                    break;

                case DrillPhase.SpinningUp:
                    // Runs as a coroutine because the start-up sounds are spaced over 0.75 s.
                    StartCoroutine(StartUpSequence());
                    break;

                case DrillPhase.Drilling:
                    Sfx(FxAssets.Clip("Cruiser_EngineRev", "RevEngine1"), body,
                        volume: 1f, pitch: 0.8f, range: 60f);
                    Sparks(head, Body.forward, 1f);
                    Sfx(FxAssets.RandomClip("RockCrumble1", "RockCrumble4", "RockCrumble5"),
                        head, volume: 1f, pitch: 0.8f, range: 40f);
                    break;

                case DrillPhase.Finished:
                    Sfx(FxAssets.Clip("WallRumble", "RumbleDesk", "DistantRumble1"), head,
                        volume: 1f, pitch: 0.9f, range: 80f);
                    Sfx(FxAssets.Clip("MetalClank1", "HitMetal"), head, volume: 1f, pitch: 0.7f, range: 50f);
                    // The finish sparks also run as a coroutine, because the three bursts are
                    // spread 0.12 s apart.
                    StartCoroutine(ImpactSparks(head));
                    break;
            }
        }

        // Key turned, then the engine kicks in and the rig settles (effect-side jolt).
        private IEnumerator StartUpSequence()
        {
            Vector3 knob = Body.TransformPoint(KnobTop);
            Sfx(FxAssets.Clip("PullCord", "TurnCrank2"), knob, volume: 1f, pitch: 1f);
            yield return new WaitForSeconds(0.25f);
            Sfx(FxAssets.Clip("Cruiser_EngineStart", "RevEngine1", "JetpackThrustStart"),
                Body.position, volume: 1f, pitch: 0.75f, range: 60f);
            // The start-up jolt points straight up.
            Jolt(Vector3.up, 0.03f);
            yield return new WaitForSeconds(0.5f);
            Sfx(FxAssets.Clip("StartGameWhir", "MicrowaveWhir"), Body.position,
                volume: 0.55f, pitch: 0.9f, range: 50f);
            FlickerPlatformLights(0.5f);
        }

        // Three staggered poof-bursts at the head — the drill hitting the hull.
        private IEnumerator ImpactSparks(Vector3 head)
        {
            // Each burst is offset up to 0.6 units around the head and aimed roughly back along
            // -Body.forward with random spread.
            for (int i = 0; i < 3; i++)
            {
                Sparks(head + Random.insideUnitSphere * 0.6f,
                    -Body.forward + Random.insideUnitSphere * 0.5f, 1f);
                yield return new WaitForSeconds(0.12f);
            }
        }

        // ==================== per-frame ====================

        public void Tick(DrillNetworkHandler handler, DrillPose pose, DrillPhase phase)
        {
            // Tick advances the jolt timer, phase tracking, loop volumes and heat every frame;
            // lamps, head visuals, random effects and shakes update only for nearby players with
            // effects enabled.
            float dt = Time.deltaTime;
            _joltTime += dt;

            // A phase change is acted on once, when the value first differs from the stored one.
            if (!_phaseKnown || phase != _phase)
            {
                // The very first phase seen is never fresh; later changes count only if the
                // handler reports under 1.5 s elapsed.
                bool fresh = _phaseKnown && handler.PhaseElapsed < 1.5f;   // heard it live, not in catch-up
                _phase = phase;
                _phaseKnown = true;
                OnPhaseEntered(phase, fresh);
            }

            // Distance test against the configured cull distance, used below to skip the
            // visual-only work.
            bool near = DrillRig.LocalPlayerNearDrill(Plugin.Cfg.EffectsCullDistance.Value);

            // Power indication drifts toward the truth.
            int filled = 0;
            // Counts filled slots by casting each index to DrillSlotId, so it relies on slot ids
            // running from 0 to Count - 1.
            for (int i = 0; i < DrillSlotDefinitions.Count; i++)
                if (handler.IsSlotFilled((DrillSlotId)i)) filled++;
            // Armed and every later phase show full power, which relies on DrillPhase ordering
            // later phases with larger values; otherwise power is the filled fraction.
            float target = phase >= DrillPhase.Armed ? 1f
                : (float)filled / DrillSlotDefinitions.Count;
            // Eases at 0.22 per second, for example half the slots filled gives 0.5, which the
            // display reaches from 0 in about 2.3 s.
            _displayPower = Mathf.MoveTowards(_displayPower, target, 0.22f * dt);

            // Includes Finished as well, since the checks treat it as coming after SpinningUp.
            bool spinning = phase >= DrillPhase.SpinningUp;

            // ---- ambience: progressive salvage bed ---------------------------
            foreach (DrillSlotId id in ApparatusSlots)
            {
                // A slot still connecting counts as empty, so its hum and glow wait for the insert
                // to finish.
                bool alive = handler.IsSlotFilled(id) && !_connecting.Contains(id);
                if (alive && _rig.TryGetAnchor(id, out Transform anchor))
                    EnsureApparatusAmbience(id, anchor, fadeIn: false);

                if (_apparatusHums.TryGetValue(id, out FxLoop hum))
                {
                    // The hum drops to 0.15 while spinning so the engine dominates, and its pitch
                    // rises to 1.25 at full spin.
                    hum.TargetVolume = alive ? (spinning ? 0.15f : 0.45f) : 0f;
                    hum.TargetPitch = spinning ? 1f + 0.25f * pose.Spin01 : 1f;
                    hum.Tick(dt);
                }
                if (_slotGlows.TryGetValue(id, out FxLight glow))
                {
                    glow.Target = alive ? (spinning ? 0.7f + 0.3f * pose.Spin01 : 0.75f) : 0f;
                    // While spinning, glow flicker follows shake, which replaces the value set by
                    // SettleFlicker.
                    if (spinning) glow.Flicker = 0.25f * pose.Shake01;
                }
            }

            // Pump: audible while both key and cable are in place.
            if (_pump != null)
            {
                // The pump counts as running only when both parts are present and neither
                // animation is still running.
                bool pumping = !_turningKey && !_repairingCable
                               && handler.IsSlotFilled(DrillSlotId.PumpKey)
                               && handler.IsSlotFilled(DrillSlotId.PumpCable);
                // The start sounds play once, then the pending flag is cleared.
                if (pumping && _pumpStartPending)
                {
                    Sfx(FxAssets.Clip("TurnCrank1", "BreakerLever1"), _pump.Transform.position,
                        volume: 0.8f, pitch: 0.8f);
                    Sfx(FxAssets.Clip("Cruiser_EngineStart", "SprayStart"), _pump.Transform.position,
                        volume: 0.45f, pitch: 1f, range: 30f);   // the pump cycling up
                    _pumpStartPending = false;
                }
                _pump.TargetVolume = pumping ? 0.35f : 0f;
                _pump.TargetPitch = spinning ? 1.1f : 0.8f;
                _pump.Tick(dt);
            }

            // Silent below 0.01; for example power 0.5 gives Lerp(0.08,0.35,0.5)=0.215, cut to
            // about 0.065 while spinning; pitch runs from 0.7 to 1.15.
            _powerHum.TargetVolume = _displayPower > 0.010f
                ? Mathf.Lerp(0.08f, 0.35f, _displayPower) * (spinning ? 0.3f : 1f) : 0f;
            _powerHum.TargetPitch = 0.7f + 0.45f * _displayPower;
            // Engine volume runs from 0.25 at zero spin to 1 at full spin; in Finished it is also
            // multiplied by Spin01, so it fades out as the spin stops.
            _engine.TargetVolume = spinning ? Mathf.Clamp01(0.25f + 0.75f * pose.Spin01)
                // Engine winds down with the spin once finished.
                * (phase == DrillPhase.Finished ? pose.Spin01 : 1f) : 0f;
            _engine.TargetPitch = 0.45f + 0.65f * pose.Spin01;  // pitch tracks rotation rate
            _grind.TargetVolume = phase == DrillPhase.Drilling ? 0.9f : 0f;
            // Slow Perlin noise keeps the grind pitch wandering around 0.85 to 0.95.
            _grind.TargetPitch = 0.85f + 0.1f * Mathf.PerlinNoise(Time.time * 0.7f, 3f);

            // The loops advance every frame regardless of distance, so their fades keep running
            // for far players too.
            _powerHum.Tick(dt);
            _engine.Tick(dt);
            _grind.Tick(dt);

            // Heat: climbs while grinding, cools off otherwise.
            if (phase == DrillPhase.Drilling)
                _heat = Mathf.MoveTowards(_heat, 1f, dt / Mathf.Max(5f, handler.TravelSeconds * 0.6f));
            else if (phase == DrillPhase.SpinningUp)
                _heat = Mathf.MoveTowards(_heat, 0.15f * pose.Spin01, dt * 0.1f);
            else
                _heat = Mathf.MoveTowards(_heat, 0f, dt / 30f);

            // Heat and audio above update for everyone; past this point far players, or players
            // with effects off, skip all visuals, and any constant shake is released.
            if (!near || !Enabled) { SetConstantShake(false); return; }

            UpdateLamps(handler, phase, pose);
            UpdateHead(phase, pose);

            // The knob glow is lit only in Armed.
            if (_knobGlow != null) _knobGlow.Target = phase == DrillPhase.Armed ? 0.6f : 0f;

            // Crumbling as the drill chews through at the head.
            Vector3 head = HeadWorld;
            // In Drilling, one random crumble sound plays every 0.8 to 1.8 s.
            if (phase == DrillPhase.Drilling && Time.time >= _nextCrumble)
            {
                _nextCrumble = Time.time + Random.Range(0.8f, 1.8f);
                Sfx(FxAssets.RandomClip("RockCrumble1", "RockCrumble2", "RockCrumble3",
                    "RockCrumble4", "RockCrumble5"), head, volume: 0.7f,
                    pitch: Random.Range(0.75f, 1f), range: 40f);
            }
            // Dividing by Spin01 spaces sparks out at lower spin, for example Spin01 0.5 gives 1
            // to 2.6 s gaps at strength 0.15, while full spin gives 0.5 to 1.3 s gaps at strength
            // 0.3.
            if (phase == DrillPhase.SpinningUp && pose.Spin01 > 0.4f && Time.time >= _nextHeadSpark)
            {
                _nextHeadSpark = Time.time + Random.Range(0.5f, 1.3f) / pose.Spin01;
                Sparks(head + Random.insideUnitSphere * 0.4f, Body.forward + Random.insideUnitSphere,
                    0.3f * pose.Spin01);
            }

            // Camera tremor near the unit.
            if (Plugin.Cfg.CameraShake.Value && HUDManager.Instance != null)
            {
                // Constant shake needs Drilling and the player within 16 units; otherwise it is
                // switched off through SetConstantShake.
                bool hearGrind = DrillRig.LocalPlayerNearDrill(16f);
                bool grinding = phase == DrillPhase.Drilling && hearGrind;
                SetConstantShake(grinding);   // hull groan: whole-ship shake while drilling
                // Without a constant shake, strong shake within 30 units triggers a Big shake at
                // most every 1.2 to 2.2 s.
                if (!_constantShake && pose.Shake01 > 0.4f && Time.time >= _nextCamShake
                    && DrillRig.LocalPlayerNearDrill(30f))
                {
                    _nextCamShake = Time.time + Random.Range(1.2f, 2.2f);
                    HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                }
            }
            else SetConstantShake(false);
        }

        // ---- panel lamps & gauges -------------------------------------------

        private void UpdateLamps(DrillNetworkHandler handler, DrillPhase phase, DrillPose pose)
        {
            // Uses the same phase ordering as Tick, so Finished also counts as spinning.
            bool spinning = phase >= DrillPhase.SpinningUp;

            // Little registration LED per socket: amber once the part hangs there.
            foreach (KeyValuePair<DrillSlotId, EmissiveLamp> entry in _partLamps)
            {
                bool filled = handler.IsSlotFilled(entry.Key);
                // Each filled socket shows amber, 20% brighter while spinning, and its flicker
                // follows shake.
                entry.Value.Set(filled ? LampAmber * (spinning ? 1.2f : 1f) : Color.black);
                entry.Value.Flicker = spinning ? 0.3f * pose.Shake01 : 0f;
            }

            // Power stack: red blinks = powered without battery, yellow = battery in while
            // inserting, green = armed or beyond.
            if (!_batterySequenceRunning && _lampRed != null)
            {
                // Red blinks at 0.8 Hz when power is shown without a battery, yellow lights only
                // while Dormant with a battery in, and green blinks in Armed but stays steady in
                // later phases.
                bool batteryIn = handler.IsSlotFilled(DrillSlotId.Battery);
                bool powered = _displayPower > 0.01f;
                _lampRed.Set(!batteryIn && powered ? LampRed * 0.6f : Color.black);
                _lampRed.BlinkHz = !batteryIn && powered ? 0.8f : 0f;
                _lampYellow.Set(batteryIn && phase == DrillPhase.Dormant
                    ? LampYellow * 0.8f : Color.black);
                _lampGreen.Set(phase >= DrillPhase.Armed ? LampGreen : Color.black);
                _lampGreen.BlinkHz = phase == DrillPhase.Armed ? 1.2f : 0f;
                _lampGreen.Flicker = spinning ? 0.35f * pose.Shake01 : 0f;
            }

            // Pressure gauge: tracks the spin, jitters while shaking.
            if (_gaugeBar != null)
            {
                // While spinning the gauge shows 92% of spin plus up to about 0.06 of Perlin
                // jitter when shaking, clamped to 0..1; otherwise it shows display power.
                float amount = spinning
                    ? Mathf.Clamp01(pose.Spin01 * 0.92f
                        + (pose.Shake01 > 0f ? (Mathf.PerlinNoise(Time.time * 6f, 1f) - 0.5f) * 0.12f : 0f))
                    : _displayPower;
                float span = GaugeZ1 - GaugeZ0;
                // The 0.001 floor keeps the bar's scale non-zero; for example amount 0.5 gives
                // length 0.1625 centred at Z 1.41125, so its back edge stays at GaugeZ0.
                float length = span * Mathf.Max(0.001f, amount);
                Transform bar = _gaugeBar.transform;
                bar.localScale = new Vector3(GaugeWidth, 0.004f, length);
                bar.localPosition = new Vector3(0f, GaugeY, GaugeZ0 + length * 0.5f);
                // Colour runs red to yellow over the lower half and yellow to green over the upper
                // half, for example 0.25 is midway between red and yellow.
                Color c = amount < 0.5f
                    ? Color.Lerp(LampRed, LampYellow, amount * 2f)
                    : Color.Lerp(LampYellow, LampGreen, (amount - 0.5f) * 2f);
                // The bar goes black at 0.002 or below, so the minimum-length sliver does not
                // glow.
                _gaugeBar.Set(amount > 0.002f ? c * 0.8f : Color.black);
            }
        }

        // ---- the cutter head --------------------------------------------------

        private void UpdateHead(DrillPhase phase, DrillPose pose)
        {
            // Heat is squared to soften low values, for example heat 0.5 adds 0.25 x (3.2, 0.75,
            // 0.08) to the base; heat reaches 1 in max(5, 0.6 x TravelSeconds) seconds of drilling
            // and cools from 1 to 0 over 30 s.
            if (_headMaterial != null && _headMaterial.HasProperty("_EmissiveColor"))
            {
                // Heat glow on top of the head's own emissive colour.
                Color hot = new Color(3.2f, 0.75f, 0.08f) * (_heat * _heat);
                _headMaterial.SetColor("_EmissiveColor", _headEmissiveBase + hot);
            }

            if (_headGlow != null)
            {
                // The head glow runs 0.5 to 1 while drilling and half the heat otherwise, so it
                // dims as the head cools.
                _headGlow.Target = phase == DrillPhase.Drilling ? 0.5f + 0.5f * _heat : _heat * 0.5f;
                _headGlow.Flicker = phase == DrillPhase.Drilling ? 0.5f : 0.15f;
            }

            if (_headSparks != null)
            {
                ParticleSystem.EmissionModule emission = _headSparks.emission;
                // Sparks emit 18 per second at zero heat up to 32 at full heat while drilling, and
                // none in any other phase.
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(
                    phase == DrillPhase.Drilling ? 18f + 14f * _heat : 0f);
            }
        }
    }
}
