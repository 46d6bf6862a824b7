// Stand-in for Unity: ParticleSystem, Animator, Animation, AnimationClip, AnimationCurve and Keyframe (they keep what is set; nothing plays).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public class ParticleSystem : Component
    {
        private Color m_startColor = Color.white;

        /// <summary>The main module; like Unity's, it writes through to this particle system.</summary>
        public MainModule main => new MainModule(this);

        public void Play()
        {
            Play(true);
        }

        /// <summary>
        /// Unity's Play starts this system emitting, but here the system itself keeps no play
        /// state. withChildren only passes the call on to the other ParticleSystems under this
        /// GameObject.
        /// </summary>
        public void Play(bool withChildren)
        {
            if (withChildren)
            {
                ForChildren(p => p.Play(false));
            }
        }

        public void Stop()
        {
            Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (withChildren)
            {
                ForChildren(p => p.Stop(false, stopBehavior));
            }
        }

        public void Clear()
        {
            Clear(true);
        }

        /// <summary>
        /// This is empty. Unity removes the live particles of this system, and of its child systems
        /// when withChildren is true. This stub has no particles and, unlike its Play and Stop,
        /// does not visit the children.
        /// </summary>
        public void Clear(bool withChildren)
        {
        }

        private void ForChildren(Action<ParticleSystem> action)
        {
            if (gameObject == null)
            {
                return;
            }
            foreach (ParticleSystem p in gameObject.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!ReferenceEquals(p, this))
                {
                    action(p);
                }
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_owner;

            internal MainModule(ParticleSystem owner)
            {
                m_owner = owner;
            }

            public Color startColor
            {
                get => m_owner.m_startColor;
                set => m_owner.m_startColor = value;
            }
        }
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        internal float time { get; set; }

        internal float value { get; set; }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys ?? new Keyframe[0];
        }

        internal Keyframe[] keys { get; set; }
    }

    public sealed class AnimationClip : Object
    {
        internal readonly List<KeyValuePair<string, AnimationCurve>> Curves = new List<KeyValuePair<string, AnimationCurve>>();

        public bool legacy { get; set; }

        public void SetCurve(string relativePath, Il2CppSystem.Type type, string propertyName, AnimationCurve curve)
        {
            Curves.Add(new KeyValuePair<string, AnimationCurve>(relativePath + ":" + type?.Name + "." + propertyName, curve));
        }
    }

    public sealed class Animation : Behaviour
    {
        private readonly Dictionary<string, AnimationClip> m_clips = new Dictionary<string, AnimationClip>();

        public void AddClip(AnimationClip clip, string newName)
        {
            m_clips[newName] = clip;
        }

        public AnimationClip GetClip(string name)
        {
            return name != null && m_clips.TryGetValue(name, out AnimationClip clip) ? clip : null;
        }

        /// <summary>True when the clip exists; the stand-in does not animate.</summary>
        public bool Play(string animation)
        {
            return GetClip(animation) != null;
        }
    }
}
