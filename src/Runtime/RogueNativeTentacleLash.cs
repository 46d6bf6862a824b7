/*
 * Draws a short-lived wavy tentacle between two points using a pooled GPUCurvy from the game's
 * curve manager. Spawn picks a curve type at random, allocates a curve, retrying with OutIn if
 * that fails, creates a GameObject carrying this component with randomised wave parameters, and
 * draws the first frame at zero extension. Each Update advances the age, recomputes the control
 * points and extension, and destroys the object once the lifetime ends; OnDestroy hands the curve
 * back to the pool.
 */
using System;
using GameData;
using GPUCurves;
using QualeTra.Core;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace QualeTra.Runtime;

public sealed class RogueNativeTentacleLash : MonoBehaviour
{
    private const float OutSeconds = 0.05f;
    private const float HangSeconds = 0.42f;
    private const float InSeconds = 0.2f;
    private const int FallbackPointCount = 12;

    private GPUCurvy? _curvy;
    private Il2CppStructArray<GPUC_ControlPoint>? _points;
    private Vector3 _start;
    private Vector3 _end;
    private float _age;
    private float _seed;
    private float _planeAngle;
    private float _frequencyA;
    private float _frequencyB;
    private float _speedA;
    private float _speedB;
    private float _phaseB;
    private float _amplitude;

    /// <summary>
    /// Il2CppInterop uses this pointer constructor when wrapping a native instance of this type.
    /// </summary>
    public RogueNativeTentacleLash(IntPtr ptr)
        : base(ptr)
    {
    }

    [HideFromIl2Cpp]
    public static void Spawn(Vector3 start, Vector3 end)
    {
        try
        {
            float mode = UnityEngine.Random.value;
            // One random draw against 0.55 and 0.85 gives roughly 55% OutIn, 30% InOut and 15% In.
            GPUCurvyType type = mode < 0.55f
                ? GPUCurvyType.OutIn
                : mode < 0.85f
                    ? GPUCurvyType.InOut
                    : GPUCurvyType.In;
            // Lowers the start point by 0 for OutIn, 0.1 for InOut and 0.2, the InSeconds value,
            // for In.
            float startLift = type switch
            {
                GPUCurvyType.OutIn => 0f,
                GPUCurvyType.InOut => 0.1f,
                _ => InSeconds
            };
            if (!GPUCurvyManager.TryAllocateGPUCurvy(type, out GPUCurvy curvy) || curvy == null)
            {
                // On allocation failure the lift is dropped because the only fallback is OutIn;
                // when OutIn itself failed there is no second attempt.
                startLift = 0f;
                if (type != GPUCurvyType.OutIn)
                {
                    GPUCurvyManager.TryAllocateGPUCurvy(GPUCurvyType.OutIn, out curvy);
                }
            }

            if (curvy == null)
            {
                RogueLogger.InfoRateLimited("ForbiddenAgitationNativeTentaclePool",
                    "[ForbiddenAgitation] Native GPUCurvy tentacle pool is exhausted.", 2f);
                return;
            }

            RogueNativeTentacleLash lash = new GameObject("KRP_ForbiddenAgitation_NativeTentacle").AddComponent<RogueNativeTentacleLash>();
            lash._curvy = curvy;
            // Uses the curve's own point count when it exceeds one, otherwise 12.
            lash._points = new Il2CppStructArray<GPUC_ControlPoint>(curvy.m_pointCount > 1 ? curvy.m_pointCount : FallbackPointCount);
            lash._start = start + Vector3.down * startLift;
            lash._end = end;
            lash._seed = UnityEngine.Random.value * 10f;
            lash._planeAngle = UnityEngine.Random.Range(-20f, 20f);
            lash._frequencyA = UnityEngine.Random.Range(1.5f, 5f);
            lash._frequencyB = UnityEngine.Random.Range(2f, 7f);
            // Each wave gets a random speed with a random sign, so it can travel either way along
            // the tentacle.
            lash._speedA = UnityEngine.Random.Range(10f, 30f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            lash._speedB = UnityEngine.Random.Range(8f, 26f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            lash._phaseB = UnityEngine.Random.value * Mathf.PI * 2f;
            lash._amplitude = UnityEngine.Random.Range(0.7f, 1.3f);
            // Drawing once at extend 0 feeds the curve before the first Update.
            lash.Draw(0f);
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("ForbiddenAgitationNativeTentacle",
                "[ForbiddenAgitation] Native GPUCurvy tentacle failed: " + ex.Message, 2f);
        }
    }

    private void Update()
    {
        try
        {
            _age += Time.deltaTime;
            // Lifetime is 0.05 + 0.42 + 0.2 = 0.67 seconds.
            float duration = OutSeconds + HangSeconds + InSeconds;
            if (_age >= duration)
            {
                Destroy(gameObject);
                return;
            }

            // Extension ramps from 0 to 1 over the out phase, holds at 1, then falls to 0 over the
            // in phase. Example: age 0.025 gives 0.5; age 0.57 gives 1 - (0.57 - 0.47) / 0.2 =
            // 0.5.
            float extend = _age < OutSeconds ? _age / OutSeconds : _age < OutSeconds + HangSeconds ? 1f : 1f - (_age - OutSeconds - HangSeconds) / InSeconds;
            Draw(Mathf.Clamp01(extend));
        }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("ForbiddenAgitationNativeTentacleUpdate",
                "[ForbiddenAgitation] Native GPUCurvy update failed: " + ex.Message, 2f);
            // Destroying on any failure also triggers OnDestroy, which releases the curve.
            Destroy(gameObject);
        }
    }

    [HideFromIl2Cpp]
    private void Draw(float extend)
    {
        GPUCurvy? curvy = _curvy;
        Il2CppStructArray<GPUC_ControlPoint>? points = _points;
        if (curvy == null || points == null) { return; }

        // Builds a frame along the start-to-end axis: side is horizontal and perpendicular to it,
        // rotated by the random plane angle, and up completes the frame. A near-vertical axis
        // makes the cross product with world up vanish, so side falls back to world right.
        Vector3 axis = _end - _start;
        float length = axis.magnitude;
        Vector3 forward = length > 0.001f ? axis / length : Vector3.forward;
        Vector3 side = Vector3.Cross(Vector3.up, forward);
        if (side.sqrMagnitude < 0.001f) { side = Vector3.right; }
        side = Quaternion.AngleAxis(_planeAngle, forward) * side.normalized;
        Vector3 up = Vector3.Cross(forward, side).normalized;
        // Pulse swings between 0.3 and 1.0 eight times per second of age.
        float pulse = 0.65f
                      + 0.35f
                      * Mathf.Sin(_age * 8f * Mathf.PI * 2f + _seed);
        // Wave size is 7% of the length capped at 0.45, then scaled by the random factor and the
        // pulse; length 5 gives 0.35 before scaling, while length 10 hits the cap.
        float amplitude = Mathf.Min(
            0.45f,
            length * 0.07f) * _amplitude * pulse;
        int count = points.Length;
        // With four or more points, point 1 maps to t = 0 and point count-2 to t = 1, leaving the
        // outermost points just beyond each end; with 12 points the span is 9, so t runs from -1/9
        // to 10/9. With fewer points t spans 0 to 1 evenly.
        int renderedSpan = count >= 4 ? count - 3 : 0;
        for (int i = 0; i < count; i++)
        {
            float t = renderedSpan > 0 ? (i - 1) / (float)renderedSpan
                : count > 1 ? i / (float)(count - 1) : 0f;
            // Influence is zero at both ends and one mid-way, pinning the ends to start and end
            // while the middle waves; clamping keeps the outer points on the straight axis line.
            float influence = Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
            float waveA = Mathf.Sin(t * Mathf.PI * _frequencyA - _age * _speedA + _seed);
            float waveB = Mathf.Sin(t * Mathf.PI * _frequencyB - _age * _speedB + _phaseB);
            points[i] = new GPUC_ControlPoint
            {
                pos = _start + axis * t + side * (waveA
                      * 1.4f * amplitude * influence)
                      + up * (waveB * 0.25f * amplitude * influence)
            };
        }

        curvy.m_isVisible = true;
        curvy.FeedControlPositions(points);
        curvy.FeedSettings(extend, 1f, up);
        curvy.CalculateEndPointsAndUpdateGPU();
    }

    private void OnDestroy()
    {
        GPUCurvy? curvy = _curvy;
        // The field is cleared before release, so a second OnDestroy does nothing; a failed
        // release is only logged.
        _curvy = null;
        if (curvy == null) { return; }
        try { GPUCurvyManager.DeallocateGPUCurvy(curvy); }
        catch (Exception ex)
        {
            RogueLogger.InfoRateLimited("ForbiddenAgitationNativeTentacleRelease",
                "[ForbiddenAgitation] Native GPUCurvy release failed: " + ex.Message, 2f);
        }
    }
}
