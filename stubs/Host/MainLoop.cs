// Part of the stand-in for the phone (stubs/Host): the phone's UI thread. One thread runs every posted
// action in turn; it is the SynchronizationContext of that thread, so every await of the app comes back to it.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace Host
{
    public class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<(Action action, bool app)> queue = new BlockingCollection<(Action, bool)>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        long lastAppWork;
        int running;

        public Thread Thread { get; }

        public MainLoop()
        {
            Thread = new Thread(Run) { IsBackground = true, Name = "main" };
            Thread.Start();
        }

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (action, app) in queue.GetConsumingEnumerable())
            {
                Interlocked.Increment(ref running);
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.WriteLine("exception: " + e);
                }
                finally
                {
                    if (app)
                        Interlocked.Exchange(ref lastAppWork, clock.ElapsedMilliseconds);
                    Interlocked.Decrement(ref running);
                }
            }
        }

        public override void Post(SendOrPostCallback d, object state) => queue.Add((() => d(state), true));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread)
                d(state);
            else
                Invoke(() => d(state), true);
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs the action on the main thread and waits for it; host work does not count as the app's.</summary>
        public void Invoke(Action action, bool app = false)
        {
            if (Thread.CurrentThread == Thread)
            {
                action();
                return;
            }
            Exception failed = null;
            using (var done = new ManualResetEventSlim())
            {
                queue.Add((() =>
                {
                    try { action(); }
                    catch (Exception e) { failed = e; }
                    finally { done.Set(); }
                }, app));
                done.Wait();
            }
            if (failed != null)
                throw new InvalidOperationException(failed.Message, failed);
        }

        /// <summary>Nothing queued or running, and the app has done no work for the given time.</summary>
        public bool Idle(long quietMs) =>
            queue.Count == 0 && Volatile.Read(ref running) == 0 && clock.ElapsedMilliseconds - Interlocked.Read(ref lastAppWork) >= quietMs;
    }
}
