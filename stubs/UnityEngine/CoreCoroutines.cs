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

    /// <summary>An operation that finishes later (scene loads, authorization requests).</summary>
    public partial class AsyncOperation : YieldInstruction
    {
        bool isDoneValue;
        Action<AsyncOperation> completedHandlers;
        public bool isDone => isDoneValue;
        /// <summary>Marks the operation done and raises completed.</summary>
        internal void Complete()
        {
            if (isDoneValue) return;
            isDoneValue = true;
            var h = completedHandlers; completedHandlers = null;
            try { h?.Invoke(this); } catch (Exception e) { EngineLoop.Report(e); }
        }
        internal static AsyncOperation Completed() { var op = new AsyncOperation(); op.Complete(); return op; }
    }
}
