using System.IO;

namespace LandaNex;

/// <summary>
/// Deletes recording sessions that the upload pass fully completed, so the device's capacity is
/// reclaimed only after the server confirmed the files. Files only ever disappear after their
/// verification response.
/// </summary>
internal static class SessionCleanup
{
    /// <summary>
    /// The scanned sessions whose every matched file the upload pass completed (Ok, Skipped or
    /// AlreadyUploaded) — safe to remove. A session with no matching upload record is left out, and
    /// Failed files block the removal of their session for retry on the next run.
    /// </summary>
    public static IReadOnlyList<RecordingSession> CompletedSessions(StorageSummary? storage,
        UploadResults? upload)
    {
        // Without a scan or without results, nothing is known to be uploaded, so no session is
        // offered for deletion.
        if (storage is not { } found || upload is null) return Array.Empty<RecordingSession>();

        var completed = new List<RecordingSession>();
        foreach (RecordingSession session in found.Sessions)
        {
            // Records are matched by folder name, so the same file name in two sessions stays
            // separate.
            List<FileUploadResult> records = upload.Files.Where(f => f.SessionFolderName == session.FolderName)
                .ToList();
            // A session the pass never touched is kept, because having no record does not prove an
            // upload.
            if (records.Count == 0)
                continue;

            // Duplicate also passes, since AlreadyUploaded is its alias. Empty, Failed, Pending or
            // Resumed keep the whole session.
            if (records.All(f => f.Status is UploadStatus.Ok or UploadStatus.Skipped
                                 or UploadStatus.AlreadyUploaded))
                completed.Add(session);
        }

        return completed;
    }

    /// <summary>
    /// Removes each session's files and then its (now empty) folder. Folder removal happens only when
    /// the folder holds nothing but the app's own files; anything unrecognised left behind is reported
    /// instead of deleted, since the device may hold files the app did not upload.
    /// </summary>
    public static async Task<int> DeleteSessionsAsync(
        IReadOnlyList<RecordingSession> sessions,
        CancellationToken ct = default)
    {
        if (sessions.Count == 0) return 0;

        int cleared = 0;
        foreach (RecordingSession session in sessions)
        {
            // Cancellation is checked only between sessions, so once a session starts, every one
            // of its files is attempted.
            ct.ThrowIfCancellationRequested();

            foreach (AudioFile file in session.Files)
            {
                try
                {
                    // A file that is already gone does not throw. A failed delete is only logged,
                    // and the file then stays as one of the app's own names during the folder
                    // retries.
                    File.Delete(file.FullPath);
                }
                catch (Exception ex)
                {
                    AppLogger.LogWarning($"Could not delete {file.FileName}: {ex.Message}");
                }
            }

            // These are the only names that may remain without the folder being judged as holding
            // someone else's items.
            var ownNames = session.Files.Select(f => f.FileName);
            if (await TryRemoveFolderAsync(session.FolderPath, session.FolderName, ownNames, ct))
            {
                // Only sessions whose folder is gone are counted. For example, two sessions
                // removed and one kept for a notes.txt gives 2.
                cleared++;
                AppLogger.LogInfo($"Cleared uploaded session '{session.FolderName}' ({session.Files.Count} file(s)).");
            }
        }

        return cleared;
    }

    /// <summary>
    /// Removes top-level folders on the drive that hold nothing at all. Hidden and system folders are
    /// never touched.
    /// </summary>
    public static async Task<int> SweepEmptyFoldersAsync(string? drivePath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(drivePath)) return 0;

        string[] folders;
        try
        {
            // Trimming and then appending one separator lists the drive root whether the path is
            // given as E:, E:\ or E:/.
            folders = Directory.GetDirectories(drivePath.TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar);
        }
        catch (Exception ex)
        {
            AppLogger.LogWarning($"Empty-folder sweep could not list {drivePath}: {ex.Message}");
            return 0;
        }

        int removed = 0;
        foreach (string folder in folders)
        {
            ct.ThrowIfCancellationRequested();

            string name = Path.GetFileName(folder);
            try
            {
                FileAttributes attrs = File.GetAttributes(folder);
                // Hidden or system folders, such as System Volume Information, are skipped.
                if (attrs.HasFlag(FileAttributes.Hidden) || attrs.HasFlag(FileAttributes.System)) continue;
                // Only folders with no entries at all are swept. Anything with content is left
                // alone.
                if (Directory.EnumerateFileSystemEntries(folder).Any()) continue;
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning($"Empty-folder sweep skipped '{name}': {ex.Message}");
                continue;
            }

            // No own names are passed, so anything that appears in the folder in the meantime
            // counts as foreign and keeps it.
            if (await TryRemoveFolderAsync(folder, name, Array.Empty<string>(), ct))
            {
                removed++;
                AppLogger.LogInfo($"Swept stranded empty folder '{name}'.");
            }
        }

        return removed;
    }

    // Folder removal with a retry and a check of what — if anything — is left in the way. A folder
    // still holding items that are not the app's own files is left in place.
    private static async Task<bool> TryRemoveFolderAsync(
        string folderPath, string folderName, IEnumerable<string> ownFileNames, CancellationToken ct)
    {
        // Names are compared case-insensitively, so A.BAIR matches a.bair.
        var ours = new HashSet<string>(ownFileNames, StringComparer.OrdinalIgnoreCase);
        const int attempts = 3;

        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();

            // A missing folder counts as removed, including after an attempt that threw but still
            // deleted it.
            if (!Directory.Exists(folderPath)) return true;

            try
            {
                // The delete is non-recursive, so it throws while anything remains; that is what
                // makes the check below possible.
                Directory.Delete(folderPath);
                return true;
            }
            catch (Exception ex)
            {
                List<string> left = Residuals(folderPath);

                // Only names that are not recognisably the app's own files count as "left by someone else".
                List<string> foreign = left.Where(r => !ours.Contains(r)).ToList();
                // Foreign items stop the removal at once, because retrying cannot make them go
                // away.
                if (foreign.Count > 0)
                {
                    AppLogger.LogWarning(
                        $"Left folder '{folderName}' in place — it holds {foreign.Count} item(s) we did not " +
                        $"upload: {string.Join(", ", foreign)} ({ex.GetType().Name}).");
                    return false;
                }

                // Only own files remain, or nothing (for example a brief lock). The loop waits 250
                // ms and retries, for three tries and about 0.5 s of waiting in all.
                if (attempt == attempts)
                {
                    AppLogger.LogWarning(
                        $"Could not remove folder '{folderName}' after {attempts} attempt(s): {ex.Message}. " +
                        $"Still listing: {(left.Count == 0 ? "(nothing)" : string.Join(", ", left))}");
                    return false;
                }

                await Task.Delay(250, ct);
            }
        }

        return false;
    }

    private static List<string> Residuals(string folderPath)
    {
        try
        {
            // A listing failure gives an empty list, so the caller sees nothing foreign and keeps
            // retrying.
            return Directory.EnumerateFileSystemEntries(folderPath)
                .Select(Path.GetFileName)
                .Where(n => !string.IsNullOrEmpty(n))
                .ToList()!;
        }
        catch
        {
            return new List<string>();
        }
    }
}
