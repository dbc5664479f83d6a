namespace LandaNex;

/// <summary>
/// Every user-visible string in one place: tray tooltips and menu labels, plus the
/// short bodies of toasts and the few remaining message boxes. Centralising them
/// makes the copy easy to review and localise and keeps the tone consistent.
/// </summary>
internal static class UiStrings
{
    // ------------ Identity ------------

    public const string AppTitle = "LandaNex";

    /// <summary>
    /// Version "1.2.0" gives "LandaNex v1.2.0".
    /// </summary>
    public static string TrayTooltip(string version) => $"{AppTitle} v{version}";

    public static string RunningInTray(string version) => $"Running in system tray (v{version}).";

    // ------------ Tray icon states ------------
    // Kept short to fit the tray icon's tooltip.

    public const string TrayIdle = "LandaNex -- no device";

    public const string TrayWorking = "Ixritix -- uploading...";

    /// <summary>
    /// This is the only tray state that tells the user to unplug. It should stay consistent with
    /// AutoUploadComplete and AutoNothingToUpload.
    /// </summary>
    public const string TrayComplete = "Ixritix -- upload complete, safe to unplug";

    public const string TrayAttention = "Ixritix -- attention needed (see notification)";

    public const string TrayLastComplete = "Ixritix -- last upload completed";

    public const string TrayLastAttention = "Ixritix -- last run needed attention";

    // ------------ Device toasts ------------

    public const string DeviceConnectedToast = "Ixritix device connected";

    public const string AutoUploadStarted = "Uploading recordings -- keep the device connected.";

    /// <summary>
    /// Each failure toast reassures the user that recordings remain. Keep that promise in any
    /// reworded copy.
    /// </summary>
    public const string DeviceDisconnectedToast = "Device disconnected before it finished. Reconnect it to continue -- nothing was lost.";

    public const string AutoUploadComplete = "Upload complete -- this device is safe to unplug and turn off.";

    public const string AutoUploadIncomplete = "Some recordings couldn't be uploaded. Reconnect the device to try again -- nothing was lost.";

    public const string AutoUploadFailed = "Upload failed. Reconnect the device to try again -- your recordings are safe on the device.";

    /// <summary>
    /// This covers a device that fails verification. AutoUserNotAuthed covers a verified device
    /// with no linked account.
    /// </summary>
    public const string AutoDeviceNotAuthed = "This device couldn't be verified. Please contact your care team.";

    public const string AutoUserNotAuthed = "This device isn't linked to a registered account. No recordings were uploaded.";

    public const string AutoNothingToUpload = "No new recordings found to upload -- safe to unplug.";

    /// <summary>
    /// The recorder was seen but nothing was read from it. That is why the text says the recordings
    /// are still there.
    /// </summary>
    public const string AutoStorageNotIdentified =
        "Recorder detected, but its storage couldn't be identified. Nothing was uploaded; your recordings are still on the recorder.";

    /// <summary>
    /// The "\n\n" breaks give separate paragraphs in the message box. It is paired with
    /// WmiUnavailableCaption.
    /// </summary>
    public const string WmiUnavailableBody =
        "Device monitoring could not start.\n\n" +
        "The Windows Management Instrumentation (WMI) service may be stopped.\n" +
        "Plug events will not be detected automatically.\n\n" +
        "To fix: open Services, start 'Windows Management Instrumentation', then relaunch.";

    public const string WmiUnavailableCaption = "Ixritix -- Device Monitoring Unavailable";

    // Shown when Exit is chosen from the tray while an upload is in progress.
    public const string ExitDuringUploadBody =
        "An upload is in progress. Exiting now will interrupt it.\n\n" +
        "Your recordings are safe -- they can be uploaded next time you plug in the device.\n\n" +
        "Exit anyway?";

    // ------------ Shared ------------

    public const string MenuExit = "Exit";

    public const string ToastDismissButton = "Dismiss";

    /// <summary>
    /// This text tells the user a log was saved for their care team. It is paired with
    /// CrashDialogCaption.
    /// </summary>
    public const string CrashDialogBody =
        "Something went wrong and the application needs to close.\n\n" +
        "Your recordings are safe — they can be uploaded next time you plug in the device.\n\n" +
        "A log has been saved for your care team.";

    public const string CrashDialogCaption = "LandaNex — Unexpected Error";
}
