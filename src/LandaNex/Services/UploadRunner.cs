using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LandaNex;

/// <summary>
/// Shared uploader: drives the resumable (tus) uploader over a set of files, captures every
/// per-file outcome into the given UploadResults, and appends to + writes the device manifest
/// after every successful upload (not only at the end), so a run stopped midway keeps its
/// progress. The manifest is the server's record of what this device has uploaded.
/// </summary>
internal static class UploadRunner
{
    public static async Task RunAsync(
        ISupabaseClient supabase,
        string bucketPath,
        string accessToken,
        IUploadPathBuilder pathBuilder,
        IReadOnlyList<AudioFile> toUpload,
        UploadResults results,
        UploadManifest manifest,
        CancellationToken ct)
    {
        // Empty input creates no uploader and writes no manifest.
        if (toUpload.Count == 0) return;

        // Serializes manifest read-modify-write across the per-file callbacks, so two
        // back-to-back successes can't clobber each other's entry.
        var manifestLock = new SemaphoreSlim(1, 1);

        var uploader = supabase.CreateTusUploader(bucketPath, accessToken, pathBuilder);
        await uploader.UploadAllAsync(
            toUpload,
            results,
            async (r, c) =>
            {
                // Acquiring the lock uses the per-file token c, so it can be cancelled.
                await manifestLock.WaitAsync(c);
                try
                {
                    // With produces a new manifest that is assigned to the captured variable, so
                    // the end-of-run write sends every entry added so far.
                    manifest = manifest.With([new ManifestEntry(r.FileName, r.SessionFolderName, r.SizeBytes)]);
                    await supabase.UploadManifestAsync(bucketPath, manifest, c);
                }
                catch (OperationCanceledException) when (c.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // Never fatal: a later successful write covers this file.
                    AppLogger.LogWarning($"Incremental manifest write failed for {r.FileName} (covered by a later write): {ex.Message}");
                }
                finally { manifestLock.Release(); }
            }, ct);

        // End-of-run write whenever at least one file uploaded.
        if (results.Files.Any(f => f.Status == UploadStatus.Ok))
        {
            // Unlike the per-file writes, a failure here is not caught and reaches the caller.
            await supabase.UploadManifestAsync(bucketPath, manifest, ct);
        }
    }
}
