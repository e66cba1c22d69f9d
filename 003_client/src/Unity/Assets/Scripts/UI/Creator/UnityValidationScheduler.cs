using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using UnityEngine;
using EltaTia.Creator.Session;
using EltaTia.Creator.Validation;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>The Unity adapter for the Main Thread's validation policy: a debounce on the editor
    /// clock, pure checks on the thread pool. The debounce is owned here rather than by a Unity
    /// coroutine - the clock is the harness's seam, and an engine routine cannot be walked
    /// by hand. The results come back through a concurrent queue, drained on the Main Thread.</summary>
    internal sealed class UnityValidationScheduler : IValidationScheduler
    {
        /// <summary>How long the workspace has to stop changing before the card is re-examined.</summary>
        public const double DebounceSeconds = 0.3;

        private readonly Func<double> _clock;
        private readonly Func<WorkspaceSnapshot, ValidationResult> _validate;
        private readonly ConcurrentQueue<Done> _done = new();

        private WorkspaceSnapshot _pending;
        private Action<ValidationResult> _pendingCallback;
        private double _due;
        private int _generation;
        private int _running;

        public UnityValidationScheduler(Func<double> clock = null, Func<WorkspaceSnapshot, ValidationResult> validate = null)
        {
            _clock = clock ?? (() => Time.realtimeSinceStartupAsDouble);
            _validate = validate ?? (snapshot => Validator.Validate(snapshot, null));
        }

        /// <summary>True while a check is waiting out its debounce or running on the pool - the
        /// validation indicator shows exactly this, nothing more.</summary>
        public bool Busy => _pending != null || _running > 0;

        /// <summary>Takes the latest snapshot and restarts the debounce; only the newest survives.</summary>
        public void Schedule(WorkspaceSnapshot snapshot, Action<ValidationResult> onDone)
        {
            _pending = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            _pendingCallback = onDone ?? throw new ArgumentNullException(nameof(onDone));
            _due = _clock() + DebounceSeconds;
            _generation++;
        }

        /// <summary>Called once per frame by the Main Thread: starts a due check and publishes the
        /// finished one - and only if nothing has changed since it was started, so a result that
        /// lost the race is dropped here instead of at its site.</summary>
        public void Tick()
        {
            if (_pending != null && _clock() >= _due) Start();

            while (_done.TryDequeue(out var done))
            {
                _running--;
                if (done.Generation != _generation) continue;
                if (done.Error != null)
                {
                    Debug.LogWarning("EltaTia: card validation failed: " + done.Error);
                    done.Callback(Validator.FailedRun(done.Snapshot, done.Error));
                }
                else done.Callback(done.Result);
            }
        }

        private void Start()
        {
            var snapshot = _pending;
            var callback = _pendingCallback;
            var generation = _generation;
            _pending = null;
            _pendingCallback = null;
            _running++;

            //  The check is a pure function of its snapshot: nothing on the pool touches a Unity
            //  object, a Document or the clock. A rule that throws still clears the indicator - a
            //  stuck "checking" badge would read as the editor hanging.
            Task.Run(() =>
            {
                try { _done.Enqueue(new Done(generation, snapshot, _validate(snapshot), null, callback)); }
                catch (Exception e) { _done.Enqueue(new Done(generation, snapshot, null, e, callback)); }
            });
        }

        /// <summary>One finished check, crossing the thread boundary.</summary>
        private sealed class Done
        {
            public Done(int generation, WorkspaceSnapshot snapshot, ValidationResult result, Exception error, Action<ValidationResult> callback)
            {
                Generation = generation;
                Snapshot = snapshot;
                Result = result;
                Error = error;
                Callback = callback;
            }
            public int Generation { get; }
            public WorkspaceSnapshot Snapshot { get; }
            public ValidationResult Result { get; }
            public Exception Error { get; }
            public Action<ValidationResult> Callback { get; }
        }
    }
}
