// Stand-in for the Unity engine API (coroutines and yield instructions); not the engine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    /// <summary>A running coroutine: a stack of nested routines, resumed by <see cref="EngineLoop"/>.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private Func<bool> _wait;
        private int _resumeFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        internal void Stop() => done = true;

        internal bool Ready => !done && Time.frameCount >= _resumeFrame && (_wait == null || _wait());

        /// <summary>Runs the routine up to its next yield; a nested routine runs at once, and its
        /// parent goes on in the same step when it ends.</summary>
        internal void Step()
        {
            _wait = null;
            while (!done)
            {
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!moved)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) done = true;
                    continue;
                }
                _resumeFrame = Time.frameCount + 1;
                switch (top.Current)
                {
                    case IEnumerator nested: _stack.Push(nested); continue; // also custom yield instructions
                    case Coroutine other: _wait = () => other.done; return;
                    case WaitForSeconds w:
                        float end = Time.time + w.seconds;
                        _wait = () => Time.time >= end;
                        return;
                    // Any other yielded value, null included, resumes on the next frame; Unity's
                    // WaitForEndOfFrame would resume later in the same frame.
                    default: return;
                }
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _seconds;
        private double _end = -1;
        public WaitForSecondsRealtime(float time) => _seconds = time;

        public override bool keepWaiting
        {
            get
            {
                // The clock read here moves only by the frame times passed to the loop, not by
                // wall time as it does in Unity.
                if (_end < 0) _end = Time.realtimeSinceStartupAsDouble + _seconds;
                return Time.realtimeSinceStartupAsDouble < _end;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) => _predicate = predicate;
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) => _predicate = predicate;
        public override bool keepWaiting => _predicate();
    }
}
