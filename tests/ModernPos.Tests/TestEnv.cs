using System.Reflection;
using ModernPos.Data;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModernPos.Tests;

/// <summary>
/// A fresh database per test where the program looks for it, and access to the private members
/// through which the program joins its parts.
/// </summary>
public static class TestEnv
{
    /// <summary>
    /// Points XDG_DATA_HOME at a new folder, so PosDatabase(null) and every MainForm use a new
    /// database there; the FritzBox is pointed at this machine.
    /// </summary>
    public static PosDatabase FreshDatabase()
    {
        var dir = Path.Combine(Path.GetTempPath(), "modernpos-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        var db = new PosDatabase(null);
        db.Initialize();
        new SettingsRepository(db).Set("FritzBoxIp", "127.0.0.1");
        return db;
    }

    public static T Get<T>(object target, string field) =>
        (T)Find(target.GetType(), t => t.GetField(field, Flags)).GetValue(target)!;

    public static void Set(object target, string field, object? value) =>
        Find(target.GetType(), t => t.GetField(field, Flags)).SetValue(target, value);

    public static object? Call(object target, string method, params object?[] args) =>
        Find(target.GetType(), t => t.GetMethod(method, Flags)).Invoke(target, args);

    public static object? CallStatic(Type type, string method, params object?[] args) =>
        Find(type, t => t.GetMethod(method, Flags)).Invoke(null, args);

    /// <summary>
    /// Makes the test thread the UI thread of the awaits, as in the program: Mono's WinForms context
    /// posts to the thread that made the first one, which need not be this test's. Until pumps it.
    /// </summary>
    public static void UseTestThread()
    {
        WindowsFormsSynchronizationContext.AutoInstall = false;
        _before = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new Loop());
    }

    public static void Release()
    {
        WindowsFormsSynchronizationContext.AutoInstall = true;
        SynchronizationContext.SetSynchronizationContext(_before);
    }

    private static SynchronizationContext? _before;

    /// <summary>Pumps the test thread's messages and awaits until done; fails after 30 s.</summary>
    public static void Until(Func<bool> done)
    {
        for (var until = DateTime.Now.AddSeconds(30); !done(); Thread.Sleep(5))
        {
            Assert.True(DateTime.Now < until, "timed out");
            Application.DoEvents();
            (SynchronizationContext.Current as Loop)?.RunPending();
        }
    }

    /// <summary>Waits for a Task the program returns (from reflection) and rethrows its fault.</summary>
    public static void Wait(object? task)
    {
        Until(() => ((Task)task!).IsCompleted);
        ((Task)task!).GetAwaiter().GetResult();
    }

    /// <summary>Runs an async member of a form on the test thread as its UI thread, for its result.</summary>
    public static T Await<T>(Func<Task<T>> start)
    {
        UseTestThread();
        try
        {
            var task = start();
            Wait(task);
            return task.Result;
        }
        finally
        {
            Release();
        }
    }

    private sealed class Loop : SynchronizationContext
    {
        private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> _queue = new();
        public override void Post(SendOrPostCallback d, object? state) => _queue.Enqueue((d, state));
        public void RunPending() { while (_queue.TryDequeue(out var work)) work.Item1(work.Item2); }
    }

    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    private static TMember Find<TMember>(Type? type, Func<Type, TMember?> lookup) where TMember : class
    {
        for (; type != null; type = type.BaseType)
            if (lookup(type) is { } member) return member;
        throw new MissingMemberException("member not found");
    }
}
