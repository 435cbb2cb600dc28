/*
 * Maps elapsed seconds to easing weights from 0 to 1: Reach stays at 0 until 0.12 s and reaches 1
 * at 0.79 s, while Release falls from 1 to 0 over ReturnSeconds.
 */
namespace TheDrill.Effects;

using UnityEngine;

/// <summary>Smoothstep timing curves for the charge reach and its release.</summary>
internal static class ChargeMotion
{
    internal const float ContactSeconds = 0.85f;
    internal const float ReturnSeconds = 0.32f;

    internal static float Ease(float progress)
    {
        float t = Mathf.Clamp01(progress);
        return t * t * (3f - 2f * t);
    }

    internal static float Reach(float seconds) => Ease((seconds - 0.12f) / 0.67f);

    internal static float Release(float seconds) => 1f - Ease(seconds / ReturnSeconds);
}
