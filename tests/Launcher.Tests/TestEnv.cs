using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Shared;

// AppEnv.DataDir is one static folder, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;

static class TestEnv
{
    // Runs before any test touches AppEnv, which reads X73_DATA_DIR once. The simulators'
    // config folders point into the temp folder too, so nothing of the user's is read.
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("X73_DATA_DIR", NewDir());
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewDir());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewDir());
    }

    // Mono's WinForms posts every await's continuation to the thread that first made a control,
    // so each test that builds one runs on this one thread.
    static readonly BlockingCollection<Action> uiWork = StartUiThread();

    static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var t = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return work;
    }

    public static void Ui(Action test)
    {
        var done = new TaskCompletionSource<bool>();
        uiWork.Add(() =>
        {
            try { test(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        });
        done.Task.GetAwaiter().GetResult();
    }

    public static string NewDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "x73tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A fresh, empty data folder for the test that calls it.</summary>
    public static string FreshData() => AppEnv.DataDir = NewDir();

    public static byte[] Zip(params string[] names)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var n in names)
                using (var w = new StreamWriter(zip.CreateEntry(n).Open())) w.Write("{}");
        return ms.ToArray();
    }

    public static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    public static object? Call(object o, string method, params object?[] args) =>
        o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!.Invoke(o, args);
    public static T Get<T>(object o, string field) =>
        (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
    public static void Set(object o, string field, object? value) =>
        o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(o, value);
    public static void Click(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [EventArgs.Empty]);
    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    // A form posts its awaits' continuations to its own thread's message loop, so the test
    // runs that loop until it sees what it waits for.
    public static void Pump(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(10);
        while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }
}

/// <summary>A loopback HTTP server answering each path and query with what the test put there.</summary>
sealed class TestServer : IDisposable
{
    readonly HttpListener listener = new();
    readonly Dictionary<string, (int status, byte[] body)> routes = [];
    public readonly List<string> Hits = [];
    public string Base { get; }

    public TestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Base = $"http://127.0.0.1:{port}/api/";
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    public void Put(string path, byte[] body, int status = 200) { lock (routes) routes[path] = (status, body); }
    public void Put(string path, string text, int status = 200) => Put(path, Encoding.UTF8.GetBytes(text), status);

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch { return; }
            var key = ctx.Request.Url!.PathAndQuery;
            (int status, byte[] body) r;
            lock (routes)
            {
                Hits.Add(key);
                r = routes.TryGetValue(key, out var found) ? found : (404, []);
            }
            ctx.Response.StatusCode = r.status;
            ctx.Response.ContentLength64 = r.body.Length;
            ctx.Response.OutputStream.Write(r.body, 0, r.body.Length);
            ctx.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

static class Catalogue
{
    /// <summary>A published aircraft with both builds, one coming soon, and three liveries for the
    /// first: Nordic Air is built for 2024 only.</summary>
    public const string Json = """
        {"aircraft": [
          {"id": "a1", "name": "X73-800", "version": "1.1", "size": 1, "sha256": "", "thumb": "", "status": "published",
           "changelog": [{"version": "1.1", "date": "2026-12-01", "notes": "- one\r\n* two"}, {"version": "1.0", "date": "2026-10-01", "notes": "First"}],
           "builds": {"2020": {"version": "1.0", "size": 1, "sha256": ""}, "2024": {"version": "1.1", "size": 1, "sha256": ""}}},
          {"id": "a2", "name": "X73-MAX", "version": "0.1", "size": 0, "sha256": "", "thumb": "", "status": "soon"}],
         "liveries": [
          {"id": "l1", "name": "House Colours", "version": "1.0", "size": 1, "sha256": "", "thumb": "", "creator": "Ana", "aircraft": "a1",
           "builds": {"2020": {"version": "1.0", "size": 1, "sha256": ""}, "2024": {"version": "1.0", "size": 1, "sha256": ""}}},
          {"id": "l2", "name": "Nordic Air", "version": "1.2", "size": 1, "sha256": "", "thumb": "", "creator": "Bo", "aircraft": "a1",
           "builds": {"2024": {"version": "1.2", "size": 1, "sha256": ""}}},
          {"id": "l3", "name": "Sunset Charter", "version": "2.0", "size": 1, "sha256": "", "thumb": "", "creator": "Cy", "aircraft": "a1",
           "builds": {"2024": {"version": "2.0", "size": 1, "sha256": ""}}}]}
        """;
}
