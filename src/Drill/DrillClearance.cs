/*
 * Computes how far a character must be pushed ahead of the drill and how far sideways it must step
 * to get clear; DrillPlayerPush feeds it the character controller's position in the body's local
 * coordinates.
 */
using System;

namespace TheDrill.Drill;

/// Pure geometry for the player contact check (`DrillPlayerPush`): given a laterally centred body
/// moving along its own +z and a character's column relative to that body, how far forward must
/// the character go — and which side-step frees them? Unity-free so it can be tested headlessly.
internal static class DrillClearance {
    /// Half the body's width.
    internal const float HalfWidth = 1.9f;
    /// Extra margin over the character's radius.
    internal const float Padding = 0.12f;

    /// How far forward a character whose column spans [feet, top] at lateral position x with
    /// horizontal radius `radius` must be moved so the body can advance by `advance`. Zero when
    /// the character is out of reach; the nose reaches further near the centre line.
    internal static float ForwardOverlap(float x, float feet, float top, float z,
                                         float radius, float advance) {
        // Out of reach: no advance this step, a column wholly above 1.55 or below -3.2, or a
        // centre behind the body origin.
        if (advance <= 0f || feet >= 1.55f || top < -3.2f || z < 0f) return 0f;
        float overlapX = Math.Max(0f, Math.Abs(x) - radius - Padding);
        if (overlapX >= HalfWidth) return 0f;

        float noseMax = 3.2f;
        // Inside a narrower vertical band and near the centre line the nose reaches further:
        // overlapX up to 0.85 gives 5.32, and at 1.65 t is 1, so it falls to 3.2 and meets the
        // outer value. Example: x 0.5 and radius 0.4 give overlapX 0; with advance 0.05 at z 5 the
        // result is 5.32 + 0.4 + 0.12 + 0.05 - 5 = 0.89.
        if (top >= -1.65f && feet <= 1.5f && overlapX < 1.65f) {
            float t = Math.Max(0f, overlapX - 0.85f) / 0.8f;
            noseMax = 5.32f - 2.12f * t * t;
        }
        return Math.Max(0f, noseMax + radius + Padding + advance - z);
    }

    /// How far the character's column has to move along the body's lateral axis to clear a
    /// laterally centred body: `side` +1 moves it toward local +x, -1 toward -x.
    internal static float SideDistance(float x, float radius, int side) {
        // Signed offset to a target just past the edge: x 0.5 and radius 0.4 give 1.97 toward +x
        // and -2.97 toward -x.
        return side * (HalfWidth + radius + Padding + 0.05f) - x;
    }
}
