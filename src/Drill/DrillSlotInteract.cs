/*
 * The interact side of one drill slot, on its trigger object. Pressing interact while holding an
 * item hands it to the server for this slot (the server refunds what the slot refuses);
 * pressing it empty-handed at a filled, removable slot asks for the part back.
 */
using GameNetcodeStuff;
using TheDrill.Networking;
using UnityEngine;

namespace TheDrill.Drill;

public class DrillSlotInteract : MonoBehaviour
{
    public DrillRig Rig;
    public DrillSlotDefinition Def;
    public InteractTrigger Trigger;
    public Collider Collider;
    public Transform Anchor;
    public AudioSource Audio;

    private void Update()
    {
        DrillNetworkHandler? handler = DrillNetworkHandler.Instance;
        if (Trigger == null || handler == null) return;
        bool filled = handler.IsSlotFilled(Def.Id);
        Trigger.interactable = !filled || Def.Removable;
        Trigger.hoverTip = filled ? $"Remove {Def.DisplayName} : [E]" : $"Insert {Def.DisplayName} : [E]";
        Trigger.disabledHoverTip = Def.DisplayName;
    }

    public void OnInteract(PlayerControllerB player)
    {
        DrillNetworkHandler? handler = DrillNetworkHandler.Instance;
        if (handler == null || player == null || player != GameNetworkManager.Instance.localPlayerController)
        {
            return;
        }

        GrabbableObject held = player.currentlyHeldObjectServer;
        if (held != null)
        {
            player.DiscardHeldObject();
            handler.InsertItemServerRpc((int)Def.Id, held.NetworkObject, (int)player.playerClientId, player.transform.position);
        }
        else if (handler.IsSlotFilled(Def.Id) && Def.Removable)
        {
            handler.RemoveItemServerRpc((int)Def.Id, (int)player.playerClientId, player.transform.position);
        }
    }
}
