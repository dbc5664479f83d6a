/*
 * Tests of how TrayIndicator maps session state to a dot colour and tooltip. Update remembers the
 * last outcome, so Idle keeps showing it as a "last" look until ForgetOutcome clears it.
 * MarkInterrupted turns the indicator red mid-run.
 */
using System.Drawing;
using Xunit;

namespace LandaNex.Tests;

public class TrayIndicatorTests
{
    [Fact]
    public void In_flight_states_are_yellow_and_outcomes_colour_the_icon()
    {
        var indicator = new TrayIndicator();
        // Idle with no earlier outcome shows no dot.
        Assert.Null(indicator.Update(SessionState.Idle).Dot);
        foreach (var state in new[] { SessionState.DeviceDetected, SessionState.Authenticating, SessionState.Uploading })
            Assert.Equal(new TrayLook(Color.Goldenrod, UiStrings.TrayWorking), indicator.Update(state));
        Assert.Equal(new TrayLook(Color.ForestGreen, UiStrings.TrayComplete), indicator.Update(SessionState.Complete));
        Assert.Equal(new TrayLook(Color.Firebrick, UiStrings.TrayAttention), indicator.Update(SessionState.Unlinked));
        Assert.Equal(new TrayLook(Color.Firebrick, UiStrings.TrayAttention), indicator.Update(SessionState.Failed));
    }

    [Fact]
    public void An_outcome_persists_after_idle_until_forgotten()
    {
        var indicator = new TrayIndicator();
        indicator.Update(SessionState.Complete);
        // After Complete, Idle stays green with the last-complete text.
        Assert.Equal(new TrayLook(Color.ForestGreen, UiStrings.TrayLastComplete), indicator.Update(SessionState.Idle));

        indicator.Update(SessionState.Unlinked);
        Assert.Equal(new TrayLook(Color.Firebrick, UiStrings.TrayLastAttention), indicator.Update(SessionState.Idle));

        indicator.ForgetOutcome();
        Assert.Equal(new TrayLook(null, UiStrings.TrayIdle), indicator.Update(SessionState.Idle));
    }

    [Fact]
    public void An_interrupted_run_is_red_and_stays_red_at_idle()
    {
        var indicator = new TrayIndicator();
        indicator.Update(SessionState.Uploading);
        // Interrupting an in-flight run returns the red last-attention look at once, and a later
        // Idle keeps it red.
        Assert.Equal(new TrayLook(Color.Firebrick, UiStrings.TrayLastAttention), indicator.MarkInterrupted());
        Assert.Equal(Color.Firebrick, indicator.Update(SessionState.Idle).Dot);
    }
}
