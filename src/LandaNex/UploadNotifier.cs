namespace LandaNex;

/// <summary>
/// Builds and sends the single "upload finished" email, which lists each file and its result.
///
/// Best effort by design: a failed email is logged, never thrown, and never affects the upload, which
/// has already finished when this runs.
/// </summary>
internal static class UploadNotifier
{
    /// <summary>
    /// Whether this set of results warrants an email: at least one file uploaded successfully.
    /// </summary>
    public static bool ShouldNotify(IReadOnlyList<FileUploadResult> results) =>
        results.Any(f => f.Status is UploadStatus.Ok);

    /// <summary>
    /// One report line per file, in the order of the results.
    /// </summary>
    public static IReadOnlyList<UploadNotifyFile> BuildFiles(IReadOnlyList<FileUploadResult> results)
    {
        var files = new List<UploadNotifyFile>();
        files.AddRange(results.Select(f =>
        {
            // Duplicate shows a check through its alias. Every other status reports its
            // ErrorMessage, or "Upload failed" when there is none.
            string status = f.Status switch
            {
                UploadStatus.Ok => "✓",
                UploadStatus.AlreadyUploaded => "✓",
                UploadStatus.Empty => "Empty file (0 bytes) — not uploaded",
                _ => f.ErrorMessage ?? "Upload failed",
            };
            return new UploadNotifyFile(f.FileName, f.SessionFolderName, status);
        }));

        return files;
    }

    public static async Task NotifyAsync(PipelineContext ctx)
    {
        IReadOnlyList<FileUploadResult> results = ctx.State.Upload?.Files
            ?? Array.Empty<FileUploadResult>();

        // An email is sent only when at least one file is newly Ok. Duplicates, empty files or
        // failures alone send nothing.
        if (!ShouldNotify(results)) return;

        string email = ctx.State.DeviceEmail;
        // Without a device email nothing is sent, and this case is not logged.
        if (string.IsNullOrEmpty(email)) return;

        IReadOnlyList<UploadNotifyFile> files = BuildFiles(results);

        // With email turned off, the assembled report is only logged.
        if (!ctx.SendEmail)
        {
            AppLogger.LogInfo(
                $"Upload-complete email skipped (email off in this build): {files.Count} file(s) would have been reported.");
            return;
        }

        // Two attempts; cancellation is passed on to the caller.
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                await ctx.Supabase.CreateEdgeFunctions()
                    .NotifyUploadCompleteAsync(email, files, ctx.CT);

                AppLogger.LogInfo($"Upload-complete email sent ({files.Count} file(s)).");
                break;
            }
            catch (OperationCanceledException) when (ctx.CT.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (attempt == 2)
                {
                    AppLogger.LogWarning(
                        $"Upload-complete email failed after {attempt} attempt(s): {ex.Message}. " +
                        $"The {files.Count} file(s) are safe on the server — only the notification was lost.");
                    // The failure is swallowed so the upload's result stands.
                    break;
                }

                await Task.Delay(AppConfig.NotifyRetryWaitMs, ctx.CT);
            }
        }
    }

}
