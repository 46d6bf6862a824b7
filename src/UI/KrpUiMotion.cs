/*
 * Easing curves and frame-rate-independent damping for UI animation; the curves clamp t to 0..1
 * and nothing keeps state.
 */
using UnityEngine;

namespace QualeTra.UI;

/// <summary>动效数学工具：缓动曲线与指数阻尼跟随。</summary>
public static class KrpUiMotion
{
    /// <summary>easeOutCubic —— 打开类动效。</summary>
    public static float EaseOutCubic(float t)
    {
        t = Mathf.Clamp01(t);
        float inv = 1f - t;
        return 1f - (inv * inv * inv);
    }

    /// <summary>easeInCubic —— 关闭/收起，加速离场。</summary>
    public static float EaseInCubic(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * t;
    }

    /// <summary>easeOutBack —— 带轻微过冲的缓出。</summary>
    public static float EaseOutBack(float t)
    {
        t = Mathf.Clamp01(t);
        const float c1 = 1.70158f;
        const float c3 = c1 + 1f;
        // Shifted so t=0 gives 1 - 2.70158 + 1.70158 = 0 and t=1 gives 1, overshooting 1 in
        // between.
        float x = t - 1f;
        return 1f + (c3 * x * x * x) + (c1 * x * x);
    }

    /// <summary>指数阻尼跟随：将 <paramref name="current"/> 以 <paramref name="speed"/>
    /// (1/秒) 的指数速率逼近 <paramref name="target"/>。
    /// speed &lt;= 0 视为不插值，直接返回 target。</summary>
    public static float Damp(float current, float target, float speed, float deltaTime)
    {
        if (speed <= 0f)
            return target;
        // Eased fraction 1 - e^(-speed*dt): speed 10 over 0.1 s covers about 63% of the gap
        // however frames split it; negative deltaTime moves nothing.
        return Mathf.Lerp(current, target, 1f - Mathf.Exp(-speed * Mathf.Max(0f, deltaTime)));
    }
}
