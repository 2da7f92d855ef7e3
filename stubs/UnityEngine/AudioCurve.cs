// Stand-in for Unity's curves (UnityEngine.AnimationCurve, Keyframe, WrapMode): cubic Hermite between keys using their tangents.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }

    public partial struct Keyframe
    {
        /// <summary>
        /// This stub has no inWeight, outWeight or weightedMode, which Unity's Keyframe has, so
        /// Evaluate always uses plain unweighted Hermite tangents.
        /// </summary>
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        readonly List<Keyframe> list = new List<Keyframe>();
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { if (keys != null) foreach (var k in keys) AddKey(k); }

        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < list.Count && list[i].time < key.time) i++;
            if (i < list.Count && list[i].time == key.time) return -1;
            list.Insert(i, key);
            return i;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float t = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, t), new Keyframe(timeEnd, valueEnd, t, 0f));
        }

        public float Evaluate(float time)
        {
            int n = list.Count;
            if (n == 0) return 0f;
            if (n == 1) return list[0].value;
            float t0 = list[0].time, t1 = list[n - 1].time, span = t1 - t0;
            if (time < t0) time = Wrap(time, t0, span, preWrapMode);
            else if (time > t1) time = Wrap(time, t0, span, postWrapMode);
            if (time <= t0) return list[0].value;
            if (time >= t1) return list[n - 1].value;
            int i = 0;
            while (i < n - 2 && time >= list[i + 1].time) i++;
            Keyframe a = list[i], b = list[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt
                 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }

        static float Wrap(float time, float t0, float span, WrapMode mode)
        {
            if (span <= 0f) return t0;
            if (mode == WrapMode.Loop) return t0 + Mathf.Repeat(time - t0, span);
            if (mode == WrapMode.PingPong) return t0 + Mathf.PingPong(time - t0, span);
            return time;   // clamped by the caller
        }
    }
}
