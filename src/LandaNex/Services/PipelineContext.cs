namespace LandaNex;

/// <summary>
/// Everything one pipeline run works with. <see cref="TryFinishRun"/> lets the run's owner
/// write the terminal state atomically with its own bookkeeping; it returns <c>false</c> when
/// the run was cancelled as it ended.
/// </summary>
internal sealed record PipelineContext(
    DeviceInfo Device,
    ISerialComms Serial,
    ISupabaseClient Supabase,
    AppState State,
    IToastService Toast,
    IUploadPathBuilder PathBuilder,
    IVolumeReleaser Volume,
    CancellationToken CT,
    Func<Action?, bool>? TryFinishRun,
    bool SendEmail);
