// Stand-in for the Unity engine: behaviours with coroutines, the realtime clock, random numbers and Vector3.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        private static readonly List<Task> Running = new List<Task>();

        /// <summary>
        /// Runs the routine up to its first yield at once, then goes on in the background; a yielded
        /// WaitForSeconds holds it for that long.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            lock (Running)
            {
                Running.RemoveAll(task => task.IsCompleted);
                Running.Add(Run(routine));
            }
        }

        private static async Task Run(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
                if (routine.Current is WaitForSeconds wait)
                    await Task.Delay(TimeSpan.FromSeconds(wait.Seconds));
                else
                    await Task.Yield();
            }
        }

        /// <summary>The host's part: waits until every coroutine started so far has ended.</summary>
        public static void WaitForCoroutines()
        {
            Task[] pending;
            lock (Running)
            {
                pending = Running.ToArray();
                Running.Clear();
            }
            Task.WaitAll(pending);
        }
    }

    public class WaitForSeconds
    {
        public WaitForSeconds(float seconds) => Seconds = seconds;

        public float Seconds { get; }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>Seconds since start, unaffected by pausing or time scale.</summary>
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Random
    {
        private static readonly System.Random Generator = new System.Random();

        /// <summary>An int from min up to, not including, max.</summary>
        public static int Range(int min, int max)
        {
            lock (Generator)
                return Generator.Next(min, max);
        }

        /// <summary>A float in [0, 1).</summary>
        public static float value => Range(0, 1 << 24) / (float)(1 << 24);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
