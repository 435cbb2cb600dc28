/*
 * Turns the drill's phase and the time spent in it into a normalized pose (travel, spin, shake),
 * plus a brief cord kick at the start of spin-up. It keeps no state, so the caller can evaluate it
 * again on any frame.
 */
using UnityEngine;

namespace TheDrill.Drill;

public static class DrillMotion {
    /// Seconds the spin winds down once drilling has finished.
    public const float WindDownSeconds = 4f;

    /// Extra cord extension during the first 600 ms of spin-up: eased in over 160 ms and back
    /// out over the remaining 440 ms.
    public static float CordExtension(DrillPhase phase, float elapsed) {
        // A smoothstep of u scaled to 0.45: it peaks at 0.45 at 160 ms; at 380 ms, u is 0.5 and
        // the extension is 0.225.
        if (phase != DrillPhase.SpinningUp || elapsed <= 0f || elapsed >= 0.6f) return 0f;
        float u = elapsed < 0.16f ? elapsed / 0.16f : (0.6f - elapsed) / 0.44f;
        return 0.45f * u * u * (3f - 2f * u);
    }

    public static DrillPose Evaluate(
        DrillPhase phase,
        float elapsed,
        float spinUpSeconds,
        float travelSeconds) {
        switch (phase) {
            case DrillPhase.SpinningUp: {
                var u = Mathf.Clamp01(elapsed / spinUpSeconds);
                // Spin rises quadratically and shake linearly, ending at spin 1 and shake 0.6.
                return new DrillPose { Travel01 = 0f, Spin01 = u * u, Shake01 = 0.6f * u };
            }

            case DrillPhase.Drilling: {
                var u = Mathf.Clamp01(elapsed / travelSeconds);
                // Spin and shake stay full throughout, and travel follows the eased curve.
                return new DrillPose { Travel01 = EaseInOut(u), Spin01 = 1f, Shake01 = 1f };
            }

            case DrillPhase.Finished: {
                var u = 1f - Mathf.Clamp01(elapsed / WindDownSeconds);
                // u falls from 1 to 0 over WindDownSeconds, so spin fades quadratically and shake
                // fades from 0.5.
                return new DrillPose { Travel01 = 1f, Spin01 = u * u, Shake01 = u * 0.5f };
            }

            default:
                // Idle: rest pose.
                return default;
        }
    }

    // Constant speed in the middle with eased 8% shoulders; reaches exactly 1 at t = 1.
    private static float EaseInOut(float t) {
        // The pieces meet: at t 0.08 both the shoulder and the middle give about 0.0435, t 0.5
        // gives 0.5, and the middle slope is 1 / 0.92 ≈ 1.087.
        const float shoulder = 0.08f;
        if (t < shoulder)
            return 0.5f * t * t / shoulder / (1 - shoulder);
        if (t > 1 - shoulder)
            return 1f - 0.5f * (1 - t) * (1 - t) / shoulder / (1 - shoulder);
        return (t - shoulder / 2) / (1 - shoulder);
    }
}
