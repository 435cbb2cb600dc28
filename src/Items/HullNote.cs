/*
 * Pins a sticky note to the drill body by applying a server-set body-local pose every frame. Only
 * the server writes the three network variables, so clients follow the pinned state without
 * changing it.
 */
using TheDrill.Drill;
using Unity.Netcode;
using UnityEngine;

namespace TheDrill.Items;

/// <summary>
/// A sticky note pinned to the drill body. While stuck and lying loose, it is re-pinned
/// every frame to its remembered body-local pose. Picking it up, pocketing it or parenting
/// it elsewhere unsticks it (the server clears the flag).
/// </summary>
public class HullNote : PhysicsProp
{
    public NetworkVariable<bool> stuck = new(writePerm: NetworkVariableWritePermission.Server);
    public NetworkVariable<Vector3> bodyLocalPosition = new(writePerm: NetworkVariableWritePermission.Server);
    public NetworkVariable<Quaternion> bodyLocalRotation = new(Quaternion.identity, writePerm: NetworkVariableWritePermission.Server);

    public override void Update()
    {
        base.Update();
        if (!stuck.Value)
        {
            return;
        }

        // Any holder or parent counts as carrying; clients only stop pinning until the server's
        // cleared flag reaches them.
        if (isHeld || isPocketed || playerHeldBy != null || parentObject != null)
        {
            if (IsServer)
            {
                stuck.Value = false;
            }

            return;
        }

        // With no current rig or no body, the note is left where it is for this frame.
        var body = DrillRig.Current != null ? DrillRig.Current.Body : null;
        if (body == null)
        {
            return;
        }

        // Converts the stored body-local pose to world space, so the note follows the body as it
        // moves or turns.
        transform.SetPositionAndRotation(body.TransformPoint(bodyLocalPosition.Value), body.rotation * bodyLocalRotation.Value);
        // Keep the floor target on the pinned spot, in parent space when parented.
        targetFloorPosition = transform.parent != null
            ? transform.parent.InverseTransformPoint(transform.position)
            : transform.position;
    }
}
