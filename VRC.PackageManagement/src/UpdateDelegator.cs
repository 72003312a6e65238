using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace VRC.Core
{
    /// <summary>
    /// Runs work on the main thread: Dispatch queues it from any thread, and the scene's UpdateDelegator runs
    /// it on the next frame.
    /// </summary>
    public class UpdateDelegator : MonoBehaviour
    {
        static readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();

        public static void Dispatch(Action action) => Queue.Enqueue(action);

        void Update()
        {
            for (int n = Queue.Count; n > 0 && Queue.TryDequeue(out var action); n--) action();
        }
    }
}
