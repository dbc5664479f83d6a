/*
 * End-to-end tests run a device session through a rig. Each test plants recordings on a fake
 * drive, starts a connection, then checks what landed: stored objects, the manifest, the outbox
 * email, what is left on the drive, the session state, the tray look, the toasts and the
 * keep-awake count. Most tests use ConnectAsync, but some call Session.OnConnected and then await
 * Session.CurrentRun, because they must step in while the run is going. A stall callback passed to
 * the rig sees each outgoing HTTP request, so a test can record or change things at that moment.
 * The recorder's SignGate and SignReached let a test pause a run at signing.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;
using Xunit;

namespace LandaNex.Tests;

public class JobTests
{
    /// <summary>
    /// Two session folder names in date_time form, one per session. Recordings are grouped under
    /// these folders, so files under S1 and S2 belong to different sessions.
    /// </summary>
    private const string S1 = "2026-05-01_090000", S2 = "2026-05-02_100000";

    [Fact]
    public async Task Connect_authenticate_upload_email_and_clean_up()
    {
        using var rig = new JobRig();
        // Each file is read back right after it is created, so the test still holds the original
        // bytes after the run has cleared the drive. The first file is far larger than the other
        // two.
        var files = new[] { (S1, "a.bair", 7_000_000), (S1, "b.bair", 1_000), (S2, "c.bair", 2_000) }
            .Select(f => (f.Item1, f.Item2, Bytes: File.ReadAllBytes(rig.Recording(f.Item1, f.Item2, f.Item3)))).ToList();

        await rig.ConnectAsync();

        foreach (var (session, name, bytes) in files)
            Assert.Equal(bytes, rig.Stored(session, name));
        // The manifest must list exactly these three files with their session, name and size. Both
        // sides are sorted, so the comparison does not depend on upload order.
        Assert.Equal(files.Select(f => (f.Item1, f.Item2, (long)f.Bytes.Length)).OrderBy(f => f),
            rig.Manifest()!.Files.Select(e => (e.Session, e.Name, e.Size)).OrderBy(f => f));
        // The run sends exactly one email, and its body parses as JSON naming the account email
        // and every uploaded file.
        string email = Assert.Single(rig.Outbox());
        using (var doc = JsonDocument.Parse(email))
        {
            Assert.Equal(JobRig.Email, doc.RootElement.GetProperty("email").GetString());
            Assert.Equal(new[] { "a.bair", "b.bair", "c.bair" },
                doc.RootElement.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("name").GetString()).OrderBy(n => n));
        }
        // Every uploaded file and its session folder must be gone from the drive.
        Assert.Empty(Directory.GetFileSystemEntries(rig.Drive));
        Assert.Equal(SessionState.Complete, rig.Session.State.State);
        Assert.Equal(Color.ForestGreen, rig.LastLook.Dot);
        Assert.Equal(UiStrings.AutoUploadComplete, rig.Toasts.Last().Text);
        // The keep-awake hold must be released, bringing the count back to zero.
        Assert.Equal(0, rig.KeepAwake.Held);
    }

    [Fact]
    public async Task Files_already_in_the_manifest_are_not_uploaded_again_and_are_cleared()
    {
        // Collects the bearer token of each verify-device and resolve-user request across both
        // runs. The lock is there because requests may arrive on other threads.
        var preUserCalls = new List<string>();
        using var rig = new JobRig(stall: r =>
        {
            if (r.RequestUri!.AbsolutePath is "/functions/v1/verify-device" or "/functions/v1/resolve-user")
                lock (preUserCalls) preUserCalls.Add(r.Headers.Authorization!.Parameter!);
            // Returns false in every case, since this callback only records.
            return false;
        });
        string path = rig.Recording(S1, "a.bair", 1_000);
        byte[] bytes = File.ReadAllBytes(path);
        await rig.ConnectAsync();
        // Ends the first session, so the next ConnectAsync starts a separate run.
        rig.Session.OnDisconnected();

        // Recreates the same file with the same bytes that the first run uploaded and cleared.
        File.WriteAllBytes(rig.Recording(S1, "a.bair", 1_000), bytes);
        // Deletes the stored copy. Stored can then return null only if the second run skipped the
        // file because the manifest already lists it.
        File.Delete(rig.Backend.ObjectFile("uploads", $"patient-0001/{JobRig.DeviceId}/{S1}/a.bair"));
        await rig.ConnectAsync();

        Assert.Null(rig.Stored(S1, "a.bair"));
        Assert.Equal(UploadStatus.Duplicate, Assert.Single(rig.Session.State.Upload!.Files).Status);
        Assert.False(Directory.Exists(Path.Combine(rig.Drive, S1)));
        Assert.Single(rig.Outbox());
        Assert.Equal(UiStrings.AutoNothingToUpload, rig.Toasts.Last().Text);
        Assert.Equal(Color.ForestGreen, rig.LastLook.Dot);
        // The second run authenticates afresh, not with the first run's access token.
        Assert.Equal(6, preUserCalls.Count);
        Assert.All(preUserCalls, bearer => Assert.Equal(JobRig.AnonKey, bearer));
    }

    [Fact]
    public async Task An_unregistered_email_ends_unlinked_with_nothing_uploaded()
    {
        // The device reports an email address the backend has no account for.
        using var rig = new JobRig(email: "stranger@example.org");
        rig.Recording(S1, "a.bair", 1_000);
        await rig.ConnectAsync();

        Assert.Equal(SessionState.Unlinked, rig.Session.State.State);
        Assert.Null(rig.Stored(S1, "a.bair"));
        // The recording stays on the drive, because nothing was uploaded.
        Assert.True(File.Exists(Path.Combine(rig.Drive, S1, "a.bair")));
        Assert.Equal(UiStrings.AutoUserNotAuthed, rig.Toasts.Last().Text);
        Assert.Equal(Color.Firebrick, rig.LastLook.Dot);
    }

    [Fact]
    public async Task A_wrong_signature_is_refused_and_the_run_fails()
    {
        // The rig verifies with a key the device does not use, so the returned signature fails.
        // The run stops before any manifest is written.
        using var rig = new JobRig(signingKey: "not-the-device-key");
        rig.Recording(S1, "a.bair", 1_000);
        await rig.ConnectAsync();

        Assert.Equal(SessionState.Failed, rig.Session.State.State);
        Assert.Null(rig.Stored(S1, "a.bair"));
        Assert.Null(rig.Manifest());
        Assert.Equal(UiStrings.AutoDeviceNotAuthed, rig.Toasts.Last().Text);
        Assert.Equal(Color.Firebrick, rig.LastLook.Dot);
    }

    [Fact]
    public async Task A_file_the_server_refuses_fails_the_run_after_the_retries_and_keeps_its_session()
    {
        // The backend refuses objects over 5,000 bytes. The 6,000-byte file fails, while the
        // 1,000-byte file in the other session fits.
        using var rig = new JobRig(maxObjectBytes: 5_000);
        rig.Recording(S1, "big.bair", 6_000);
        rig.Recording(S2, "small.bair", 1_000);
        await rig.ConnectAsync();

        Assert.Equal(SessionState.Failed, rig.Session.State.State);
        var big = Assert.Single(rig.Session.State.Upload!.Files, f => f.FileName == "big.bair");
        Assert.Equal(UploadStatus.Failed, big.Status);
        Assert.True(File.Exists(Path.Combine(rig.Drive, S1, "big.bair")));
        // S2's folder is removed once its file is stored. S1's file stays, because its upload
        // failed.
        Assert.False(Directory.Exists(Path.Combine(rig.Drive, S2)));
        Assert.NotNull(rig.Stored(S2, "small.bair"));
        Assert.Equal(UiStrings.AutoUploadIncomplete, rig.Toasts.Last().Text);
        Assert.Equal(Color.Firebrick, rig.LastLook.Dot);
    }

    [Fact]
    public async Task Unplugged_mid_run_shows_the_disconnect_and_holds_nothing()
    {
        using var rig = new JobRig();
        rig.Recording(S1, "a.bair", 1_000);
        // SignGate holds the recorder at signing, and SignReached signals when the run gets there.
        // This makes the disconnect land mid-run every time.
        rig.Recorder.SignGate = new TaskCompletionSource<bool>();
        rig.Session.OnConnected(new DeviceInfo("COM7", rig.Drive));
        await rig.Recorder.SignReached.Task;

        rig.Session.OnDisconnected();
        // Waits for the cancelled run to wind down before checking what it left behind.
        await rig.Session.CurrentRun;

        Assert.Equal(UiStrings.DeviceDisconnectedToast, rig.Toasts.Last().Text);
        Assert.Equal(new TrayLook(Color.Firebrick, UiStrings.TrayLastAttention), rig.LastLook);
        Assert.True(rig.Recorder.Disposed);
        Assert.Equal(0, rig.KeepAwake.Held);
        // The session returns to Idle, while the tray keeps the red last-attention look.
        Assert.Equal(SessionState.Idle, rig.Session.State.State);
        Assert.Null(rig.Stored(S1, "a.bair"));
    }

    [Fact]
    public async Task A_run_superseded_before_it_opens_the_port_leaves_the_new_runs_port_alone()
    {
        using var rig = new JobRig();
        rig.Recording(S1, "a.bair", 1_000);
        // The recorder handed to the first run.
        var stale = new FakeRecorder(JobRig.Email, "");
        using var opening = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The first port open signals opening and then blocks on release. This keeps the first run
        // inside port opening while the second connection starts.
        rig.OpenSerial = () => { opening.Set(); release.Wait(); return stale; };
        rig.Session.OnConnected(new DeviceInfo("COM7", rig.Drive));
        opening.Wait();

        // The second run gets the rig's own recorder and is held at signing.
        rig.OpenSerial = () => rig.Recorder;
        rig.Recorder.SignGate = new TaskCompletionSource<bool>();
        rig.Session.OnConnected(new DeviceInfo("COM7", rig.Drive));
        await rig.Recorder.SignReached.Task;
        // Releasing the first run now means it only receives its recorder after it has been
        // superseded.
        release.Set();
        // Waits up to 5 s for a recorder to be disposed. The asserts below require that it be the
        // stale one.
        Assert.True(SpinWait.SpinUntil(() => stale.Disposed || rig.Recorder.Disposed, 5000));
        rig.Recorder.SignGate.SetResult(true);
        await rig.Session.CurrentRun;

        Assert.False(rig.Recorder.Disposed);
        Assert.True(stale.Disposed);
        Assert.Equal(SessionState.Complete, rig.Session.State.State);
    }

    [Fact]
    public async Task A_recorder_with_no_recordings_completes_with_nothing_to_upload()
    {
        using var rig = new JobRig();
        // No recordings are planted, so the drive is empty.
        await rig.ConnectAsync();

        Assert.Equal(SessionState.Complete, rig.Session.State.State);
        Assert.Equal(UiStrings.AutoNothingToUpload, rig.Toasts.Last().Text);
        // No email is sent when nothing was uploaded.
        Assert.Empty(rig.Outbox());
    }

    [Fact]
    public async Task An_empty_file_is_reported_and_not_uploaded()
    {
        using var rig = new JobRig();
        // A zero-byte file sits beside a normal one. It is reported in the email but left out of
        // the upload and the manifest.
        rig.Recording(S1, "empty.bair", 0);
        rig.Recording(S1, "a.bair", 1_000);
        await rig.ConnectAsync();

        var empty = Assert.Single(rig.Session.State.Upload!.Files, f => f.FileName == "empty.bair");
        Assert.Equal(UploadStatus.Empty, empty.Status);
        Assert.Null(rig.Stored(S1, "empty.bair"));
        Assert.DoesNotContain(rig.Manifest()!.Files, e => e.Name == "empty.bair");
        Assert.Contains("Empty file (0 bytes)", Assert.Single(rig.Outbox()));
    }

    [Fact]
    public async Task A_file_that_got_shorter_since_it_was_listed_fails_and_stays_on_the_recorder()
    {
        // Captured by the stall closure and assigned before the run starts.
        string path = "";
        using var rig = new JobRig(stall: r =>
        {
            // On the request carrying Upload-Length, the file is shrunk from the 1,000 bytes it
            // was listed at to 500 bytes.
            if (r.Headers.Contains("Upload-Length"))
                File.WriteAllBytes(path, new byte[500]);
            return false;
        });
        path = rig.Recording(S1, "a.bair", 1_000);
        await rig.ConnectAsync();

        Assert.Equal(UploadStatus.Failed, Assert.Single(rig.Session.State.Upload!.Files).Status);
        // A null manifest and an empty one both pass.
        Assert.Empty(rig.Manifest()?.Files ?? new());
        Assert.True(File.Exists(path));
        Assert.Equal(SessionState.Failed, rig.Session.State.State);
    }
}
