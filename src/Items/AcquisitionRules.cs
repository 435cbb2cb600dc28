/*
 * Decides when drill parts may appear, reads terminal orders for the data chip, and animates a
 * held battery part. AcquisitionRules holds only static checks, parsing and reply text, so it
 * keeps no state of its own. BatteryGrip re-poses the held part and the holder's arm bones in
 * LateUpdate, then undoes the arm pose in the next Update. BeginReach and Recoil set a coil target
 * and timing that LateUpdate blends toward and away from. Every other pose and arm step runs
 * inside LateUpdate.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TheDrill.Drill;
using TheDrill.Effects;
using TheDrill.Networking;
using UnityEngine;
namespace TheDrill.Items;

internal static class AcquisitionRules
{
    internal const int ChipPrice = 120;
    private const string OrderWord = "datachip";
    internal const string CancelText = "Cancelled order.\n\n";

    /// <summary>
    /// A saved quota of 2 or 3 is kept; any other value, such as 0, is replaced by 2 or 3, because
    /// Next's upper bound is exclusive.
    /// </summary>
    internal static int BatteryQuota(int saved, System.Random random)
    {
        return saved == 2 || saved == 3 ? saved : random.Next(2, 4);
    }

    /// <summary>
    /// Fails when the part already exists, fewer than two runs are completed, or the risk is blank.
    /// A risk of " s+ " becomes "S+", trims to "S" and passes. "S-" is only accepted whole, while
    /// "A-" and "B" fail.
    /// </summary>
    internal static bool Cable(string risk, int completed, bool exists)
    {
        if (exists || completed < 2 || string.IsNullOrWhiteSpace(risk))
            return false;
        string value = risk.Trim().ToUpperInvariant();
        string letter = value.TrimEnd('+');
        return letter is "A" or "S" or "SS" or "SSS" || value == "S-";
    }

    /// <summary>
    /// The required count must be 2 or 3 and already met. After that, only Titan counts, matched by
    /// scene name or by planet name; a null planet becomes "" and cannot match.
    /// </summary>
    internal static bool Battery(string? scene, string? planet, int completed, int required, bool exists)
    {
        if (exists || required is not (2 or 3) || completed < required)
            return false;
        string value = planet?.Trim() ?? "";
        return string.Equals(scene, "TitanLevel", StringComparison.OrdinalIgnoreCase)
            || value.Equals("8 Titan", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Titan", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsOrder(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return false;
        // Splits on spaces and tabs, so "buy  data-chip 3" becomes [buy, data-chip, 3].
        List<string> words = new(input.Trim().ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        // The Count > 1 guards keep a lone "buy" or a lone number from being stripped to nothing.
        if (words.Count > 1 && words[0] == "buy") words.RemoveAt(0);
        if (words.Count > 1 && int.TryParse(words[^1], out _)) words.RemoveAt(words.Count - 1);
        // The words are joined with hyphens removed: [data-chip] gives "datachip", and "data chip"
        // gives the same.
        string value = string.Concat(words).Replace("-", "");
        // A prefix of at least five letters is also accepted: "datac" orders, but "data" does not.
        return value == OrderWord || value == "datachips"
            || (value.Length >= 5 && OrderWord.StartsWith(value, StringComparison.Ordinal));
    }

    /// <summary>
    /// Any non-blank prefix of "confirm" counts, so "c" confirms, just as "d" denies below.
    /// </summary>
    internal static bool IsConfirm(string? word) =>
        !string.IsNullOrWhiteSpace(word) && "confirm".StartsWith(word.Trim().ToLowerInvariant(), StringComparison.Ordinal);

    internal static bool IsDeny(string? word) =>
        !string.IsNullOrWhiteSpace(word) && "deny".StartsWith(word.Trim().ToLowerInvariant(), StringComparison.Ordinal);

    internal static string RequestText => $"You have requested to order data chips. Amount: 1. \nTotal cost of items: ${ChipPrice}.\n\nPlease CONFIRM or DENY.\n\n";

    internal static string OrderedText(int newBalance) =>
        $"Ordered 1 data chips. Your new balance is ${newBalance}.\n\n" +
        "The Company has noted your interest in restricted equipment. Some things were sealed for a reason.\n\n" +
        "Make sure you know what you're doing.\n\n";

    internal static string CannotAffordText(int credits) =>
        $"You could not afford these items!\nYour balance is ${credits}. Total cost of these items is ${ChipPrice}.\n\n";

    /// <summary>
    /// Returns null when the order may proceed, otherwise the reply text. Checks run in order: an
    /// ordered chip wins over low credits, and low credits win over a full delivery. For example,
    /// 100 credits with a vehicle aboard gives the cannot-afford text.
    /// </summary>
    internal static string? Reject(ChipOrder state, int credits, int inTransit, bool vehicle)
    {
        if (state != ChipOrder.Available) return "One per crew. This item has already been ordered.\n\n";
        if (credits < ChipPrice) return CannotAffordText(credits);
        if (vehicle || inTransit >= 12) return "The delivery is full. Try again after the dropship leaves.\n\n";
        return null;
    }
}

/// <summary>
/// The high execution order runs this LateUpdate after most other scripts, so its transform and
/// bone writes are the last ones in each frame.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class BatteryGrip : MonoBehaviour
{
    private DrillPartItem? _item;
    private DrillPartSpec? _spec;
    private PlayerControllerB? _owner;
    private Arm? _left, _right;
    /// <summary>
    /// True while the arm bones hold this script's pose and their earlier rotations are saved for
    /// RestoreArms.
    /// </summary>
    private bool _posed;
    /// <summary>
    /// Time the current owner was first seen, used to ease the carry height in.
    /// </summary>
    private float _pickedUp;
    private Transform? _coil, _stance;
    /// <summary>
    /// Server time of coil contact; the reach progress is measured from it.
    /// </summary>
    private double _contact;
    /// <summary>
    /// Coil offset from the owner when the release starts, so the release follows the owner if they
    /// move.
    /// </summary>
    private Vector3 _releaseOrigin;
    /// <summary>
    /// -1 while not releasing, otherwise the Time.time at which Recoil ran.
    /// </summary>
    private float _release = -1f;

    private void Awake()
    {
        _item = GetComponent<DrillPartItem>();
    }

    internal void BeginReach(ItemCharger station, double contactAt)
    {
        if (station == null) return;
        // The coil is looked up as a child of the station's grandparent; without one, the station
        // itself is the target.
        Transform? frame = station.transform.parent?.parent;
        _coil = frame != null ? frame.Find("ChargeInductiveCoil") : null;
        if (_coil == null) _coil = station.transform;
        _stance = station.triggerScript != null ? station.triggerScript.playerPositionNode : null;
        _contact = contactAt;
        // A new reach cancels any release still running.
        _release = -1;
    }

    internal void Recoil()
    {
        if (_coil == null || _owner == null) return;
        _releaseOrigin = _coil.position - _owner.transform.position;
        _release = Time.time;
    }

    private void OnDisable()
    {
        // Puts the arm bones back so a disabled part does not leave them posed.
        RestoreArms();
        _owner = null;
        _coil = null;
    }

    private void RestoreArms()
    {
        if (!_posed) return;
        _posed = false;
        _left!.Restore();
        _right!.Restore();
    }

    private void Update()
    {
        RestoreArms();
    }

    private void LateUpdate()
    {
        PlayerControllerB? local = GameNetworkManager.Instance?.localPlayerController;
        if (local == null || _item == null) return;
        // Inspecting means the local player's grab animation holds this item at the local item
        // holder, before the normal held flags apply.
        bool inspecting = local.isGrabbingObjectAnimation && local.localItemHolder != null &&
            _item.parentObject == local.localItemHolder;
        PlayerControllerB? owner = inspecting ? local : _item.playerHeldBy;
        // A dead owner, a pocketed item, or an item not in hand drops the owner and any coil
        // target.
        if (owner == null || owner.isPlayerDead || _item.isPocketed ||
            (!inspecting && (!_item.isHeld || owner.currentlyHeldObjectServer != _item)))
        {
            _owner = null;
            _coil = null;
            return;
        }
        bool firstPerson = owner == local;
        // Remote holders are only moved during a coil reach, and otherwise keep their normal held
        // pose.
        if (!firstPerson && _coil == null) return;
        if (owner.inVehicleAnimation || owner.isClimbingLadder || owner.inSpecialInteractAnimation) return;

        if (_owner != owner)
        {
            _owner = owner;
            _spec = _item.Spec;
            _pickedUp = Time.time;
            // First person uses the arms rig and third person the body model's spine, so arm
            // lookup is redone each time the owner changes.
            Transform? rig = firstPerson ? owner.playerModelArmsMetarig :
                owner.transform.Find("ScavengerModel/metarig/spine");
            _left = Arm.Find(rig, "L");
            _right = Arm.Find(rig, "R");
            Plugin.Debug($"Battery grip: firstPerson={firstPerson}, left={_left is not null}, right={_right is not null}.");
        }

        DrillNetworkHandler? net = DrillNetworkHandler.Instance;
        // reaching is seconds since contact plus 0.85. For example, 0.5 s before contact gives
        // 0.35, and contact itself gives 0.85.
        float reaching = net != null ? (float)(net.ServerNow - _contact) + ChargeMotion.ContactSeconds : 0f;
        // The reach target is dropped once reaching passes 1.4, which is 0.55 s after contact, or
        // at once without a network handler.
        if (_coil != null && _release < 0 && (net == null || reaching > ChargeMotion.ContactSeconds + 0.55f)) _coil = null;
        if (_coil != null && _release >= 0 && Time.time - _release >= ChargeMotion.ReturnSeconds) _coil = null;
        // Before contact, the local player is slid across the ground toward the stance node at up
        // to 3.8 m/s. Offsets under 2 cm (0.0004 squared) are ignored.
        if (firstPerson && _coil != null && _stance != null && _release < 0 && reaching < ChargeMotion.ContactSeconds && owner.thisController != null && owner.thisController.enabled)
        {
            Vector3 delta = Vector3.ProjectOnPlane(_stance.position - owner.transform.position, Vector3.up);
            if (delta.sqrMagnitude > 0.0004f)
                owner.thisController.Move(Vector3.ClampMagnitude(delta, 3.8f * Time.deltaTime));
        }

        Vector3 position = transform.position;
        Quaternion rotation = transform.rotation;
        if (firstPerson && _spec != null && owner.gameplayCamera != null)
        {
            Transform camera = owner.gameplayCamera.transform;
            // positionDelta and rotationDelta are how far the item's current offsets differ from the
            // spec's, and they carry over to the camera-relative pose.
            Vector3 positionDelta = _item.itemProperties.positionOffset - _spec.PositionOffset;
            Vector3 rotationDelta = _item.itemProperties.rotationOffset - _spec.RotationOffset;
            float seat = ChargeMotion.Ease((Time.time - _pickedUp) / 0.24f);
            // Height is -0.32 - 0.19 * (1 - seat): -0.51 at seat 0 and -0.32 at seat 1.
            Vector3 carry = new(0f, -0.32f - 0.19f * (1 - seat), 0.68f);
            carry += positionDelta;
            // Depth is kept at 0.54 m or more in front of the camera.
            carry.z = Mathf.Max(0.54f, carry.z);
            position = camera.position + camera.rotation * carry;
            rotation = camera.rotation * Quaternion.Euler(new Vector3(-3f, 0f, 0f) + rotationDelta);
        }

        if (_coil != null)
        {
            Vector3 from = _stance != null ? _stance.position : owner.transform.position;
            Vector3 forward = Vector3.ProjectOnPlane(_coil.position - from, Vector3.up).normalized;
            // If the coil is almost straight above or below, the flat direction is near zero and
            // the owner's facing is used instead.
            if (forward.sqrMagnitude < 0.01f) forward = owner.transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            // The part's forward points up and its up points back toward the player, tilted 10
            // degrees about the right axis.
            Quaternion pack = Quaternion.AngleAxis(-10f, right) * Quaternion.LookRotation(Vector3.up, -forward);
            // During a release the target follows the owner by the saved offset instead of staying
            // at the coil.
            Vector3 seat = (_release < 0 ? _coil.position : owner.transform.position + _releaseOrigin) -
                pack * new Vector3(0f, -0.073f, 0f);
            float blend = _release < 0 ? ChargeMotion.Reach(reaching) : ChargeMotion.Release(Time.time - _release);
            position = Vector3.Lerp(position, seat, blend);
            rotation = Quaternion.Slerp(rotation, pack, blend);
        }
        else if (!firstPerson) return;

        transform.SetPositionAndRotation(position, rotation);
        // Arms are posed only when both are found, and their rotations are saved first so Update
        // can restore them.
        if (_left == null || _right == null || !_left.Valid || !_right.Valid) return;
        _left.Save();
        _right.Save();
        _posed = true;
        // Wrists sit 0.205 m to each side, pulled back by palm length so the palms rest on the
        // part's sides.
        _left.Pose(position + rotation * new Vector3(-0.205f, -0.026f, -_left.PalmLength), rotation, -1);
        _right.Pose(position + rotation * new Vector3(0.205f, -0.026f, -_right.PalmLength), rotation, 1);
    }

    private sealed class Arm
    {
        private readonly Transform _upper, _lower, _hand;
        private readonly Transform? _finger;
        private Quaternion _savedUpper, _savedLower, _savedHand;

        internal bool Valid => _upper != null && _lower != null && _hand != null;
        /// <summary>
        /// 60% of the hand-to-finger3 distance, or 0.085 without a finger bone.
        /// </summary>
        internal float PalmLength => _finger != null ? 0.6f * Vector3.Distance(_hand.position, _finger.position) : 0.085f;

        private Arm(Transform hand, string side)
        {
            _hand = hand;
            _lower = hand.parent;
            _upper = _lower.parent;
            _finger = hand.Find("finger3." + side);
        }

        internal static Arm? Find(Transform? rig, string side)
        {
            Transform? hand = rig != null ? DrillSceneBinder.FindDeep(rig, "hand." + side) : null;
            // Only a hand nested as arm.X_upper > arm.X_lower > hand.X is accepted; any other
            // hierarchy returns null.
            if (hand == null || hand.parent == null || hand.parent.parent == null ||
                hand.parent.name != "arm." + side + "_lower" || hand.parent.parent.name != "arm." + side + "_upper")
                return null;
            return new Arm(hand, side);
        }

        internal void Save()
        {
            _savedUpper = _upper.localRotation;
            _savedLower = _lower.localRotation;
            _savedHand = _hand.localRotation;
        }

        internal void Restore()
        {
            if (!Valid) return;
            _upper.localRotation = _savedUpper;
            _lower.localRotation = _savedLower;
            _hand.localRotation = _savedHand;
        }

        /// <summary>
        /// Two-bone IK. The wrist target is clamped into the arm's reachable range. The elbow is
        /// then placed from the two bone lengths, pushed along a pole set by the part's rotation
        /// and side.
        /// </summary>
        internal void Pose(Vector3 wrist, Quaternion pack, float side)
        {
            Vector3 shoulder = _upper.position;
            Vector3 upperArm = _lower.position - shoulder;
            Vector3 forearm = _hand.position - _lower.position;
            Vector3 reach = wrist - shoulder;
            float distance = reach.magnitude;
            if (distance < 0.001f || upperArm.sqrMagnitude < 0.0001f || forearm.sqrMagnitude < 0.0001f) return;
            reach /= distance;
            distance = Mathf.Clamp(distance, Mathf.Abs(upperArm.magnitude - forearm.magnitude) + 0.001f,
                upperArm.magnitude + forearm.magnitude - 0.001f);
            wrist = shoulder + reach * distance;
            // along is where the elbow projects onto the reach line. With upper 0.3, forearm 0.25
            // and distance 0.4, along is about 0.234 and lift about 0.187.
            float along = (upperArm.sqrMagnitude - forearm.sqrMagnitude + distance * distance) / (2 * distance);
            float lift = Mathf.Sqrt(Mathf.Max(0f, upperArm.sqrMagnitude - along * along));
            Vector3 pole = Vector3.ProjectOnPlane(pack * new Vector3(side * 0.6f, -1, -0.3f), reach).normalized;
            Vector3 elbow = shoulder + reach * along + pole * lift;
            _upper.rotation = Quaternion.FromToRotation(upperArm, elbow - shoulder) * _upper.rotation;
            // Uses hand and elbow positions after the upper bone has turned, so the upper bone
            // must be set first.
            _lower.rotation = Quaternion.FromToRotation(_hand.position - _lower.position, wrist - _lower.position) * _lower.rotation;
            _hand.rotation = Quaternion.LookRotation(pack * new Vector3(side, -0.25f, 0f), pack * Vector3.forward);
        }
    }
}
