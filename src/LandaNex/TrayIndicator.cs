using System.Drawing;

namespace LandaNex;

/// <summary>
/// Owns "what color is the tray icon right now" as a small internal state machine. The device
/// vanishing mid-upload is the separate <see cref="MarkInterrupted"/> action.
/// </summary>
internal sealed class TrayIndicator
{
    // Guards _lastOutcome so each transition is atomic.
    private readonly object _lock = new();

    // The last clearing outcome of this run.
    private SessionState? _lastOutcome;

    /// <summary>
    /// Forgets any earlier clearing outcome.
    /// </summary>
    public void ForgetOutcome()
    {
        // Without this call, Idle keeps showing the previous run's outcome color.
        lock (_lock) { _lastOutcome = null; }
    }

    /// <summary>
    /// The look for a new session state. Complete, Unlinked and Failed are clearing outcomes and
    /// are remembered; back at Idle, the remembered outcome keeps its color (persisted).
    /// </summary>
    public TrayLook Update(SessionState state)
    {
        lock (_lock)
        {
            // Working states leave the remembered outcome in place, so a later Idle still shows
            // it.
            if (state is SessionState.Complete or SessionState.Unlinked or SessionState.Failed)
                _lastOutcome = state;
            else if (state == SessionState.Idle && _lastOutcome is { } outcome)
                return LookFor(outcome, persisted: true);
        }
        // This is computed outside the lock, since LookFor is static and reads no shared state.
        return LookFor(state, persisted: false);
    }

    /// <summary>
    /// The device vanished partway through an upload: records Failed as the outcome and shows red.
    /// </summary>
    public TrayLook MarkInterrupted()
    {
        // Interruption IS a clearing outcome: remember it.
        lock (_lock) { _lastOutcome = SessionState.Failed; }
        return LookFor(SessionState.Failed, persisted: true);
    }

    private static TrayLook LookFor(SessionState state, bool persisted)
    {
        var look = state switch
        {
            SessionState.DeviceDetected or SessionState.Authenticating or SessionState.Uploading
                => new TrayLook(Color.Goldenrod, UiStrings.TrayWorking),
            SessionState.Complete => new TrayLook(Color.ForestGreen, UiStrings.TrayComplete),
            SessionState.Unlinked or SessionState.Failed => new TrayLook(Color.Firebrick, UiStrings.TrayAttention),
            _ => new TrayLook(null, UiStrings.TrayIdle),
        };

        // A persisted look keeps its color but its tooltip speaks of the last run.
        if (persisted && look.Dot.HasValue)
        {
            // Every outcome has a dot, so an Idle that has a remembered outcome always gets one of
            // the "last run" tooltips.
            look = look with
            {
                Tooltip = state == SessionState.Complete
                    ? UiStrings.TrayLastComplete
                    : UiStrings.TrayLastAttention,
            };
        }

        return look;
    }
}
