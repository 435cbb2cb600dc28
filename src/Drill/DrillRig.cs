/*
 * Builds and drives the client-side view of a networked giant drill that sits in a level
 * set-piece. On wake it finds the scene's drill parts and moves the body, cord and bolt under a
 * new Mover transform. It then measures how far the drill may travel and creates interaction
 * triggers for the part slots, two ladders and the start cord under a separate trigger root. Each
 * frame, Update reads phase, slot hashes and timing from the network handler. It rebuilds part
 * visuals when handler events have marked state dirty, updates the start-cord prompt, and moves
 * the Mover, cord bones, hose and head from the evaluated pose. LateUpdate then copies anchor
 * poses onto the triggers so they follow the moved drill, and on the server a coroutine sticks one
 * networked note onto the hull.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using TheDrill.Effects;
using TheDrill.Items;
using TheDrill.Networking;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace TheDrill.Drill;

/// <summary>
/// Instance of the drill that stands in a level's inside set-piece. <see cref="Awake"/> creates the
/// Mover (the whole virtual drill is reparented under it, so motion is one transform) and the
/// interactive slots/ladders/start cord. <see cref="Update"/> pulls the shared state, pose and
/// travel distance off <see cref="DrillNetworkHandler.Instance"/>, so the code is client-side
/// with the server as authority. Scenes that change underneath (game update, other mods) only
/// fail this component's <see cref="Awake"/> plus a single log line, never the game.
/// </summary>
public class DrillRig : MonoBehaviour
{
    /// <summary>
    /// Set at the start of Awake and cleared in OnDestroy only if it still points at this instance,
    /// so a newer rig that has already taken over is not wiped by an older one being destroyed.
    /// LocalPlayerNearDrill reads it.
    /// </summary>
    public static DrillRig? Current { get; private set; }

    /// <summary>The set-piece root (stationary shell).</summary>
    public Transform Root { get; private set; } = null!;

    /// <summary>The scene's drill collider + renderer; anchors are parented here.</summary>
    public Transform Body { get; private set; } = null!;

    /// <summary>Everything that moves during a run (child of <see cref="Root"/>).</summary>
    public Transform Mover { get; private set; } = null!;

    /// <summary>The scripted-spin head disc (child of the body).</summary>
    public Transform? HeadSpinner { get; private set; }

    /// <summary>Armature of the pull cord (child of the set-piece root).</summary>
    public Transform? PullCordArmature { get; private set; }

    /// <summary>Marker on the wall where travel stops (sibling of the set-piece root).</summary>
    public Transform? WallMark { get; private set; }

    /// <summary>Metres of forward travel <see cref="DrillMotion.Evaluate"/>'s 1.0 corresponds to.</summary>
    public float TravelDistance { get; private set; }

    /// <summary>Particles, lights, sounds and camera feedback; null if the effects rig failed to build.</summary>
    public DrillEffects? Effects { get; private set; }

    /// <summary>
    /// Returns false both when no slot was created for the id and when the slot's anchor has been
    /// destroyed, because Unity's null comparison treats destroyed transforms as null.
    /// </summary>
    public bool TryGetAnchor(DrillSlotId id, out Transform? anchor)
    {
        anchor = _slots.TryGetValue(id, out DrillSlotInteract? slot) ? slot.Anchor : null;
        return anchor != null;
    }

    /// <summary>
    /// Open state of the back trunk cover. Read from its <see cref="AnimatedObjectTrigger"/>, else from
    /// its <see cref="Animator"/>'s "open" flag; true when neither is found.
    /// </summary>
    public bool IsTrunkOpen
    {
        get
        {
            if (_trunkTrigger != null)
            {
                return _trunkTrigger.boolValue;
            }

            return _trunkAnimator == null || _trunkAnimator.GetBool("open");
        }
    }

    /// <summary>
    /// The static pump cord mesh, shown only while the cable slot is filled and the hose is not
    /// drawn; its broken twin is shown while that slot is empty.
    /// </summary>
    private Renderer? _pumpCordIntact;
    private Renderer? _pumpCordBroken;
    private DynamicHose? _hose;
    private AnimatedObjectTrigger? _trunkTrigger;
    private Animator? _trunkAnimator;
    /// <summary>
    /// Parent of every runtime trigger; it is deliberately not under the Mover, so trigger poses
    /// come from _followers each LateUpdate.
    /// </summary>
    private Transform? _triggerRoot;
    /// <summary>
    /// Mover's local position at build time; ApplyMotion adds travel, shake and jolt to it every
    /// frame rather than accumulating offsets.
    /// </summary>
    private Vector3 _moverHome;
    private InteractTrigger? _startTrigger;
    private Sprite? _hoverIcon;
    /// <summary>
    /// The handler instance last seen in Update; a change forces a full refresh and discards the
    /// travel sample.
    /// </summary>
    private DrillNetworkHandler? _boundHandler;
    /// <summary>
    /// Travel distance applied on the previous frame, so ApplyMotion can carry and push players by
    /// the per-frame difference only.
    /// </summary>
    private float _previousTravel;
    private bool _hasTravelSample;

    private readonly Dictionary<DrillSlotId, DrillSlotInteract> _slots = [];
    /// <summary>
    /// Per slot, the item hash that the visual was built for, so a refresh can skip slots whose
    /// hash has not changed.
    /// </summary>
    private readonly Dictionary<DrillSlotId, (int Hash, GameObject Visual)> _installed = [];
    /// <summary>
    /// Pairs of a trigger object and the transform whose world pose it copies; the reference lives
    /// on the moving body, the follower under the trigger root.
    /// </summary>
    private readonly List<(Transform Follower, Transform Reference)> _followers = [];
    /// <summary>
    /// Starts true so the first Update with a handler builds visuals for slots that were already
    /// filled before this rig existed.
    /// </summary>
    private bool _dirty = true;
    private readonly List<InteractTrigger> _ladders = [];
    /// <summary>
    /// Each cord bone with its rest local position; cord extension is always applied relative to
    /// these, never to the current position.
    /// </summary>
    private readonly List<(Transform Link, Vector3 RestPosition)> _cordLinks = [];
    /// <summary>
    /// Slots reported filled since the last refresh; only these get insert effects, so parts
    /// already present on join or rebind appear without playing effects.
    /// </summary>
    private readonly HashSet<DrillSlotId> _pendingInsertFx = [];

    // ---- Unity lifecycle ----------------------------------------------------
    private void Awake()
    {
        // Current is assigned before the body check, so a rig disabled just below still becomes
        // Current; LocalPlayerNearDrill then returns false because Body stays null.
        Current = this;
        Root = transform;

        Body = Root.Find("DrillMainBody");
        if (Body == null)
        {
            Plugin.Log.LogError(
                "GiantDrill has no DrillMainBody child - the scene changed (game update or another mod). Drill disabled."
            );
            // Disabling stops Update and LateUpdate; OnDestroy still runs later, and removing
            // handlers that were never added from the static events does nothing.
            enabled = false;
            return;
        }

        HeadSpinner = Body.Find("DrillHeadSpinner");
        PullCordArmature = Root.Find("PullCordArmature");
        // Collect the cord bones (Bone.001 to Bone.007) together with their rest positions.
        {
            // The bones form a chain in which each is a child of the previous one, so the loop
            // descends one level per step. Formatting with "000" gives names like Bone.001, and
            // the walk stops at the first missing link while keeping the links already found.
            Transform? link = PullCordArmature?.Find("Bone");
            for (int n = 1; n <= 7 && link != null; n++)
            {
                link = link.Find("Bone." + n.ToString("000"));
                if (link != null)
                {
                    _cordLinks.Add((link, link.localPosition));
                }
            }
        }
        _pumpCordIntact = Root.Find("PumpCord")?.GetComponent<Renderer>();
        _pumpCordBroken = Root.Find("PumpCordBroken")?.GetComponent<Renderer>();
        // The trunk cover and its open/closed animator. Ground truth for "open" is the
        // AnimatedObjectTrigger on the same animator (it drives "open"), with the animator
        // alone as a fallback.
        Transform? backTrunk = Body.Find("BackTrunkContainer");
        _trunkAnimator = backTrunk != null ? backTrunk.GetComponent<Animator>() : null;
        // Inactive children are searched too, so a trigger on a currently disabled object is still
        // found.
        _trunkTrigger = Root.GetComponentsInChildren<AnimatedObjectTrigger>(true)
            .FirstOrDefault(t => t.triggerAnimator == _trunkAnimator);
        WallMark = Root.parent != null
            ? Root.parent.Find("DrillWallMark")
            : null;
        _hoverIcon = FindHoverIcon();

        // Created as a scene root and then moved into the drill's own scene, so the triggers
        // belong to that scene rather than whichever scene is active; OnDestroy also destroys it
        // explicitly.
        GameObject triggerRoot = new GameObject("TheDrill_Triggers");
        SceneManager.MoveGameObjectToScene(triggerRoot, gameObject.scene);
        _triggerRoot = triggerRoot.transform;

        // Must run before the slots and ladders are created, because their anchors are parented to
        // Body, which BuildMover has just placed under the Mover; that way the anchors travel with
        // the drill.
        BuildMover();
        ComputeTravelDistance();
        foreach (DrillSlotDefinition def in DrillSlotDefinitions.All)
        {
            CreateSlot(def);
        }

        CreateStartCordTrigger();
        StartCoroutine(SpawnChipNote());
        // Side -1 builds the rear ladder and side 1 the front one; the second value is the
        // body-local z at which each stands.
        CreateLadder(-1f, -2.62f);
        CreateLadder(1f, 2.55f);

        // The hose is only built from the intact cord mesh; without it ApplyMotion just toggles
        // the static cord renderer.
        if (_pumpCordIntact != null)
        {
            _hose = DynamicHose.Create(Root, _pumpCordIntact);
        }

        // Places every trigger once now, so the triggers are already at their anchors before the
        // first LateUpdate.
        SyncFollowers();
        Effects = gameObject.AddComponent<DrillEffects>();
        // A failure here is contained: the half-built component is destroyed and Effects is null,
        // which every effect call site in this class checks before use.
        try
        {
            Effects.Init(this);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Drill effects failed to initialise (gameplay unaffected): {e}");
            Object.Destroy(Effects);
            Effects = null;
        }
        // These events are static, so the subscriptions outlive the scene unless OnDestroy removes
        // them.
        DrillNetworkHandler.StateChanged += MarkStateDirty;
        DrillNetworkHandler.SlotFilled += OnSlotFilled;
        DrillNetworkHandler.SlotEmptied += OnSlotEmptied;
        Plugin.Log.LogInfo(
            $"Drill rig bound. Travel distance {TravelDistance:F1} m, trunk trigger {(_trunkTrigger != null ? "found" : "missing")}, wall mark {(WallMark != null ? "found" : "missing")}."
        );
    }

    private void OnDestroy()
    {
        DrillNetworkHandler.StateChanged -= MarkStateDirty;
        DrillNetworkHandler.SlotFilled -= OnSlotFilled;
        DrillNetworkHandler.SlotEmptied -= OnSlotEmptied;
        if (_triggerRoot != null)
        {
            Destroy(_triggerRoot.gameObject);
        }

        if (Current == this)
        {
            Current = null;
        }
    }

    // ---- Network state and hull note ----------------------------------------
    private void MarkStateDirty()
    {
        // Only sets a flag; several state changes in one frame cause a single
        // RefreshInstalledParts in the next Update.
        _dirty = true;
    }

    /// <summary>Runs the hull note spawn routine again.</summary>
    internal void RespawnChipNote()
    {
        // Goes through the same guards as the first spawn, so it does nothing on clients, when the
        // chip has left the hull, or when a spawned note already exists.
        StartCoroutine(SpawnChipNote());
    }

    /// <summary>
    /// Server-only: waits for the network handler to spawn, then sticks the note item to the drill
    /// hull while the chip is still at the hull, unless a spawned note already exists. The hull pose
    /// is written into the note's network variables before spawning.
    /// </summary>
    private System.Collections.IEnumerator SpawnChipNote()
    {
        // Waits up to 600 frames for the handler to exist and be network-spawned, then one more
        // frame, before checking whether to spawn.
        for (int n = 0; n < 600 && !(DrillNetworkHandler.Instance != null && DrillNetworkHandler.Instance.IsSpawned); n++)
        {
            yield return null;
        }
        yield return null;
        DrillNetworkHandler? handler = DrillNetworkHandler.Instance;
        // Only the server spawns; clients, a missing handler, a chip that is no longer at the hull
        // or an unregistered note item end the routine silently.
        if (handler == null || !handler.IsServer || handler.ChipState != ChipOrder.Available || DrillItems.NoteItem == null)
        {
            yield break;
        }

        // Never more than one note in the level.
        foreach (HullNote existing in Object.FindObjectsOfType<HullNote>(true))
        {
            // Inactive notes are included in the search, but only a note that is already
            // network-spawned blocks a new one.
            if (existing != null && existing.IsSpawned)
            {
                yield break;
            }
        }

        // The pose is kept in body-local space, so the world spawn pose below is derived from the
        // body's current transform and each client can re-derive it from the network variables.
        ChipNote.HullPose(Body, out Vector3 bodyLocal, out Quaternion bodyRot);
        // Parents the note under the round's scrap container when a RoundManager exists; otherwise
        // it is instantiated at the scene root.
        Transform? parent = RoundManager.Instance != null ? RoundManager.Instance.spawnedScrapContainer : null;
        GameObject noteGo = Object.Instantiate(DrillItems.NoteItem.spawnPrefab, Body.TransformPoint(bodyLocal), Body.rotation * bodyRot, parent);
        HullNote note = noteGo.GetComponent<HullNote>(); // template carries it; AddComponent would duplicate
        note.stuck.Value = true; // set before spawning so every client's first parent pass uses the drill
        note.bodyLocalPosition.Value = bodyLocal;
        note.bodyLocalRotation.Value = bodyRot;
        // Spawned only after all three network variables are written, so clients receive them with
        // the object.
        noteGo.GetComponent<NetworkObject>().Spawn();
        Plugin.Debug($"Hull sticky note stuck to the hull at body-local {bodyLocal}.");
    }

    // ---- Runtime build ------------------------------------------------------
    private void BuildMover()
    {
        GameObject moverGo = new GameObject("TheDrill_Mover");
        Transform mover = moverGo.transform;
        // With worldPositionStays false the Mover sits at Root's origin with no local offset,
        // which _moverHome then records.
        mover.SetParent(Root, false);
        Mover = mover;
        _moverHome = mover.localPosition;

        // Body + pull cord + steel bolt move as one rigid assembly while the run is active.
        foreach (string childName in new[] { "DrillMainBody", "PullCord", "PullCordArmature", "SteelBolt" })
        {
            Transform? child = Root.Find(childName);
            if (child != null)
            {
                // Reparenting keeps world poses, so nothing visibly jumps when the mover is built;
                // names not found in the scene are simply left where they are.
                child.SetParent(mover, true);
            }
        }
    }

    private void ComputeTravelDistance()
    {
        // Any value of zero or more is used directly as the travel distance; a negative value
        // means the distance is computed from the scene.
        float overrideValue = Plugin.Cfg.TravelDistanceOverride.Value;
        if (overrideValue >= 0f)
        {
            TravelDistance = overrideValue;
            return;
        }

        // Drill front = body local z 5.05. Travel ends at the wall mark, less the stop margin.
        float frontZ = Root.InverseTransformPoint(Body.TransformPoint(new Vector3(0f, 0f, 5.05f))).z;
        if (WallMark != null)
        {
            float markZ = Root.InverseTransformPoint(WallMark.position).z;
            TravelDistance = Mathf.Max(0f, markZ - frontZ - Plugin.Cfg.WallStopMargin.Value);
        }
        else
        {
            TravelDistance = 20f;
            Plugin.Log.LogWarning("DrillWallMark not found; using a 20 m travel distance.");
        }
    }

    private Transform SpaceOf(DrillSlotDefinition def)
    {
        // Slots in DrillRoot space stay on the stationary shell; every other space uses Body and
        // so moves with the drill.
        return def.Space == SlotSpace.DrillRoot ? Root : Body;
    }

    /// <summary>
    /// Creates an anchor at <paramref name="localPos"/> facing <paramref name="outAxis"/>, with a scale
    /// that cancels the parent's lossy scale so slot prefabs keep their proportions.
    /// </summary>
    private Transform CreateAnchor(string name, Transform parent, Vector3 localPos, Vector3 outAxis)
    {
        GameObject go = new GameObject(name);
        Transform t = go.transform;
        t.SetParent(parent, false);
        t.localPosition = localPos;
        // When the out axis is nearly vertical it is almost parallel to world up, so forward is
        // used as the up hint instead; this keeps LookRotation well defined.
        t.localRotation = Quaternion.LookRotation(
            outAxis,
            Mathf.Abs(outAxis.y) > 0.9f ? Vector3.forward : Vector3.up
        );
        // Inverting the parent's lossy scale gives the anchor a world scale of about one, so local
        // offsets under it are world metres. For example, a parent scale of (2, 2, 2) gives a
        // local scale of 0.5.
        Vector3 s = parent.lossyScale;
        t.localScale = new Vector3(1f / s.x, 1f / s.y, 1f / s.z);
        return t;
    }

    private void CreateSlot(DrillSlotDefinition def)
    {
        Transform mouth = CreateAnchor(
            $"TheDrill_Slot_{def.Id}", SpaceOf(def), def.Mouth, def.OutAxis
        );
        // Triggers sit just inside the mouth so the player must reach the opening to prompt it.
        Transform triggerPose = new GameObject("TriggerPose").transform;
        triggerPose.SetParent(mouth, false);
        // The anchor's z faces out of the mouth, so the trigger centre moves inward. A trigger
        // depth of 0.6 puts the centre at -0.2, and the box then spans from 0.5 inside the mouth
        // to 0.1 outside it.
        triggerPose.localPosition = new Vector3(0f, 0f, -def.TriggerSize.z * 0.5f + 0.1f);

        GameObject go = new GameObject($"TheDrill_SlotTrigger_{def.Id}");
        // The trigger is not parented to the moving anchor; _followers below keeps it aligned with
        // triggerPose instead.
        go.transform.SetParent(_triggerRoot, false);
        AudioSource audio = CreateInteractTrigger(go, def.TriggerSize, out InteractTrigger trigger, out Collider collider);

        DrillSlotInteract interact = go.AddComponent<DrillSlotInteract>();
        interact.Rig = this;
        interact.Def = def;
        interact.Trigger = trigger;
        interact.Collider = collider;
        interact.Anchor = mouth;
        interact.Audio = audio;
        trigger.onInteract.AddListener(interact.OnInteract);

        // Slots are keyed by id, which TryGetAnchor, RefreshInstalledParts and OnSlotEmptied use
        // to reach the anchor and interaction.
        _slots[def.Id] = interact;
        _followers.Add((go.transform, triggerPose));
        if (Plugin.Cfg.ShowSlotGizmos.Value)
        {
            DebugGizmo.AddBox(go.transform, def.TriggerSize, Body);
        }
    }

    private void CreateLadder(float side, float z)
    {
        // Side -1 names the rear ladder and side 1 the front one.
        string name = side < 0f ? "TheDrill_RearLadder" : "TheDrill_FrontLadder";
        // Points along x toward the body's centre line, opposite to the side the ladder stands on;
        // all ladder anchors face this way.
        Vector3 localOut = Vector3.left * side;

        // The bottom drops to the floor under the ladder when the raycast finds it below the body;
        // the top snaps onto the body collider's upper surface.
        Vector3 bottom = new Vector3(side * 2.3f, -3.15f, z);
        Vector3 top = new Vector3(side * 0.7f, 1.72f, z);
        // Uses the round's collider mask when StartOfRound exists, otherwise a fixed mask.
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers;
        // The downward ray starts under the ladder's outer x at body y -0.8 and reaches 4 world
        // units. A hit is only used if it lies below body y -1.1, so the body's own underside
        // cannot pull the bottom up. For example, a floor at -2.9 gives a bottom of -2.87.
        if (Physics.Raycast(
                Body.TransformPoint(new Vector3(bottom.x, -0.8f, z)),
                Vector3.down, out RaycastHit hit, 4f, mask,
                QueryTriggerInteraction.Ignore
            ))
        {
            float y = Body.InverseTransformPoint(hit.point).y;
            if (y < -1.1f)
            {
                bottom.y = y + 0.03f;
            }
        }

        Collider bodyCollider = Body.GetComponent<Collider>();
        // Collider.Raycast tests the body collider alone, so scene geometry above the drill cannot
        // catch the ray; on a miss the default top of 1.72 stays.
        var topRay = new Ray(Body.TransformPoint(new Vector3(top.x, 3f, z)), Vector3.down);
        if (bodyCollider != null && bodyCollider.Raycast(topRay, out RaycastHit topHit, 2f))
        {
            top.y = Body.InverseTransformPoint(topHit.point).y + 0.06f;
        }

        // The ladder anchor sits midway up; with the default ends of -3.15 and 1.72 its y is
        // -0.715.
        var middle = new Vector3(side * 1.98f, (bottom.y + top.y) * 0.5f, z);
        Transform ladder = CreateAnchor(name, Body, middle, localOut);
        GameObject go = new GameObject(name + "Trigger");
        go.transform.SetParent(_triggerRoot, false);

        // Height covers both ends plus 0.15; with the default ends it is 4.87 + 0.15 = 5.02.
        var triggerSize = new Vector3(0.86f, top.y - bottom.y + 0.15f, 0.72f);
        CreateInteractTrigger(go, triggerSize, out InteractTrigger trigger, out _);

        // The ladder animation reads all of these position nodes, so each one is assigned.
        trigger.isLadder = true;
        trigger.specialCharacterAnimation = true;
        trigger.animationString = "SA_PullLever";
        trigger.animationWaitTime = 0.5f;
        trigger.lockPlayerPosition = true;
        trigger.twoHandedItemAllowed = false;
        trigger.hoverTip = "Climb : [LMB]";
        trigger.interactable = true;
        trigger.useRaycastToGetTopPosition = false;
        trigger.topOfLadderPosition = CreateAnchor(name + "_Top", Body, top, localOut);
        trigger.bottomOfLadderPosition = CreateAnchor(name + "_Bottom", Body, bottom, localOut);
        // The player position node and the bottom node are the same transform, while the line and
        // player nodes are separate anchors at the same bottom pose.
        trigger.playerPositionNode = trigger.bottomOfLadderPosition;
        trigger.ladderHorizontalPosition = CreateAnchor(name + "_Line", Body, bottom, localOut);
        trigger.ladderPlayerPositionNode = CreateAnchor(name + "_Player", Body, bottom, localOut);

        // ApplyMotion hands this list to DrillPlayerPush so players on the ladders are carried
        // along as the drill advances.
        _ladders.Add(trigger);
        // Follows the mid-height ladder anchor, which matches the trigger box centred between the
        // ladder's bottom and top.
        _followers.Add((go.transform, ladder));
        Plugin.Debug($"{name} bottom={bottom}, top={top}");
    }

    private void CreateStartCordTrigger()
    {
        Vector3 center = new Vector3(0f, 2.05f, 0.4f);
        var size = new Vector3(0.5f, 0.35f, 0.6f);
        Transform anchor = CreateAnchor("TheDrill_StartCord", Body, center, Vector3.forward);

        GameObject go = new GameObject("TheDrill_StartCordTrigger");
        go.transform.SetParent(_triggerRoot, false);
        // A hold interaction of 1.2 seconds; its prompt and interactable state are rewritten every
        // frame by UpdateStartTrigger.
        CreateInteractTrigger(go, size, out _startTrigger, out _);
        _startTrigger.holdInteraction = true;
        _startTrigger.timeToHold = 1.2f;
        _startTrigger.holdTip = "[Pulling cord]";
        _startTrigger.onInteract.AddListener(OnStartCordPulled);

        _followers.Add((go.transform, anchor));
        if (Plugin.Cfg.ShowSlotGizmos.Value)
        {
            DebugGizmo.AddBox(go.transform, size, Body);
        }
    }

    private AudioSource CreateInteractTrigger(
        GameObject go,
        Vector3 size,
        out InteractTrigger trigger,
        out Collider collider
    )
    {
        // Layer 9 and the InteractTrigger tag are assigned on every trigger built here.
        go.layer = 9;
        go.tag = "InteractTrigger";
        var box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = size;
        collider = box;

        trigger = go.AddComponent<InteractTrigger>();
        // Each event field gets its own new instance before CreateSlot or CreateStartCordTrigger
        // adds a listener to onInteract.
        trigger.onInteract = new InteractEvent();
        trigger.onInteractEarly = new InteractEvent();
        trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent();
        trigger.holdingInteractEvent = new InteractEventFloat();
        trigger.hoverIcon = _hoverIcon;
        trigger.disabledHoverIcon = null;
        trigger.hoverTip = string.Empty;
        trigger.disabledHoverTip = string.Empty;
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = true;
        trigger.interactCooldown = true;
        trigger.cooldownTime = 0.5f;
        trigger.disableTriggerMesh = true;
        trigger.stopAnimationString = "SA_stopAnimation";

        // The audio source is returned for slot triggers to use; ladder and start-cord callers
        // discard it.
        var audio = go.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.maxDistance = 20f;
        return audio;
    }

    /// <summary>Reuses the scene's own pointer icon instead of bundling one.</summary>
    private Sprite? FindHoverIcon()
    {
        // Prefer a trigger under the set-piece, then any loaded trigger.
        InteractTrigger? live = Root.GetComponentsInChildren<InteractTrigger>(true)
            .FirstOrDefault(t => t.hoverIcon != null);
        if (live != null)
        {
            return live.hoverIcon;
        }

        // Resources.FindObjectsOfTypeAll also returns inactive objects; if no trigger anywhere has
        // an icon, the new triggers get a null icon.
        InteractTrigger? any = Resources.FindObjectsOfTypeAll<InteractTrigger>()
            .FirstOrDefault(t => t.hoverIcon != null);
        return any != null ? any.hoverIcon : null;
    }

    private void SyncFollowers()
    {
        // Pairs whose follower or reference has been destroyed are skipped rather than removed.
        foreach ((Transform follower, Transform reference) in _followers)
        {
            if (follower != null && reference != null)
            {
                follower.SetPositionAndRotation(reference.position, reference.rotation);
            }
        }
    }

    // ---- Interaction callbacks ----------------------------------------------
    private void OnStartCordPulled(PlayerControllerB player)
    {
        DrillNetworkHandler? handler = DrillNetworkHandler.Instance;
        // The callback can fire for any player, but only the local player's pull sends the
        // request; the server decides whether the drill starts.
        if (handler == null || player != GameNetworkManager.Instance.localPlayerController)
        {
            return;
        }

        handler.PullStartCordServerRpc();
    }

    private void OnSlotEmptied(DrillSlotId id, int previousHash)
    {
        _dirty = true;
        // Dropping a pending insert means a fill and an empty in the same frame play no insert
        // effect.
        _pendingInsertFx.Remove(id);
        // When nothing was installed, the default tuple leaves Visual null.
        _installed.TryGetValue(id, out (int Hash, GameObject Visual) removed);
        _installed.Remove(id);
        if (Effects != null && TryGetAnchor(id, out Transform? anchor))
        {
            // With effects present, the old visual is handed to PlayRemove instead of being
            // destroyed here.
            Effects.PlayRemove(DrillSlotDefinitions.Get(id), anchor!, removed.Visual);
            return;
        }

        if (removed.Visual != null)
        {
            Object.Destroy(removed.Visual);
        }
    }

    private void OnSlotFilled(DrillSlotId id)
    {
        // The visual is not built here; the next Update's refresh builds it and plays the insert
        // effect for this id.
        _dirty = true;
        _pendingInsertFx.Add(id);
    }

    // ---- Frame updates ------------------------------------------------------
    private void Update()
    {
        DrillNetworkHandler? handler = DrillNetworkHandler.Instance;
        // A new handler instance, or losing it, forces a full refresh and discards the travel
        // sample, so the next frame does not treat the jump to the new travel as a push step.
        if (handler != _boundHandler)
        {
            _boundHandler = handler;
            _dirty = true;
            _hasTravelSample = false;
        }

        if (handler == null)
        {
            return; // Offline in a scene: stays at its authored rest pose.
        }

        // The refresh runs before motion, so new visuals are parented to anchors that then move
        // with the drill in the same frame.
        if (_dirty)
        {
            _dirty = false;
            RefreshInstalledParts(handler);
        }

        UpdateStartTrigger(handler);
        ApplyMotion(handler);
    }

    private void LateUpdate()
    {
        SyncFollowers();
    }

    private void RefreshInstalledParts(DrillNetworkHandler handler)
    {
        foreach (DrillSlotDefinition def in DrillSlotDefinitions.All)
        {
            int hash = handler.GetSlotItemHash(def.Id);
            // A hash of 0 means the slot is empty. Remove consumes the pending flag, so an insert
            // effect plays at most once per fill and only if the slot is still filled.
            bool insertedHere = _pendingInsertFx.Remove(def.Id) && hash != 0;
            // The pump cord slot never gets a spawned visual; the broken cord mesh is shown while
            // the slot is empty, and the intact mesh is handled in ApplyMotion.
            if (def.FillVisual == SlotFillVisual.RepairPumpCord)
            {
                if (_pumpCordBroken != null)
                {
                    _pumpCordBroken.enabled = hash == 0;
                }

                if (insertedHere && Effects != null && _slots.TryGetValue(def.Id, out DrillSlotInteract? cordSlot))
                {
                    Effects.PlayInsert(def, cordSlot.Anchor, null);
                }

                continue;
            }

            _installed.TryGetValue(def.Id, out (int hash, GameObject? visual) installed);
            // An unchanged hash with a live visual is left alone; a destroyed visual counts as
            // null and is rebuilt.
            if (installed.visual != null && installed.hash == hash)
            {
                continue;
            }

            if (installed.visual != null)
            {
                Object.Destroy(installed.visual);
            }

            _installed.Remove(def.Id);
            // An empty slot, or an id with no created slot, ends up with no entry in _installed.
            if (hash == 0 || !_slots.TryGetValue(def.Id, out DrillSlotInteract? slot))
            {
                continue;
            }

            // When the factory returns null, no entry is stored, so later refreshes try to build
            // the visual again.
            GameObject? visualGroup = SlotVisualFactory.Create(ItemLookup.Find(hash), slot.Anchor, def);
            if (visualGroup != null)
            {
                _installed[def.Id] = (hash, visualGroup);
            }

            if (insertedHere && Effects != null)
            {
                Effects.PlayInsert(def, slot.Anchor, visualGroup);
            }
        }

        // Clears ids that match no slot definition, so they cannot carry over into the next
        // refresh.
        _pendingInsertFx.Clear();
    }

    private void UpdateStartTrigger(DrillNetworkHandler handler)
    {
        if (_startTrigger == null)
        {
            return;
        }

        // Evaluated every frame, because the missing-part list depends on slot state that changes
        // without a phase change.
        switch (handler.Phase)
        {
            case DrillPhase.Dormant:
            {
                _startTrigger.interactable = false;
                // Lists display names of required slots that are still empty, e.g. "Start
                // cord\nMissing: A, B"; if none qualify, the list after "Missing: " is empty.
                IEnumerable<string> missing = DrillSlotDefinitions.All
                    .Where(d => handler.IsSlotRequired(d.Id) && !handler.IsSlotFilled(d.Id))
                    .Select(d => d.DisplayName);
                _startTrigger.disabledHoverTip = "Start cord\nMissing: " + string.Join(", ", missing);
                return;
            }
            case DrillPhase.Armed:
                _startTrigger.interactable = true;
                _startTrigger.hoverTip = "Pull start cord : [LMB]";
                return;
            default:
                _startTrigger.interactable = false;
                _startTrigger.disabledHoverTip = string.Empty;
                return;
        }
    }

    /// <summary>
    /// Applies <see cref="DrillMotion"/>'s pose: cord extension, Mover travel with shake and jolt,
    /// the pump hose and the scripted head spin.
    /// </summary>
    private void ApplyMotion(DrillNetworkHandler handler)
    {
        DrillPhase phase = handler.Phase;
        // The pose fields used below are Travel01 as a fraction of TravelDistance, Shake01 for
        // shake strength and Spin01 for head spin speed.
        DrillPose pose = DrillMotion.Evaluate(
            phase, handler.PhaseElapsed, handler.SpinUpSeconds, handler.TravelSeconds
        );

        float cordExtension = DrillMotion.CordExtension(phase, handler.PhaseElapsed);
        foreach ((Transform link, Vector3 restPosition) in _cordLinks)
        {
            if (link != null)
            {
                // The extension is split evenly over the links, and each link moves along the
                // direction of its own rest offset. For example, 0.7 over 7 links moves each link
                // 0.1; a link resting at its parent's origin does not move.
                link.localPosition = restPosition + (restPosition.normalized * (cordExtension / _cordLinks.Count));
            }
        }

        float shakeAmplitude = Plugin.Cfg.ShakeAmplitude.Value * pose.Shake01;
        // Perlin noise in 0..1, minus 0.5 and times twice the amplitude, gives offsets within
        // ±amplitude on x and y only, so shake never changes travel along z. The two axes use
        // different sample rates, 23 and 29, so they do not move in step.
        Vector3 shake = shakeAmplitude <= 0f
            ? Vector3.zero
            : new Vector3(
                  Mathf.PerlinNoise(Time.time * 23f, 0f) - 0.5f,
                  Mathf.PerlinNoise(0f, Time.time * 29f) - 0.5f,
                  0f
              ) * (2f * shakeAmplitude);

        Vector3 jolt = Effects != null ? Effects.JoltOffset : Vector3.zero;
        // For example, a travel distance of 11.5 at Travel01 0.4 puts the drill 4.6 forward.
        float distance = TravelDistance * pose.Travel01;
        // Players are carried and pushed only while travel increases and after a previous sample
        // exists, and this happens before the Mover moves. The root-local step is converted to a
        // world vector first.
        if (_hasTravelSample && distance > _previousTravel)
        {
            var step = Root.TransformVector(Vector3.forward * (distance - _previousTravel));
            DrillPlayerPush.CarryRider(Body, step);
            DrillPlayerPush.CarryClimber(_ladders, step);
            DrillPlayerPush.BeforeAdvance(
                Body, distance - _previousTravel, TravelDistance - distance
            );
        }

        _previousTravel = distance;
        _hasTravelSample = true;
        // Recomputed from the home position every frame, so shake and jolt do not accumulate.
        Mover.localPosition = _moverHome + Vector3.forward * distance + shake + jolt;

        bool cordInstalled = handler.IsSlotFilled(DrillSlotId.PumpCable);
        // The hose only replaces the static cord once the drill has moved more than 0.001 of its
        // travel and the travel distance is positive.
        bool hoseVisible = cordInstalled && _hose != null && pose.Travel01 > 0.001f && TravelDistance > 0f;
        // The renderer is only written when its enabled state would change.
        if (_pumpCordIntact != null && _pumpCordIntact.enabled != (cordInstalled && !hoseVisible))
        {
            _pumpCordIntact.enabled = cordInstalled && !hoseVisible;
        }

        if (_hose != null)
        {
            _hose.SetTravel(hoseVisible ? TravelDistance * pose.Travel01 : 0f);
        }

        if (HeadSpinner != null && pose.Spin01 > 0f)
        {
            // RPM times 6 gives degrees per second, since 360 degrees per turn divided by 60
            // seconds is 6. For example, 120 RPM at full spin turns the head 720 degrees per
            // second about its local z.
            HeadSpinner.Rotate(
                0f, 0f,
                Plugin.Cfg.HeadSpinRpm.Value * 6f * pose.Spin01 * Time.deltaTime,
                Space.Self
            );
        }

        if (Effects != null)
        {
            // Called last, so the effects see this frame's pose after the drill has moved.
            Effects.Tick(handler, pose, phase);
        }
    }

    /// <summary>True while the local player is within <paramref name="radius"/> of the drill body.</summary>
    public static bool LocalPlayerNearDrill(float radius)
    {
        DrillRig? rig = Current;
        PlayerControllerB? player = GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController
            : null;
        if (rig == null || player == null || rig.Body == null)
        {
            return false;
        }

        // Compares squared lengths, so no square root is needed; a radius of 5 accepts squared
        // distances up to 25.
        return (player.transform.position - rig.Body.position).sqrMagnitude <= radius * radius;
    }
}
