/*
 * Debug.ShowSlotGizmos: a translucent box over an interact area, so slot positions can be tuned.
 */
using UnityEngine;

namespace TheDrill.Drill;

internal static class DebugGizmo
{
    public static void AddBox(Transform parent, Vector3 size, Transform body)
    {
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = "TheDrill_Gizmo";
        Object.Destroy(box.GetComponent<Collider>());
        box.transform.SetParent(parent, false);
        box.transform.localScale = size;
        box.GetComponent<Renderer>().material.color = new Color(0f, 1f, 0.4f, 0.25f);
        box.layer = body.gameObject.layer;
    }
}
