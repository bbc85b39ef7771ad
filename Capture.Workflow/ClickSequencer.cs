/*
 * Turns a stream of mouse button presses and releases into numbered recording steps. A press opens
 * a new step, unless it is a left press that turns the previous released left click into a double
 * click. A release of the current step's button marks that step released, and can turn a left
 * click into a drag. _last holds the only step still open to such changes, and step indices are
 * _count - 1. AddScreen takes an index for a non-mouse step and clears _last, so the next press
 * always starts a fresh step.
 */
namespace Capture.Workflow;

public enum SequenceChange : byte { None, NewStep, BecameDoubleClick, BecameDrag }

public readonly record struct SequenceResult(SequenceChange Change, int StepIndex,
    int EndX = 0, int EndY = 0);

public sealed class ClickSequencer
{
    /// <summary>
    /// The double-click limits allow equality (&lt;=), while the drag threshold must be strictly
    /// exceeded (&gt;) on either axis.
    /// </summary>
    private int _doubleClickMs, _doubleClickDistance, _dragThreshold;
    /// <summary>
    /// Null at the start and after AddScreen, so an event with nothing to attach to either starts a
    /// step or is ignored.
    /// </summary>
    private Pending? _last;
    private int _count;

    private sealed class Pending
    {
        public StepAction Action;
        public StepMouseButton Button;
        public long DownTime;
        public int DownX, DownY;
        public bool Released;
    }

    public int Count => _count;

    public SequenceResult OnEvent(StepMouseEvent e)
    {
        if (e.Down)
        {
            // Promote a follow-up click to a double click.
            if (e.Button == StepMouseButton.Left)
            {
                var p = _last;
                // Time is measured from the first press, not from its release. With the defaults,
                // a press at 1000 ms on (10,10), a release, then a press at 1400 ms on (12,13)
                // becomes a double click on the same index.
                if (p != null && p.Button == StepMouseButton.Left &&
                    p.Action == StepAction.Click && p.Released &&
                    e.TimeMs - p.DownTime <= _doubleClickMs &&
                    Math.Abs(e.X - p.DownX) <= _doubleClickDistance &&
                    Math.Abs(e.Y - p.DownY) <= _doubleClickDistance)
                {
                    p.Action = StepAction.DoubleClick;
                    // The second release then matches this step. Action is no longer Click, so a
                    // third press cannot promote it again.
                    p.Released = false;
                    return new(SequenceChange.BecameDoubleClick, _count - 1);
                }
            }

            // New step
            _last = new()
            {
                Action = e.Button == StepMouseButton.Right
                    ? StepAction.RightClick : StepAction.Click,
                Button = e.Button,
                DownTime = e.TimeMs,
                DownX = e.X,
                DownY = e.Y,
            };
            // Indices are zero-based: the first step is 0, and Count is 1 after it.
            _count++;
            return new(SequenceChange.NewStep, _count - 1);
        }
        else
        {
            var p = _last;
            // Releases of another button, a repeated release, or a release with no open step
            // return default (None, index 0).
            if (p == null || p.Button != e.Button || p.Released)
                return default;
            p.Released = true;
            // Only an unpromoted left click becomes a drag. With threshold 8, a release 9 px right
            // of the press reports BecameDrag with the release point as its end.
            if (p.Action == StepAction.Click && e.Button == StepMouseButton.Left &&
                (Math.Abs(e.X - p.DownX) > _dragThreshold || Math.Abs(e.Y - p.DownY) > _dragThreshold))
            {
                p.Action = StepAction.Drag;
                return new(SequenceChange.BecameDrag, _count - 1, e.X, e.Y);
            }
            return default;
        }
    }

    // Screen steps must never merge with an adjacent click.
    public int AddScreen() { _last = null; return _count++; }

    public ClickSequencer(int doubleClickMs = 500, int doubleClickDistance = 4,
        int dragThreshold = 8)
    {
        _doubleClickMs = doubleClickMs;
        _doubleClickDistance = doubleClickDistance;
        _dragThreshold = dragThreshold;
    }
}
