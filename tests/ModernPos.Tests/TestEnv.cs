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
    /// Runs an async member of a form as on the program's UI thread: its continuations come back to
    /// this thread, which pumps the form's messages meanwhile (Mono's WinForms context would send
    /// them to whichever thread first made one). Fails after 30 s.
    /// </summary>
    public static T Await<T>(Func<Task<T>> start)
    {
        var previous = SynchronizationContext.Current;
        var context = new PumpContext();
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            var task = start();
            for (var until = DateTime.Now.AddSeconds(30); !task.IsCompleted && DateTime.Now < until;)
            {
                while (context.Queue.TryTake(out var item, 5)) item.Callback(item.State);
                Application.DoEvents();
            }
            Assert.True(task.IsCompleted, "timed out");
            return task.Result;
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    private sealed class PumpContext : SynchronizationContext
    {
        public System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback Callback, object? State)> Queue { get; } = new();
        public override void Post(SendOrPostCallback d, object? state) => Queue.Add((d, state));
    }

    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    private static TMember Find<TMember>(Type? type, Func<Type, TMember?> lookup) where TMember : class
    {
        for (; type != null; type = type.BaseType)
            if (lookup(type) is { } member) return member;
        throw new MissingMemberException("member not found");
    }
}
