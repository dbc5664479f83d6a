/*
 * Runs whole DeviceSession jobs through JobRig with a stall predicate, so the chosen requests hang
 * until the client's one-second timeout ends them. Each test checks how a timeout at one step
 * (device verification, a chunk, a manifest write or read, the email, or one file's upload) shows
 * in the final session state, the last toast, the tray dot, the stored objects and the session
 * folders left on the drive.
 */
using System.Drawing;
using System.IO;
using System.Net.Http;
using Xunit;

namespace LandaNex.Tests;

/// <summary>Runs against a backend that leaves some requests unanswered until the client times out.</summary>
public class BackendTimeoutTests
{
    /// <summary>
    /// Two session folder names; S1 is the earlier one.
    /// </summary>
    private const string S1 = "2026-05-01_090000", S2 = "2026-05-02_100000";

    [Fact]
    public async Task A_backend_that_stops_answering_ends_the_run_failed_and_says_so()
    {
        // Only verify-device stalls, so authentication never finishes and the recording must stay
        // on the drive.
        using var rig = new JobRig(stall: r => r.RequestUri!.AbsolutePath == "/functions/v1/verify-device");
        rig.Recording(S1, "a.bair", 1_000);
        await rig.ConnectAsync();

        Assert.Equal(SessionState.Failed, rig.Session.State.State);
        Assert.Equal(ToastLevel.Error, rig.Toasts.Last().Level);
        Assert.Equal(Color.Firebrick, rig.LastLook.Dot);
        Assert.True(File.Exists(Path.Combine(rig.Drive, S1, "a.bair")));
    }

    [Fact]
    public async Task A_timed_out_chunk_manifest_write_and_email_still_end_with_the_upload_complete()
    {
        int creates = 0, patches = 0, manifestWrites = 0;
        using var rig = new JobRig(stall: r =>
        {
            string path = r.RequestUri!.AbsolutePath;
            if (path == "/storage/v1/upload/resumable") creates++;
            // Only the first chunk PATCH and the first manifest POST stall, so their retries get
            // through; every email call stalls. creates counts upload creations, so 1 shows that
            // the chunk retry resumed the same upload rather than starting another.
            return r.Method.Method == "PATCH" ? ++patches == 1
                : r.Method == HttpMethod.Post && path.EndsWith("/manifest.json") ? ++manifestWrites == 1
                : path == "/functions/v1/notify-upload-complete";
        });
        byte[] bytes = File.ReadAllBytes(rig.Recording(S1, "a.bair", 1_000));
        await rig.ConnectAsync();

        Assert.Equal(bytes, rig.Stored(S1, "a.bair"));
        Assert.Equal(1, creates);
        Assert.Single(rig.Manifest()!.Files);
        // The email never arrived, yet the run still ends Complete and the folder is cleared.
        Assert.Empty(rig.Outbox());
        Assert.False(Directory.Exists(Path.Combine(rig.Drive, S1)));
        Assert.Equal(SessionState.Complete, rig.Session.State.State);
        Assert.Equal(UiStrings.AutoUploadComplete, rig.Toasts.Last().Text);
    }

    [Fact]
    public async Task A_file_whose_upload_times_out_fails_alone_and_a_timed_out_retry_pass_ends_the_retries()
    {
        int manifestReads = 0;
        // Stalls any request whose Upload-Length is 4321, which only b.bair's upload sends, and
        // the second manifest GET, so a's upload, its email and the cleanup of S1 still go
        // through.
        using var rig = new JobRig(stall: r =>
            r.Headers.TryGetValues("Upload-Length", out var length) && length.Single() == "4321"
            || r.Method == HttpMethod.Get && r.RequestUri!.AbsolutePath.EndsWith("/manifest.json") && ++manifestReads == 2);
        rig.Recording(S1, "a.bair", 1_000);
        rig.Recording(S2, "b.bair", 4_321);
        await rig.ConnectAsync();

        Assert.Equal(UploadStatus.Failed, Assert.Single(rig.Session.State.Upload!.Files, f => f.FileName == "b.bair").Status);
        Assert.True(File.Exists(Path.Combine(rig.Drive, S2, "b.bair")));
        Assert.False(Directory.Exists(Path.Combine(rig.Drive, S1)));
        Assert.Single(rig.Outbox());
        Assert.Equal(SessionState.Failed, rig.Session.State.State);
        Assert.Equal(UiStrings.AutoUploadIncomplete, rig.Toasts.Last().Text);
    }
}
