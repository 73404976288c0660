// Stand-in for the Unity engine: the player loop. In Unity the scene's awaits resume on the main
// thread once a frame; here the thread that calls Install gets a SynchronizationContext that runs
// what was posted to it once a frame, and started coroutines are stepped each frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private const int FrameMilliseconds = 16;

        private static FrameSynchronizationContext _context = new FrameSynchronizationContext();
        private static readonly List<IEnumerator> _coroutines = new List<IEnumerator>();

        /// <summary>
        /// Makes the calling thread the main thread, with nothing posted, no coroutine running and
        /// no quit asked.
        /// </summary>
        public static void Install()
        {
            Application.quitRequested = false;
            _coroutines.Clear();
            _context = new FrameSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(_context);
        }

        /// <summary>
        /// Runs frames until done() is true, Application.Quit is called or the timeout passes;
        /// onFrame runs at the end of every frame. Returns done().
        /// </summary>
        public static bool RunUntil(Func<bool> done, Action onFrame, TimeSpan timeout)
        {
            Stopwatch clock = Stopwatch.StartNew();

            while (!done() && !Application.quitRequested)
            {
                if (timeout != Timeout.InfiniteTimeSpan && clock.Elapsed > timeout)
                {
                    return false;
                }

                _context.RunPosted();
                StepCoroutines();
                onFrame?.Invoke();
                Thread.Sleep(FrameMilliseconds);
            }

            return done();
        }

        internal static Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                _coroutines.Add(routine);
            }

            return new Coroutine();
        }

        private static void StepCoroutines()
        {
            foreach (IEnumerator routine in _coroutines.ToArray())
            {
                if (routine.Current is WaitForSecondsRealtime wait && wait.keepWaiting)
                {
                    continue;
                }

                if (!routine.MoveNext())
                {
                    _coroutines.Remove(routine);
                }
            }
        }

        private sealed class FrameSynchronizationContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> _posted =
                new ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                _posted.Enqueue(new KeyValuePair<SendOrPostCallback, object>(callback, state));
            }

            /// <summary>Runs what was posted before this frame; what that posts waits for the next.</summary>
            public void RunPosted()
            {
                int count = _posted.Count;
                KeyValuePair<SendOrPostCallback, object> item;

                for (int i = 0; i < count && _posted.TryDequeue(out item); i++)
                {
                    try
                    {
                        item.Key(item.Value);
                    }
                    catch (Exception exception)
                    {
                        // Unity logs what escapes an async void method and goes on with the frame.
                        Debug.LogException(exception);
                    }
                }
            }
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly float _seconds;

        public WaitForSecondsRealtime(float time)
        {
            _seconds = time;
        }

        public bool keepWaiting
        {
            get
            {
                return _clock.Elapsed.TotalSeconds < _seconds;
            }
        }
    }
}
