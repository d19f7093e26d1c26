// Stand-in for the phone's main (UI) thread: one thread with its own SynchronizationContext on
// which posted work, timer ticks and await continuations run. An exception that escapes to it
// ends the run with its stack, as a crash ends an app.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace StandIns
{
    public static class MainLoop
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread thread;
        static long lastWork = DateTime.UtcNow.Ticks;

        public static SynchronizationContext Context { get; } = new LoopContext();

        public static bool IsMainThread => Thread.CurrentThread == thread;

        /// <summary>When work other than a timer tick was last posted or run.</summary>
        public static DateTime LastWork => new DateTime(Interlocked.Read(ref lastWork), DateTimeKind.Utc);

        public static bool Busy => queue.Count > 0;

        /// <summary>Starts the loop thread; work posted before this waits for it.</summary>
        public static void Start()
        {
            thread = new Thread(Run) { Name = "main", IsBackground = true };
            thread.Start();
        }

        public static void Post(Action action) => Post(action, true);

        internal static void Post(Action action, bool isWork)
        {
            if (isWork)
                Interlocked.Exchange(ref lastWork, DateTime.UtcNow.Ticks);
            queue.Add(action);
        }

        /// <summary>Runs the action on the loop and waits for it.</summary>
        public static void Invoke(Action action)
        {
            if (IsMainThread) { action(); return; }
            var done = new ManualResetEventSlim();
            Exception error = null;
            Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            done.Wait();
            if (error != null)
                throw new AggregateException(error);
        }

        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Post(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }, false), null, interval, Timeout.InfiniteTimeSpan);
        }

        static void Run()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.Out.Flush();
                    Console.Error.WriteLine("The app crashed: " + e);
                    Environment.Exit(3);
                }
                Interlocked.Exchange(ref lastWork, queue.Count > 0 ? DateTime.UtcNow.Ticks : Interlocked.Read(ref lastWork));
            }
        }

        class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainLoop.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
