// Stand-in for Xamarin.Forms (not served here): Device (main thread, platform, named sizes),
// DependencyService, and the one main thread with its own SynchronizationContext that the text host pumps.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public static class Device
    {
        /// <summary>"Android" once Forms.Init has run (the Android stand-in sets it).</summary>
        public static string RuntimePlatform { get; internal set; }

        /// <summary>
        /// With no main loop installed this gives false instead of failing, whereas Xamarin.Forms
        /// throws an InvalidOperationException when Forms.Init has not run.
        /// </summary>
        public static bool IsInvokeRequired => MainLoop.Instance != null && !MainLoop.Instance.IsMainThread;

        public static void BeginInvokeOnMainThread(Action action)
        {
            var loop = MainLoop.Instance;
            // With no main loop installed, the action runs at once, synchronously, on the calling
            // thread; Xamarin.Forms instead throws an InvalidOperationException when Forms.Init
            // has not run.
            if (loop == null) action();
            else loop.Post(_ => action(), null);
        }

        public static Task InvokeOnMainThreadAsync(Action action) =>
            InvokeOnMainThreadAsync((Func<object>)(() => { action(); return null; }));

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            if (!IsInvokeRequired)
            {
                try { return Task.FromResult(func()); }
                catch (Exception ex) { return Task.FromException<T>(ex); }
            }
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvokeOnMainThread(() =>
            {
                try { tcs.SetResult(func()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) =>
            InvokeOnMainThreadAsync((Func<Task<object>>)(async () => { await funcTask(); return null; }));

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            if (!IsInvokeRequired)
            {
                try { return funcTask(); }
                catch (Exception ex) { return Task.FromException<T>(ex); }
            }
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvokeOnMainThread(async () =>
            {
                try { tcs.SetResult(await funcTask()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }

        /// <summary>Android's sizes in scaled pixels.</summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Body => 16,
            NamedSize.Header => 14,
            NamedSize.Title => 24,
            NamedSize.Subtitle => 16,
            NamedSize.Caption => 12,
            _ => 14
        };
    }

    /// <summary>The main thread's SynchronizationContext: a queue the host pumps, counting async void operations.</summary>
    internal sealed class MainLoop : SynchronizationContext
    {
        internal static MainLoop Instance { get; private set; }

        readonly Thread thread;
        readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();
        int operations;

        MainLoop(Thread thread) { this.thread = thread; }

        /// <summary>Makes the calling thread the main thread (once) and installs its context there.</summary>
        internal static MainLoop Install()
        {
            if (Instance == null) Instance = new MainLoop(Thread.CurrentThread);
            if (Instance.IsMainThread) SetSynchronizationContext(Instance);
            return Instance;
        }

        internal bool IsMainThread => Thread.CurrentThread == thread;
        internal int PendingOperations => Volatile.Read(ref operations);

        internal static void RunOnMain(Action a)
        {
            if (Device.IsInvokeRequired) Instance.Post(_ => a(), null);
            else a();
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (queue)
            {
                queue.Enqueue((d, state));
                Monitor.PulseAll(queue);
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Exception error = null;
            Post(s => { try { d(s); } catch (Exception ex) { error = ex; } finally { done.Set(); } }, state);
            done.Wait();
            if (error != null) throw new TargetInvocationException(error);
        }

        public override void OperationStarted() => Interlocked.Increment(ref operations);

        public override void OperationCompleted()
        {
            Interlocked.Decrement(ref operations);
            lock (queue) Monitor.PulseAll(queue);
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs the work queued so far (not what it queues in turn); true if anything ran.</summary>
        internal bool RunPending()
        {
            int n;
            lock (queue) n = queue.Count;
            for (int i = 0; i < n; i++)
            {
                (SendOrPostCallback d, object s) item;
                lock (queue)
                {
                    if (queue.Count == 0) break;
                    item = queue.Dequeue();
                }
                item.d(item.s);
            }
            return n > 0;
        }

        internal bool HasWork { get { lock (queue) return queue.Count > 0; } }

        internal void WaitForWork(int milliseconds)
        {
            lock (queue)
                if (queue.Count == 0) Monitor.Wait(queue, milliseconds);
        }

        internal void Wake()
        {
            lock (queue) Monitor.PulseAll(queue);
        }
    }

    public enum DependencyFetchTarget { GlobalInstance, NewInstance }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType) { Implementor = implementorType; }
        internal Type Implementor { get; }
    }

    public static class DependencyService
    {
        static readonly object gate = new object();
        static readonly List<Type> types = new List<Type>();
        static readonly Dictionary<Type, Type> explicitImpls = new Dictionary<Type, Type>();
        static readonly Dictionary<Type, object> singletons = new Dictionary<Type, object>();
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            Type impl;
            lock (gate)
            {
                if (!explicitImpls.TryGetValue(typeof(T), out impl))
                    impl = types.FirstOrDefault(t => typeof(T).IsAssignableFrom(t));
                if (impl == null) return null;
                if (fetchTarget == DependencyFetchTarget.GlobalInstance && singletons.TryGetValue(impl, out var one)) return (T)one;
            }
            var created = Activator.CreateInstance(impl, nonPublic: true);
            if (fetchTarget == DependencyFetchTarget.NewInstance) return (T)created;
            lock (gate)
            {
                if (singletons.TryGetValue(impl, out var one)) return (T)one;
                singletons[impl] = created;
                return (T)created;
            }
        }

        public static void Register<T>() where T : class
        {
            lock (gate) if (!types.Contains(typeof(T))) types.Add(typeof(T));
        }

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (gate) explicitImpls[typeof(T)] = typeof(TImpl);
        }

        /// <summary>[assembly: Dependency(typeof(X))] of the assembly Forms.Init was given.</summary>
        internal static void RegisterAssembly(Assembly assembly)
        {
            lock (gate)
            {
                if (!scanned.Add(assembly)) return;
                foreach (var a in assembly.GetCustomAttributes<DependencyAttribute>())
                    if (!types.Contains(a.Implementor)) types.Add(a.Implementor);
            }
        }
    }
}
