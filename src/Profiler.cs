/*
 * Measures how much wall-clock time named code sections take and prints each as a percentage of a
 * five-second window. Every Profiler adds itself to the shared static list when constructed; a
 * ProfileMarker in a using block starts its profiler and stops it on Dispose, so time accumulates
 * across many calls. Once five seconds pass, ProfilerComponent prints and resets every registered
 * profiler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;

namespace GameProject1
{
    public class Profiler
    {
        public static List<Profiler> AllProfilers = new List<Profiler>();

        private string name;
        /// <summary>
        /// Capacity and maximum are both 48, so the builder cannot grow and each printed line must
        /// fit in 48 characters.
        /// </summary>
        StringBuilder outputStr = new StringBuilder(48, 48);
        private Stopwatch stopwatch;

        public Profiler(string name)
        {
            this.name = name;
            AllProfilers.Add(this);

            // Reset right after StartNew leaves the watch stopped at zero, so only time between
            // Start and Stop is counted.
            stopwatch = Stopwatch.StartNew();
            stopwatch.Reset();
        }

        public void Start()
        {
            stopwatch.Start();
        }

        public void Stop()
        {
            stopwatch.Stop();
        }

        public void Print(double totalTime)
        {
            // E.g. 0.5 seconds accumulated over a 5-second window gives 10.
            double percent = stopwatch.Elapsed.TotalSeconds * 100.0 / totalTime;
            outputStr.Remove(0, outputStr.Length);
            Util.AppendFree(outputStr, ref name);
            outputStr.Append(':');
            outputStr.Append(' ');
            Util.AppendFree(outputStr, percent, 2);
            outputStr.Append('%');
            Console.WriteLine(outputStr);

            stopwatch.Reset();        
        }
    }

    // Starts the profiler on creation and stops it
    // when the Dispose method is called.
    struct ProfileMarker : IDisposable
    {
        Profiler profiler;

        public ProfileMarker(Profiler profiler)
        {
            this.profiler = profiler;
            profiler.Start();
        }

        public void Dispose()
        {
            profiler.Stop();
        }
    }


    // Prints all profilers every five seconds
    class ProfilerComponent : GameComponent
    {
        Stopwatch stopwatch;

        public ProfilerComponent(Game game) : base(game)
        {
            stopwatch = Stopwatch.StartNew();
            stopwatch.Start();
        }

        public override void Update(GameTime gameTime)
        {
            if (stopwatch.Elapsed.TotalSeconds >= 5.0)
            {
                foreach (var profiler in Profiler.AllProfilers)
                {
                    profiler.Print(stopwatch.Elapsed.TotalSeconds);
                }
                stopwatch.Reset();
                stopwatch.Start();
            }
        }
    }
}
