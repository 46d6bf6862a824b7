using System;
using System.Collections.Generic;

namespace QualeTra.Runtime.ActiveSkills
{
    /// <summary>
    /// Tracks one black hole cycle: placement, the enemies it captured and the delayed burst.
    /// </summary>
    internal sealed class SiphonBlackHoleCycle
    {
        private readonly HashSet<ulong> _captured = new HashSet<ulong>();
        private bool _placed;
        private bool _burstResolved;

        public float StartedAt { get; private set; }
        public float ActiveUntil { get; private set; }
        public int CapturedCount => _captured.Count;
        /// <summary>
        /// IsPulling and IsEnding are exclusive once placed, split at ActiveUntil. Both are false
        /// before Place and after Cancel.
        /// </summary>
        public bool IsPulling(float now) => _placed && now < ActiveUntil;
        public bool IsEnding(float now) => _placed && now >= ActiveUntil;

        public void Place(float now, float duration)
        {
            StartedAt = now;
            ActiveUntil = now + duration;
            _captured.Clear();
            _placed = true;
            _burstResolved = false;
        }

        public void Capture(ulong enemyKey)
        {
            // Key 0 is treated as "no enemy". Captures after the burst resolves are ignored so the
            // damage stays fixed.
            if (_placed && !_burstResolved && enemyKey != 0)
            {
                _captured.Add(enemyKey);
            }
        }

        /// <summary>
        /// Host/offline owns the fixed burst: 10 DMG per captured enemy. It happens 0.28s after
        /// the pull ends.
        /// </summary>
        public bool TryResolveBurst(float now, bool hostAuthority, out float damage)
        {
            damage = 0f;
            // Fires at most once per placement. Example: ActiveUntil 5.0 resolves at now ≥ 5.28,
            // and 4 captures deal 40 damage.
            if (!hostAuthority || !_placed || _burstResolved || now < ActiveUntil + SiphonBlackHolePresentation.BurstDelay)
            {
                return false;
            }

            _burstResolved = true;
            damage = _captured.Count * 10f;
            return true;
        }

        public void Cancel()
        {
            _placed = false;
            _captured.Clear();
            StartedAt = 0f;
            ActiveUntil = 0f;
        }
    }

    public static class SiphonBlackHolePresentation
    {
        public const float BurstDelay = 0.28f;
        public const float TailDuration = 1.8f;
        public const float FinalRotationMultiplier = 30f;
        public const float FinalActiveScale = 3f;
        public const float BurstPeakScale = 10f;

        public static float ActiveScale(float progress)
        {
            return 1f + 2f * Clamp01(progress);
        }

        public static float PlaybackSpeed(float progress)
        {
            float clamped = Clamp01(progress);
            // Quadratic ramp of speed from 1x to 30x. For example, progress 0.5 gives 1 + 29·0.25
            // = 8.25x.
            return 1f + (30f - 1f) * clamped * clamped;
        }

        /// <summary>
        /// Integrates the playback curve over the pull, then keeps turning at the final speed.
        /// </summary>
        public static float RotationAngle(float age, float duration)
        {
            float safeDuration = Math.Max(0.01f, duration);
            float clampedAge = Math.Max(0f, Math.Min(safeDuration, age));
            float progress = clampedAge / safeDuration;
            // Closed-form integral of 35·(1+29p²) over the age, with p = age/duration. Example:
            // with duration 2 and age 2, the angle is 35·2·(1+29/3) ≈ 746.7°.
            float pullAngle = 35f * clampedAge * (1f + (30f - 1f) * progress * progress / 3f);
            // After the pull ends, it keeps turning at 35·30 = 1050°/s.
            return pullAngle + 35f * PlaybackSpeed(1f) * Math.Max(0f, age - safeDuration);
        }

        /// <summary>
        /// Cubic-out growth from the final active scale 3 to the burst peak 10 over the burst delay.
        /// </summary>
        public static float CollapseScale(float elapsed)
        {
            float normalized = Clamp01(elapsed / BurstDelay);
            float remaining = 1f - normalized;
            // The 7 equals BurstPeakScale minus FinalActiveScale. Halfway (0.14s) gives 3 +
            // 7·0.875 = 9.125.
            return FinalActiveScale + 7f * (1f - remaining * remaining * remaining);
        }

        private static float Clamp01(float value)
        {
            return Math.Max(0f, Math.Min(1f, value));
        }
    }
}
