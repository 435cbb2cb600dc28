/*
 * Builds the purely visual stand-in of an inserted part: copies of the meshes of the item's spawn
 * prefab under the slot's anchor, seated InsertDepth inside the mouth, with no colliders or
 * network parts.
 */
using UnityEngine;

namespace TheDrill.Drill;

public static class SlotVisualFactory
{
    public static GameObject? Create(Item item, Transform anchor, DrillSlotDefinition def)
    {
        if (item == null || item.spawnPrefab == null || anchor == null) return null;

        Transform prefab = item.spawnPrefab.transform;
        GameObject group = new GameObject($"TheDrill_SlotVisual_{def.Id}");
        group.transform.SetParent(anchor, false);
        group.transform.localPosition = new Vector3(0f, 0f, -def.InsertDepth);
        foreach (MeshFilter source in item.spawnPrefab.GetComponentsInChildren<MeshFilter>())
        {
            MeshRenderer sourceRenderer = source.GetComponent<MeshRenderer>();
            if (sourceRenderer == null) continue;
            GameObject copy = new GameObject(source.name);
            copy.transform.SetParent(group.transform, false);
            copy.transform.localPosition = prefab.InverseTransformPoint(source.transform.position);
            copy.transform.localRotation = Quaternion.Inverse(prefab.rotation) * source.transform.rotation;
            copy.transform.localScale = source.transform.lossyScale;
            copy.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
            copy.AddComponent<MeshRenderer>().sharedMaterials = sourceRenderer.sharedMaterials;
        }

        return group;
    }
}
