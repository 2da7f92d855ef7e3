// Stand-in for the Unity player loop's host side (no Unity counterpart): the start and the tests
// boot the engine, register scene builders and step frames here. Other stand-ins hook into a frame
// through these events, subscribing from a [ModuleInitializer].
using System;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        /// <summary>Start of a frame, before FixedUpdate: input devices take the queued state.</summary>
        public static event Action FrameStart;
        /// <summary>After each FixedUpdate pass, with Time.fixedDeltaTime: rigidbodies move.</summary>
        public static event Action<float> PhysicsStep;
        /// <summary>After the Update pass, with Time.deltaTime: navigation agents move.</summary>
        public static event Action<float> AfterUpdate;
        /// <summary>After LateUpdate: camera-rendering events.</summary>
        public static event Action Render;
        /// <summary>Around the single OnGUI pass: IMGUI recording.</summary>
        public static event Action GuiBegin, GuiEnd;
        /// <summary>End of the frame, after destroys.</summary>
        public static event Action FrameEnd;
        /// <summary>Reset(): every stand-in clears its static state (tests boot the engine again).</summary>
        public static event Action Resetting;
    }
}
