using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LandaNex;

/// <summary>
/// The controller core: drives detect -> authenticate -> upload -> notify/cleanup by calling
/// the single-purpose services.
/// </summary>
internal static class UploadPipeline
{
    /// <summary>
    /// Connect-only intake (identity -> RTC -> storage -> user email); no auth, no upload.
    /// </summary>
    public static async Task RunConnectAsync(PipelineContext ctx)
    {
        // 1. Identity (serial).
        DeviceIdentity identity = await ctx.Serial.QueryIdentityAsync(ctx.CT);

        // 2. Device id (serial auxiliary op), stored as the identity's UUID.
        string deviceId = await ctx.Serial.GetDeviceIdAsync(ctx.CT);
        // The UUID used in every later log and in authentication is the one from this auxiliary
        // query, replacing whatever QueryIdentityAsync returned.
        identity = identity with { DeviceUuid = deviceId };

        // 3. RTC sync. A failure here is non-fatal: log and continue; never block the
        //    upload flow over a clock write.
        try
        {
            DateTimeOffset synced = await ctx.Serial.SetRtcAsync(ctx.CT);
            AppLogger.LogInfo($"RTC synced to local time {synced:yyyy-MM-dd HH:mm:ss} (UTC{synced:zzz}) (UUID {identity.DeviceUuid})");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            AppLogger.LogWarning($"RTC sync failed for UUID {identity.DeviceUuid}: {e.Message}");
        }

        // 4. Storage read (mass-storage read-only; no writes/deletes here).
        StorageSummary? storage = null;
        // With no drive path the storage stays null, yet the device is still reported as detected
        // below.
        if (!string.IsNullOrEmpty(ctx.Device.DrivePath))
        {
            storage = await MassStorageReader.ReadAsync(ctx.Device.DrivePath, ctx.CT);
        }

        // 5. User email set on the device (may be null).
        string? email = await ctx.Serial.GetUserAsync(ctx.CT);

        ctx.State.SetDeviceDetected(ctx.Device, identity, storage, email);
    }

    /// <summary>
    /// Upload-only: device authentication + user resolution, then the upload.
    /// </summary>
    public static async Task RunUploadAsync(PipelineContext ctx)
    {
        // Without stored sessions or an identity this does nothing and leaves the state as it was.
        if (ctx.State.Storage is { Sessions.Count: > 0 } storage && ctx.State.Identity is { } identity)
        {
            ctx.State.SetAuthenticating();

            IEdgeFunctions edgeFunctions = ctx.Supabase.CreateEdgeFunctions();

            // An EdgeFunctionException from authentication is not caught here and propagates to
            // the caller.
            string devicePass = await new DeviceAuthenticator(ctx.Serial, edgeFunctions).AuthenticateAsync(identity.DeviceUuid, ctx.CT);
            string? email = await ctx.Serial.GetUserAsync(ctx.CT);
            if (email is null)
            {
                AppLogger.LogInfo($"Device {identity.DeviceUuid} has no user email set — skipping upload.");
                ctx.State.SetUnlinked();
                return;
            }

            AuthResult auth;
            try
            {
                // Only a 404 is caught; any other EdgeFunctionException from ResolveUserAsync also
                // propagates.
                auth = await edgeFunctions.ResolveUserAsync(devicePass, email, ctx.CT);
            }
            catch (EdgeFunctionException e) when (e.StatusCode == 404)
            {
                AppLogger.LogInfo($"Email '{email}' is not a registered user — skipping upload.");
                ctx.State.SetUnlinked();
                return;
            }

            ctx.State.SetAuthenticated(auth.AccessToken, auth.BucketPath, email);
            // The client gets the new token before the manifest download and the upload that use
            // it.
            ctx.Supabase.SetAccessToken(auth.AccessToken);
            ctx.State.SetUploading();

            // The device manifest: the server's record of this device's recordings, read at
            // the start of the upload for the duplicate comparison. A missing manifest reads
            // as empty (every recording then uploads).
            UploadManifest startManifest = await ctx.Supabase.DownloadManifestAsync(auth.BucketPath, ctx.CT) ?? new UploadManifest();

            // Keys are (session folder, file name, size), so a file whose name matches but whose
            // size differs is not a duplicate and uploads again.
            HashSet<(string, string, long)> manifestSet = startManifest.ToIdentitySet();

            // Empty files upload nothing and don't count as part of results.
            // Duplicates are pre-filtered against the manifest and never upload either.
            var emptyFiles = new List<AudioFile>();
            var duplicateFiles = new List<AudioFile>();
            var toUpload = new List<AudioFile>();

            foreach (AudioFile af in storage.Files)
            {
                // The size check comes first, so a zero-byte file counts as Empty even if the
                // manifest lists it.
                if (af.SizeBytes == 0) emptyFiles.Add(af);
                else if (manifestSet.Contains((af.SessionFolderName, af.FileName, af.SizeBytes))) duplicateFiles.Add(af);
                else toUpload.Add(af);
            }

            var results = new UploadResults();
            // State holds this same instance, so results added below and by the runner show up
            // there.
            ctx.State.SetUploadResults(results);

            foreach (AudioFile af in emptyFiles)
            {
                results.AddResult(new FileUploadResult(af.FileName, 0, UploadStatus.Empty, null, af.SessionFolderName));
            }
            foreach (AudioFile af in duplicateFiles)
            {
                results.AddResult(new FileUploadResult(af.FileName, af.SizeBytes, UploadStatus.Duplicate, null, af.SessionFolderName));
            }
            // While a real upload is in flight, just note it's happening.
            if (toUpload.Count > 0)
            {
                ctx.Toast.Show(new ToastMessage(UiStrings.AutoUploadStarted, ToastLevel.Info, 4000, false));
            }

            // The runner returns at once if toUpload is empty. It appends each success to
            // startManifest.
            await UploadRunner.RunAsync(ctx.Supabase, auth.BucketPath, auth.AccessToken, ctx.PathBuilder, toUpload, results, startManifest, ctx.CT);
            // Complete is set even when some files failed; the automatic run decides failure
            // afterwards.
            ctx.State.SetComplete();
        }
    }

    /// <summary>
    /// One full upload run, ending with an automatic release (dismount) of the recorder's
    /// drive through the terminal outcome.
    /// </summary>
    public static async Task<VolumeRelease> RunAutomaticUploadAsync(PipelineContext ctx)
    {
        if (string.IsNullOrEmpty(ctx.Device.DrivePath))
        {
            AppLogger.LogWarning("Recorder storage not identified — nothing read, nothing uploaded.");
            return await EndRunAsync(ctx, UiStrings.AutoStorageNotIdentified, ToastLevel.Error, () => ctx.State.SetFailed());
        }

        // This storage read at connect time is kept as startStorage, the only file list retries
        // draw from.
        if (ctx.State.Storage is not { Sessions.Count: > 0 } startStorage)
        {
            AppLogger.LogInfo("No recordings on device — nothing to upload.");
            return await EndRunAsync(ctx, UiStrings.AutoNothingToUpload, ToastLevel.Info, () => ctx.State.SetNothingToUpload());
        }

        try
        {
            await RunUploadAsync(ctx);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run ends here with no drive release and no toast.
            throw;
        }
        catch (EdgeFunctionException authError)
        {
            // This also catches any EdgeFunctionException other than a 404 from user resolution.
            AppLogger.LogError("Device authentication failed", authError);
            return await EndRunAsync(ctx, UiStrings.AutoDeviceNotAuthed, ToastLevel.Error, () => ctx.State.SetFailed());
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Automatic upload failed before completion", ex);
            return await EndRunAsync(ctx, UiStrings.AutoUploadFailed, ToastLevel.Error, () => ctx.State.SetFailed());
        }

        if (ctx.State.State is SessionState.Unlinked)
        {
            // No setState is passed, so the state stays Unlinked.
            return await EndRunAsync(ctx, UiStrings.AutoUserNotAuthed, ToastLevel.Error);
        }
        if (ctx.State.State is not SessionState.Complete)
        {
            // This return does not try to release the drive and shows no toast.
            return VolumeRelease.Failed("run ended without an outcome");
        }

        // Bounded retry of failed files before cleanup, so a failed file is still on the
        // drive when it is re-uploaded.
        await RetryFailedFilesAsync(ctx, startStorage);

        // Notification and cleanup run after the retries, so both see the merged results.
        await UploadNotifier.NotifyAsync(ctx);
        // Device cleanup: only the sessions the server accepted.
        // The eligibility rule lives in SessionCleanup.
        IReadOnlyList<RecordingSession> cleanable = SessionCleanup.CompletedSessions(ctx.State.Storage, ctx.State.Upload);
        int removed = await SessionCleanup.DeleteSessionsAsync(cleanable, ctx.CT);
        // A partial cleanup is only logged; the run goes on to its outcome.
        if (removed < cleanable.Count)
        {
            AppLogger.LogWarning($"Device cleanup incomplete: {removed}/{cleanable.Count} uploaded session(s) removed. "
                + "Uploads are safe on the server; the leftovers are reported above.");
        }
        // Sweep empty folders left behind once cleanup removed their contents.
        int swept = await SessionCleanup.SweepEmptyFoldersAsync(ctx.State.Storage?.DrivePath, ctx.CT);
        if (swept > 0) AppLogger.LogInfo($"Swept {swept} stranded empty folder(s) from the device.");

        // End-of-run outcome: any failed file ends the run as failed; otherwise report
        // whether anything new was uploaded.
        bool anyFailed = ctx.State.Upload?.Files.Any(f => f.Status == UploadStatus.Failed) == true;
        bool anySucceeded = ctx.State.Upload?.Files.Any(f => f.Status == UploadStatus.Ok) == true;
        if (anyFailed)
        {
            return await EndRunAsync(ctx, UiStrings.AutoUploadIncomplete, ToastLevel.Error, () => ctx.State.SetFailed());
        }
        // A run where every file was empty or a duplicate ends with the nothing-to-upload message
        // at Info level.
        return await EndRunAsync(ctx, anySucceeded ? UiStrings.AutoUploadComplete : UiStrings.AutoNothingToUpload, ToastLevel.Info);
    }

    /// <summary>
    /// Closes the run out: releases the drive first, then asks the run owner to finish the
    /// run. A run that lost its claim disposes the release and is cancelled instead of
    /// showing a terminal outcome.
    /// </summary>
    private static async Task<VolumeRelease> EndRunAsync(PipelineContext ctx, string text, ToastLevel level, Action? setState = null)
    {
        // Resolve the release drive before finishing the run.
        string? drive = ctx.State.Storage?.DrivePath ?? ctx.Device.DrivePath;
        // The drive is released before the run is finished, so the release happens even if the run
        // then turns out to be cancelled.
        VolumeRelease release = await ReleaseDriveAsync(ctx.Volume, drive, ctx.CT);

        if (ctx.TryFinishRun is not null)
        {
            // setState is handed to the owner, which applies it only if this run still holds its
            // claim.
            if (!ctx.TryFinishRun(setState))
            {
                release.Dispose();
                throw new OperationCanceledException("Unplugged as the run was ending", ctx.CT);
            }
        }
        else
        {
            // With no run owner, the state is set directly.
            setState?.Invoke();
        }
        ctx.Toast.Show(new ToastMessage(text, level, 5000, true));
        return release;
    }

    /// <summary>
    /// Releases the drive (dismount), logging either way so a failed release is never
    /// silent. No drive path → nothing to release.
    /// </summary>
    internal static async Task<VolumeRelease> ReleaseDriveAsync(IVolumeReleaser volume, string? drive, CancellationToken ct)
    {
        // Whitespace-only paths count as missing too.
        if (string.IsNullOrWhiteSpace(drive))
        {
            return VolumeRelease.Failed("no drive path");
        }

        VolumeRelease release = await volume.ReleaseAsync(drive, ct);
        if (release.Released)
        {
            AppLogger.LogInfo($"Dismounted {drive}{(release.Detail is null ? "" : $": {release.Detail}")}.");
        }
        else
        {
            AppLogger.LogWarning($"Could not dismount {drive}: {release.Detail}.");
        }
        return release;
    }

    /// <summary>
    /// Bounded retry of failed files: up to two more passes re-upload the failed files that
    /// are on the storage read at the start of the run, merging each pass's outcomes into
    /// the results. Stops when nothing is left to retry or a pass errors; leftovers stay in
    /// the result summary's failed list.
    /// </summary>
    private static async Task RetryFailedFilesAsync(PipelineContext ctx, StorageSummary startStorage)
    {
        string? bucketPath = ctx.State.BucketPath;
        string? token = ctx.State.AccessToken;
        // Without a bucket path and token from authentication, no retries run.
        if (bucketPath is null || token is null) return;

        // Pass 1 is the initial upload, so this allows two retry passes, attempts 2 and 3.
        const int maxPasses = 3;

        int attempt = 2; // pass 1 is the initial upload; retries are 2..maxPasses
        while (attempt <= maxPasses)
        {
            UploadResults? results = ctx.State.Upload;
            if (results is null) return;

            // Size is not part of the key here, unlike the duplicate set.
            HashSet<(string, string)> failedKeys = results.Files.Where(f => f.Status == UploadStatus.Failed).Select(f => (f.SessionFolderName, f.FileName)).ToHashSet();
            if (failedKeys.Count == 0) return;

            // Failed files that are not in the start-of-run storage are never retried and stay
            // failed.
            var toRetry = startStorage.Files.Where(af => failedKeys.Contains((af.SessionFolderName, af.FileName))).ToList();

            // Nothing left to re-upload.
            if (toRetry.Count == 0) return;

            AppLogger.LogInfo($"Upload retry {attempt}/{maxPasses}: {toRetry.Count} file(s).");

            try
            {
                // Re-run the upload for only the failed files through the same pipeline as
                // the initial upload, then merge: the pass outcomes replace the failed
                // results and every other result is kept.
                UploadManifest manifest = await ctx.Supabase.DownloadManifestAsync(bucketPath, ctx.CT) ?? new UploadManifest();
                var retryResults = new UploadResults();
                await UploadRunner.RunAsync(ctx.Supabase, bucketPath, token, ctx.PathBuilder, toRetry, retryResults, manifest, ctx.CT);

                var merged = new UploadResults();
                // Non-failed results are kept and this pass's outcomes are appended, so each file
                // appears once.
                foreach (FileUploadResult r in results.Files.Where(f => f.Status != UploadStatus.Failed)) merged.AddResult(r);
                foreach (FileUploadResult r in retryResults.Files) merged.AddResult(r);
                merged.Complete();
                ctx.State.RefreshUpload(merged);
            }
            catch (OperationCanceledException) when (ctx.CT.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                AppLogger.LogWarning($"Upload retry {attempt} errored: {ex.Message}");
                // The failing pass never reaches RefreshUpload, so the earlier failed results stay
                // in state.
                break;
            }

            attempt++;
        }
    }
}
