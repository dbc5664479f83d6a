using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using BackendStandIn;

namespace LandaNex.Tests;

/// <summary>
/// A DeviceSession joined as the program joins it: the real Supabase client and TusUploader
/// against the backend stand-in on a free loopback port, a temporary drive of session folders,
/// and a recorder whose serial line answers as the device does.
/// </summary>
internal sealed class JobRig : IDisposable
{
    /// <summary>
    /// Returned by FakeRecorder as the device id and used in the object paths Stored and Manifest
    /// read.
    /// </summary>
    public const string DeviceId = "1A2B3C4D";
    public const string Email = "patient@example.org";
    public const string AnonKey = "test-anon-key";

    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lnx-" + Guid.NewGuid().ToString("N"))).FullName;
    public readonly BackendServer Backend;
    public readonly FakeRecorder Recorder;
    public readonly List<ToastMessage> Toasts = new();
    public readonly List<TrayLook> Looks = new();
    public readonly CountingKeepAwake KeepAwake = new();
    public readonly DeviceSession Session;

    /// <param name="stall">Requests that the backend leaves unanswered until the client's one-second timeout ends them.</param>
    public JobRig(long maxObjectBytes = 0, string email = Email, string? signingKey = null, Func<HttpRequestMessage, bool>? stall = null)
    {
        Drive = Directory.CreateDirectory(Path.Combine(_root, "drive")).FullName;
        // MassStorageReader reads "<drive>\", an ordinary file name on Linux: link it to the drive.
        symlink(Drive, Drive + "\\");
        // Binding to port 0 lets the OS choose a free port, which is read and released so the
        // backend can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string registry = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry.json");
        Backend = new BackendServer(port, Path.Combine(_root, "backend"), registry, maxObjectBytes);
        Backend.Start();

        using var doc = JsonDocument.Parse(File.ReadAllText(registry));
        // Without a signingKey the recorder signs with the key of the first device in the
        // registry.
        Recorder = new FakeRecorder(email, signingKey ?? doc.RootElement.GetProperty("devices")[0].GetProperty("key").GetString()!);
        var supabase = new SupabaseClient(Backend.Url, AnonKey);
        if (stall is not null)
        {
            // This client replaces the SupabaseClient's private _http field, so it needs its own
            // base address and apikey header.
            var http = new HttpClient(new Stalling(stall)) { BaseAddress = new Uri(Backend.Url), Timeout = TimeSpan.FromSeconds(1) };
            http.DefaultRequestHeaders.Add("apikey", AnonKey);
            typeof(SupabaseClient).GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(supabase, http);
        }
        // The session's factory reads OpenSerial at each call, so a test may swap it after
        // construction.
        OpenSerial = () => Recorder;
        Session = new DeviceSession(() => OpenSerial(), supabase, new Win32VolumeReleaser(0),
            KeepAwake, new ListToasts(Toasts), new DefaultUploadPathBuilder());
        Session.LookChanged += look => { lock (Looks) Looks.Add(look); };
    }

    public string Drive { get; }

    /// <summary>The serial port each run opens; the recorder unless a test says otherwise.</summary>
    public Func<ISerialComms> OpenSerial;

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int symlink(string target, string linkPath);

    public string Recording(string session, string name, int size)
    {
        string path = Path.Combine(Directory.CreateDirectory(Path.Combine(Drive, session)).FullName, name);
        var bytes = new byte[size];
        // Seeding with the size makes the content repeatable: the same size always gives the same
        // bytes.
        new Random(size).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// OnConnected starts a run; awaiting CurrentRun waits until that run has finished.
    /// </summary>
    public async Task ConnectAsync()
    {
        Session.OnConnected(new DeviceInfo("COM7", Drive));
        await Session.CurrentRun;
    }

    /// <summary>The stored object for a file of this device's user, or null.</summary>
    public byte[]? Stored(string session, string name)
    {
        string file = Backend.ObjectFile("uploads", $"patient-0001/{DeviceId}/{session}/{name}");
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    public UploadManifest? Manifest()
    {
        string file = Backend.ObjectFile("uploads", $"patient-0001/{DeviceId}/manifest.json");
        return File.Exists(file) ? JsonSerializer.Deserialize<UploadManifest>(File.ReadAllText(file), SupabaseClient.Json) : null;
    }

    public string[] Outbox() => File.Exists(Backend.OutboxPath) ? File.ReadAllLines(Backend.OutboxPath) : Array.Empty<string>();

    /// <summary>
    /// Throws if no look has been raised yet, since the index is then -1.
    /// </summary>
    public TrayLook LastLook { get { lock (Looks) return Looks[Looks.Count - 1]; } }

    public void Dispose()
    {
        // The session is shut down before the backend is stopped; an IOException while deleting
        // the temporary folder is ignored so it cannot fail the test.
        Session.Shutdown();
        Backend.Dispose();
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// A request the predicate picks waits on the token until HttpClient's timeout cancels it, so
    /// it never reaches the backend. The predicate runs once per send, retries included, which is
    /// what the tests' counters count.
    /// </summary>
    private sealed class Stalling(Func<HttpRequestMessage, bool> stall) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (stall(request))
                await Task.Delay(Timeout.Infinite, ct);
            return await base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// Locks the shared list because toasts may be shown from another thread.
    /// </summary>
    private sealed class ListToasts(List<ToastMessage> toasts) : IToastService
    {
        public void Show(ToastMessage message) { lock (toasts) toasts.Add(message); }
    }
}

/// <summary>The recorder's serial line: identity, id, clock, signature with its key, user email.</summary>
internal sealed class FakeRecorder(string email, string key) : ISerialComms
{
    /// <summary>When set, SIGN waits for it (or for the run's cancellation).</summary>
    public TaskCompletionSource<bool>? SignGate;
    public readonly TaskCompletionSource<bool> SignReached = new();
    public bool Disposed { get; private set; }
    public bool IsOpen { get; private set; }

    public void Open(string portName) => IsOpen = true;
    /// <summary>
    /// The identity goes through the real parser from fixed firmware and serial text.
    /// </summary>
    public Task<DeviceIdentity> QueryIdentityAsync(CancellationToken ct = default) =>
        Task.FromResult(SerialResponseParser.ParseIdentity("Firmware Rev: 2.1.0\r\nSerial #: 00A1B2C3\r\n"));
    public Task<DateTimeOffset> SetRtcAsync(CancellationToken ct = default) => Task.FromResult(DateTimeOffset.Now);
    public Task<string> GetDeviceIdAsync(CancellationToken ct = default) => Task.FromResult(JobRig.DeviceId);
    public Task<string> GetUserAsync(CancellationToken ct = default) => Task.FromResult(email);

    /// <summary>
    /// SignReached is set on entry so a test can tell signing has begun; with a gate set,
    /// cancellation of the run cancels the gate, and the await then throws instead of signing.
    /// </summary>
    public async Task<string> SignAsync(string nonce, CancellationToken ct = default)
    {
        SignReached.TrySetResult(true);
        if (SignGate is { } gate)
            using (ct.Register(() => gate.TrySetCanceled()))
                await gate.Task;
        return BackendServer.Sign(key, nonce);
    }

    public void Dispose() { Disposed = true; IsOpen = false; }
}

internal sealed class CountingKeepAwake : IKeepAwake
{
    /// <summary>
    /// Each Hold adds one and each disposal of its token subtracts one, so 0 means no hold is
    /// outstanding.
    /// </summary>
    public int Held;
    public IDisposable Hold()
    {
        Interlocked.Increment(ref Held);
        return new Release(this);
    }

    private sealed class Release(CountingKeepAwake owner) : IDisposable
    {
        public void Dispose() => Interlocked.Decrement(ref owner.Held);
    }
}
