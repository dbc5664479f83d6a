namespace LandaNex;

/// <summary>Shows toast notifications.</summary>
internal interface IToastService
{
    /// <summary>
    /// BalloonToastService logs the message and posts the balloon to the UI thread itself, so
    /// callers need not marshal.
    /// </summary>
    void Show(ToastMessage message);
}

/// <summary>
/// One notification: its text, level and how long it shows (ms). <c>Dismissable</c> marks the
/// outcomes the user is meant to read and dismiss, as opposed to passing progress notes.
/// </summary>
internal sealed record ToastMessage(string Text, ToastLevel Level, int DurationMs = 5000, bool Dismissable = false);
