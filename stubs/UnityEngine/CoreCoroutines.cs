// Stand-in for Unity's coroutine types (Coroutine, YieldInstruction, WaitForSeconds …, AsyncOperation): the player loop resumes them.
using System;
using System.Collections;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    /// <summary>A running coroutine; the loop steps it (see EngineLoop).</summary>
    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object waitingOn;     // current yield value
        internal int yieldFrame;       // frame of the last yield
        internal double resumeAt;      // for WaitForSeconds (scaled time)
        internal long yieldFixed;      // fixed-step count at the last yield (WaitForFixedUpdate)
        internal bool done;            // finished or stopped
        internal Coroutine waiter;     // a parent coroutine waiting on this one
        internal Coroutine() { }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < until - 1e-9) return true;
                until = -1; return false;
            }
        }
        public override void Reset() { until = -1; }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    /// <summary>An operation that finishes later (scene loads, authorization requests).</summary>
    public partial class AsyncOperation : YieldInstruction
    {
        bool isDoneValue;
        Action<AsyncOperation> completedHandlers;
        public bool isDone => isDoneValue;
        public float progress { get; internal set; }
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (isDoneValue) value?.Invoke(this); else completedHandlers += value; }
            remove { completedHandlers -= value; }
        }
        /// <summary>Marks the operation done and raises completed.</summary>
        internal void Complete()
        {
            if (isDoneValue) return;
            isDoneValue = true; progress = 1f;
            var h = completedHandlers; completedHandlers = null;
            try { h?.Invoke(this); } catch (Exception e) { EngineLoop.Report(e); }
        }
        internal static AsyncOperation Completed() { var op = new AsyncOperation(); op.Complete(); return op; }
    }
}
