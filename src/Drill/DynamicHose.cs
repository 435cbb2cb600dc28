/*
 * The pump hose shown instead of the static cord once the drill moves: a copy of the intact cord
 * mesh under the stationary root, stretched along the travel axis by the distance travelled.
 */
using UnityEngine;

namespace TheDrill.Drill;

public sealed class DynamicHose
{
    private Transform _hose;
    private MeshRenderer _renderer;

    public static DynamicHose Create(Transform root, Renderer cord)
    {
        GameObject go = new GameObject("TheDrill_PumpHose");
        go.transform.SetParent(root, false);
        go.transform.position = cord.transform.position;
        GameObject mesh = new GameObject("Mesh");
        mesh.transform.SetParent(go.transform, false);
        mesh.transform.rotation = cord.transform.rotation;
        mesh.transform.localScale = cord.transform.lossyScale;
        MeshFilter source = cord.GetComponent<MeshFilter>();
        if (source != null) mesh.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
        MeshRenderer renderer = mesh.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = cord.sharedMaterials;
        renderer.enabled = false;
        return new DynamicHose { _hose = go.transform, _renderer = renderer };
    }

    /// <summary>Shows the hose stretched by <paramref name="metres"/> of travel; hides it at 0.</summary>
    public void SetTravel(float metres)
    {
        if (_hose == null) return;
        _renderer.enabled = metres > 0f;
        _hose.localScale = new Vector3(1f, 1f, 1f + metres);
    }
}
