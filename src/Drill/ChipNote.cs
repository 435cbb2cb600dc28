/*
 * Builds the sticky-note mesh and works out where it sits on the drill's hull. BuildMesh makes a
 * two-sided, slightly curled sheet. HullPose finds the note's pose on the hull collider and
 * returns it in the body's local space, so a note parented to the body stays put as the drill
 * moves.
 */
using UnityEngine;

namespace TheDrill.Drill;

/// A sticky note as a mesh, plus the pose math that places it on the hull.
internal static class ChipNote {
    internal const float HalfSize = 0.16f;   // 32 cm square
    // Local spot on the hull where the note belongs.
    private static readonly Vector3 Spot = new Vector3(-1.9f, 0.35f, 2.55f);
    // Fallback outward normal at that spot, in the body's local space.
    private static readonly Vector3 OutwardGuess = new Vector3(-0.98f, 0.19f, 0f);

    internal static Mesh BuildMesh() {
        var mesh = new Mesh { name = "TheDrill_StickyNote" };
        float h = HalfSize;
        // Sheet in x-y; the lower edge bows slightly out along z.
        var outline = new[] {
            (new Vector3( h, -h, 0.026f), Vector2.zero),
            (new Vector3(-h, -h, 0.041f), Vector2.right),
            (new Vector3( h, -0.08f, 0.005f), new Vector2(0f, 0.25f)),
            (new Vector3(-h, -0.08f, 0.009f), new Vector2(1f, 0.25f)),
            (new Vector3( h,  h, 0f), Vector2.up),
            (new Vector3(-h,  h, 0f), Vector2.one),
        };
        // Six outline points in three rows (bottom edge, a crease at y = -0.08, top edge) give two
        // quads per face; u is 0 at +x and 1 at -x.
        var v = new Vector3[12];
        var uv = new Vector2[12];
        for (int i = 0; i < 6; i++) {       // front face, then the back face just behind it
            v[i] = outline[i].Item1;
            uv[i] = outline[i].Item2;
            v[i + 6] = outline[i].Item1 - new Vector3(0f, 0f, 0.0015f);
            // Every back vertex samples the same UV point, so the back shows one spot of the
            // texture.
            uv[i + 6] = new Vector2(0.5f, 0.04f);
        }
        mesh.vertices = v;
        mesh.uv = uv;
        // Front triangles use indices 0 to 5; the back repeats them offset by 6 with reversed
        // winding, so it faces the other way.
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 2, 4, 3, 3, 4, 5, 6, 7, 8, 7, 9, 8, 8, 9, 10, 9, 11, 10 };
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        // Keeps the mesh from being freed by Resources.UnloadUnusedAssets while nothing references
        // it.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return mesh;
    }

    /// Position + rotation for the note on the hull relative to `body` (whose local space the
    /// poses live in). Raycasts the spot along the outward guess and uses the hull collider's
    /// normal there, lifting the note so its corners stay clear of the surface; falls back to the
    /// measured spot + outward guess on a miss.
    internal static void HullPose(Transform body, out Vector3 localPosition,
        out Quaternion localRotation) {
        // Only a collider on the body itself counts; colliders on children are not searched, and
        // without one the fallback pose is used.
        var hull = body.GetComponent<Collider>();                 // the collider on this body
        // The spot and the guess are body-local and are converted to world space here, because the
        // rays are cast in world space.
        var outward = body.TransformDirection(OutwardGuess).normalized;
        var spot = body.TransformPoint(Spot);

        // The note's plane axes, spanned against the outward guess.
        var axisX = Vector3.ProjectOnPlane(Vector3.up, outward).normalized;
        // The corner axes come from the guessed normal, not the hit normal, so corners are probed
        // in the guessed plane.
        var axisZ = Vector3.Cross(axisX, outward).normalized;
        var normal = outward;

        var anchor = spot;
        if (hull != null &&
            hull.Raycast(new Ray(spot + outward * 1.5f, -outward), out var hit, 3f)) {
            normal = hit.normal;
            anchor = hit.point;

            // Lift the note so the surface under every corner stays behind it.
            float neededOffset = 0f;
            foreach (var corner in new[] { axisX + axisZ, axisX - axisZ,
                -axisX + axisZ, -axisX - axisZ }) {
                // axisX + axisZ has length √2, so each probe lands about 0.215 m diagonally from
                // the centre, near the 0.226 m corners of the 0.32 m square.
                var cornerRay = new Ray(hit.point + corner * 0.152f + normal * 1.5f, -normal);
                if (!hull.Raycast(cornerRay, out var cornerHit, 3f)) continue;
                // Keeps the largest height, along the normal, of the surface under any corner
                // above the centre hit; a surface curving away gives a negative value and no lift.
                neededOffset = Mathf.Max(neededOffset,
                    Vector3.Dot(cornerHit.point - hit.point, normal));
            }
            anchor += normal * neededOffset;
        } else {
            Plugin.Log.LogWarning("Hull sticky note: raycast missed; using the measured fallback spot.");
        }

        // LookRotation's +z along the surface normal, with a small roll so it doesn't sit
        // perfectly axis-aligned.
        var rotation = Quaternion.LookRotation(normal, Vector3.up) *
                       Quaternion.Euler(0f, 0f, 6f);
        var position = anchor + normal * 0.004f;   // hover just above the surface
        // Converting back to body-local space keeps the pose valid when the body later moves or
        // turns.
        localPosition = body.InverseTransformPoint(position);
        localRotation = Quaternion.Inverse(body.rotation) * rotation;
    }
}
