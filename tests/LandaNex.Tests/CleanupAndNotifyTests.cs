/*
 * Checks three pieces in isolation: which session folders SessionCleanup treats as done and what
 * it deletes, the per-file email lines and notify decision of UploadNotifier, and the identity set
 * of UploadManifest after a JSON round trip with SupabaseClient's serializer options.
 */
using System.IO;
using Xunit;

namespace LandaNex.Tests;

public sealed class SessionCleanupTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own unique temporary drive,
    /// which Dispose deletes.
    /// </summary>
    private readonly string _drive = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lnx-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_drive, recursive: true);

    /// <summary>
    /// Each file gets the four bytes of "data", matching the size 4 given to AudioFile and to every
    /// result below.
    /// </summary>
    private RecordingSession Session(string name, params string[] files)
    {
        string folder = Directory.CreateDirectory(Path.Combine(_drive, name)).FullName;
        var audio = files.Select(f =>
        {
            File.WriteAllText(Path.Combine(folder, f), "data");
            return new AudioFile(f, Path.Combine(folder, f), 4, name);
        }).ToList();
        return new RecordingSession(name, SessionFolderParser.ParseFolderTimestamp(name), folder, audio);
    }

    [Fact]
    public async Task Only_fully_accepted_sessions_are_cleared_and_foreign_files_are_kept()
    {
        // Cases: all Ok; Duplicate only; one Failed; all Ok but with a foreign file; no results at
        // all. A folder named EMPTY is not a session.
        var uploaded = Session("2026-01-01_100000", "a.bair", "b.bair");
        var duplicate = Session("2026-01-02_100000", "c.bair");
        var failed = Session("2026-01-03_100000", "d.bair", "e.bair");
        var foreign = Session("2026-01-04_100000", "f.bair");
        File.WriteAllText(Path.Combine(foreign.FolderPath, "notes.txt"), "mine");
        var unrecorded = Session("2026-01-05_100000", "g.bair");
        Directory.CreateDirectory(Path.Combine(_drive, "EMPTY"));

        var results = new UploadResults();
        results.AddResult(new FileUploadResult("a.bair", 4, UploadStatus.Ok, null, uploaded.FolderName));
        results.AddResult(new FileUploadResult("b.bair", 4, UploadStatus.Ok, null, uploaded.FolderName));
        results.AddResult(new FileUploadResult("c.bair", 4, UploadStatus.Duplicate, null, duplicate.FolderName));
        results.AddResult(new FileUploadResult("d.bair", 4, UploadStatus.Ok, null, failed.FolderName));
        results.AddResult(new FileUploadResult("e.bair", 4, UploadStatus.Failed, "x", failed.FolderName));
        results.AddResult(new FileUploadResult("f.bair", 4, UploadStatus.Ok, null, foreign.FolderName));
        var storage = new StorageSummary(_drive, new[] { uploaded, duplicate, failed, foreign, unrecorded }, 28, 0, 0);

        var completed = SessionCleanup.CompletedSessions(storage, results);
        // Duplicate counts as done and a foreign file does not block completion; the order follows
        // the storage summary, not the results.
        Assert.Equal(new[] { uploaded.FolderName, duplicate.FolderName, foreign.FolderName }, completed.Select(s => s.FolderName));

        // 2 matches the two folders removed here; the foreign folder stays because notes.txt is
        // left in it, with only its recording deleted.
        Assert.Equal(2, await SessionCleanup.DeleteSessionsAsync(completed));
        Assert.False(Directory.Exists(uploaded.FolderPath));
        Assert.False(Directory.Exists(duplicate.FolderPath));
        Assert.Equal(new[] { "notes.txt" }, Directory.GetFiles(foreign.FolderPath).Select(Path.GetFileName));
        Assert.Equal(2, Directory.GetFiles(failed.FolderPath).Length);
        Assert.True(File.Exists(unrecorded.Files[0].FullPath));

        // Only EMPTY is swept, leaving the failed, foreign and unrecorded folders: 3.
        Assert.Equal(1, await SessionCleanup.SweepEmptyFoldersAsync(_drive));
        Assert.False(Directory.Exists(Path.Combine(_drive, "EMPTY")));
        Assert.Equal(3, Directory.GetDirectories(_drive).Length);
    }

    [Fact]
    public void Nothing_is_cleared_without_storage_or_results()
    {
        var s = Session("2026-01-01_100000", "a.bair");
        Assert.Empty(SessionCleanup.CompletedSessions(null, new UploadResults()));
        Assert.Empty(SessionCleanup.CompletedSessions(new StorageSummary(_drive, new[] { s }, 4, 0, 0), null));
    }
}

public class UploadNotifierTests
{
    [Fact]
    public void Email_lines_report_each_file_and_only_uploads_warrant_one()
    {
        // Ok and Duplicate both map to a check mark, Empty to a fixed text, Failed to its message
        // or to "Upload failed" when the message is null.
        var results = new[]
        {
            new FileUploadResult("a.bair", 4, UploadStatus.Ok, null, "S1"),
            new FileUploadResult("b.bair", 4, UploadStatus.Duplicate, null, "S1"),
            new FileUploadResult("c.bair", 0, UploadStatus.Empty, null, "S2"),
            new FileUploadResult("d.bair", 4, UploadStatus.Failed, "Upload failed — will retry on next connection.", "S2"),
            new FileUploadResult("e.bair", 4, UploadStatus.Failed, null, "S2"),
        };

        Assert.Equal(new[]
        {
            new UploadNotifyFile("a.bair", "S1", "✓"),
            new UploadNotifyFile("b.bair", "S1", "✓"),
            new UploadNotifyFile("c.bair", "S2", "Empty file (0 bytes) — not uploaded"),
            new UploadNotifyFile("d.bair", "S2", "Upload failed — will retry on next connection."),
            new UploadNotifyFile("e.bair", "S2", "Upload failed"),
        }, UploadNotifier.BuildFiles(results));

        Assert.True(UploadNotifier.ShouldNotify(results));
        // Dropping a.bair leaves no Ok result, and then no email is warranted; Duplicate, Empty
        // and Failed alone do not count.
        Assert.False(UploadNotifier.ShouldNotify(results.Skip(1).ToList()));
    }
}

public class UploadManifestTests
{
    [Fact]
    public void Identity_is_session_name_and_size_and_survives_the_json_round_trip()
    {
        // Same name and size under different sessions are kept as two entries, since the identity
        // is the (session, name, size) tuple.
        var manifest = new UploadManifest().With(new[] { new ManifestEntry("a.bair", "S1", 10) })
            .With(new[] { new ManifestEntry("a.bair", "S2", 10) });
        string json = System.Text.Json.JsonSerializer.Serialize(manifest, SupabaseClient.Json);
        var set = System.Text.Json.JsonSerializer.Deserialize<UploadManifest>(json, SupabaseClient.Json)!.ToIdentitySet();

        Assert.Equal(2, set.Count);
        Assert.Contains(("S1", "a.bair", 10L), set);
        // A size change or another session name makes a different identity.
        Assert.DoesNotContain(("S1", "a.bair", 11L), set);
        Assert.DoesNotContain(("S3", "a.bair", 10L), set);
    }
}
