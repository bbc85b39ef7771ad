/*
 * Tests how HotkeyPlanner turns requested gestures into registrations and how it finds duplicate
 * assignments. The registration callback refuses every gesture in taken and records each gesture
 * it is asked for. This lets the tests check both the outcomes and exactly which gestures were
 * attempted.
 */
using Capture.Workflow;
using Xunit;

namespace Capture.Tests.Workflow;

public class HotkeyPlannerTests
{
    private static readonly HotkeyGesture PrtScn = new(KeyModifiers.None, 0x2C);
    private static HotkeyGesture CtrlAlt(char c) => new(KeyModifiers.Control | KeyModifiers.Alt, c);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Taken_key_is_replaced_only_when_fallback_is_allowed(bool allowFallback)
    {
        // Capture wants PrtScn (taken by another app); its laptop key Ctrl+Alt+1 is wanted by Window,
        // so the substitute must skip it and Ctrl+Alt+2 (also taken) and land on Ctrl+Alt+3.
        var requested = new Dictionary<HotkeyAction, HotkeyGesture>
        {
            [HotkeyAction.Capture] = PrtScn,
            [HotkeyAction.Window] = CtrlAlt('1'),
        };
        var taken = new HashSet<HotkeyGesture> { PrtScn, CtrlAlt('2') };
        var tried = new List<HotkeyGesture>();
        // The callback ignores the action and succeeds unless the gesture is in taken.
        var results = HotkeyPlanner.Plan(requested, (_, g) => { tried.Add(g); return !taken.Contains(g); }, allowFallback);

        // Every action gets a result, including the ones nobody requested, and those come back
        // Unassigned.
        Assert.Equal(Enum.GetValues(typeof(HotkeyAction)).Length, results.Count);
        var capture = results.Single(r => r.Action == HotkeyAction.Capture);
        Assert.Equal(PrtScn, capture.Requested);
        Assert.Equal(HotkeyOutcome.Active, results.Single(r => r.Action == HotkeyAction.Window).Outcome);
        Assert.Equal(HotkeyOutcome.Unassigned, results.Single(r => r.Action == HotkeyAction.Scroll).Outcome);
        if (allowFallback)
        {
            Assert.Equal((HotkeyOutcome.TakenByOther, CtrlAlt('3')), (capture.Outcome, capture.Active));
            // Ctrl+Alt+1 is attempted once, for Window, and is never tried as the substitute for
            // Capture.
            Assert.Equal(1, tried.Count(g => g == CtrlAlt('1')));
        }
        else
        {
            Assert.Equal((HotkeyOutcome.Unavailable, (HotkeyGesture?)null), (capture.Outcome, capture.Active));
            // Without fallback, only the two requested gestures are attempted.
            Assert.Equal(2, tried.Count);
        }
    }

    [Fact]
    public void Duplicates_ignore_unassigned_keys()
    {
        var map = new Dictionary<HotkeyAction, HotkeyGesture>
        {
            [HotkeyAction.Capture] = PrtScn, [HotkeyAction.Text] = PrtScn,
            [HotkeyAction.Scroll] = default, [HotkeyAction.Delayed] = default,
        };
        // The two default gestures count as unassigned and are not reported as a duplicate pair.
        var d = Assert.Single(HotkeyPlanner.FindDuplicates(map));
        Assert.Equal(PrtScn, d.Gesture);
        Assert.Equal(new[] { HotkeyAction.Capture, HotkeyAction.Text }, d.Actions);
    }
}
