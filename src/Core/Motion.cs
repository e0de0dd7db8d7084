/*
 * Timing curves and input state for a bat swing, measured in seconds since a segment started.
 * Motion maps elapsed time to a wind-up frame, a turn angle and strike, rebound and recovery
 * blends, each eased through Smooth. SwingSequence decides whether a press starts a segment or
 * queues behind the current one, either at the 0.57 s chain point or at the end of the swing.
 * AttackGesture turns a press-release pair into a ground or overhead attack with wind-up credit,
 * and EquipHint fades a controls line after equipping.
 */
using System;

namespace BonkTogether.Core;

public static class Motion
{
    public const double WindSeconds = 0.22;
    public const double ContactStart = 0.22;
    public const double ContactEnd = 0.5;
    public const double ChainSeconds = 0.57;
    public const double ImpactHold = 0.045;

    public static double WhooshStart(double energyPeak, bool overhead = false) =>
        Math.Max(overhead ? 0.01 : 0.03, (overhead ? 0.24 : 0.315) - energyPeak);

    public static double Wind(bool overhead) => overhead ? 0.12 : WindSeconds;
    /// <summary>
    /// Smoothstep on t clamped to 0..1; t = 0.25 gives 0.15625.
    /// </summary>
    public static float Smooth(float t)
    {
        t = Math.Max(0, Math.Min(1, t));
        return t * t * (3 - 2 * t);
    }
    /// <summary>
    /// Frame rises from 0 to 42 over the 0.22 s wind, from 42 to 62 by 0.40 s and from 62 to 75 by
    /// 0.57 s, then holds; elapsed 0.11 gives 21.
    /// </summary>
    public static float Frame(double elapsed)
    {
        if (elapsed < WindSeconds)
            return 42 * Smooth((float)(elapsed / WindSeconds));
        if (elapsed < 0.40)
            return 42 + 20 * Smooth((float)((elapsed - WindSeconds) / 0.18));
        if (elapsed < ChainSeconds)
            return 62 + 13 * Smooth((float)((elapsed - 0.40) / 0.17));
        return 75;
    }
    public static float Recovery(double elapsed) => Smooth((float)((elapsed - ChainSeconds) / (Wire.SwingSeconds - ChainSeconds)));
    /// <summary>
    /// The window opens when the wind ends (0.12 s overhead, 0.22 s on the ground) and closes at
    /// 0.5 s.
    /// </summary>
    public static bool Contact(double elapsed, bool overhead = false) =>
        elapsed >= Wind(overhead) && elapsed <= ContactEnd;

    public static float Strike(double elapsed) =>
        Smooth((float)((elapsed - ContactStart) / 0.19));

    /// <summary>
    /// Starts at the later of anchor and impact + 0.045 and ends at impact + 0.40, lasting at least
    /// 0.1 s. With impact 0.3 and anchor 0, it ramps from 0.345 over 0.355 s.
    /// </summary>
    public static float Rebound(double elapsed, double impact, double anchor)
    {
        var start = Math.Max(anchor, impact + ImpactHold);
        return Smooth((float)((elapsed - start) / Math.Max(0.1, impact + 0.40 - start)));
    }

    /// <summary>
    /// A chained segment already sits at -42 and holds there; otherwise the angle swings from 0 to
    /// -42 by 0.18 s. It then goes from -42 to 34 by 0.35 s, from 34 to 42 by 0.57 s, and eases
    /// back to 0 with Recovery.
    /// </summary>
    public static float Turn(double elapsed, bool reverse, bool chained)
    {
        var start = chained ? -42 : 0;
        float horizontal;
        if (elapsed < 0.18)
            horizontal = start + (-42 - start) * Smooth((float)(elapsed / 0.18));
        else if (elapsed < 0.35)
            horizontal = -42 + 76 * Smooth((float)((elapsed - 0.18) / (0.35 - 0.18)));
        else if (elapsed < ChainSeconds)
            horizontal = 34 + 8 * Smooth((float)((elapsed - 0.35) / (ChainSeconds - 0.35)));
        else
            horizontal = 42 * (1 - Recovery(elapsed));
        return reverse ? -horizontal : horizontal;
    }
}

// A press during 0.57 s extends that follow-through into the next segment.
public sealed class SwingSequence
{
    public double Started { get; private set; } = -100;
    public bool Reverse { get; private set; }
    public bool Chained { get; private set; }
    public bool Queued { get; private set; }
    public bool Overhead { get; private set; }
    private bool queuedOverhead;
    private double next;
    private bool blocked;

    // A blocked strike cannot spend its extension as the next player strike.
    public void Block()
    {
        blocked = true;
        if (Queued)
            next = Started + Wire.SwingSeconds;
    }

    /// <summary>
    /// Returns true only when a fresh segment starts. A ground press moves Started back by up to
    /// 0.16 s of hold, so a press at 5.0 after a 0.1 s hold starts at 4.9. While a segment runs,
    /// only the first press is queued.
    /// </summary>
    public bool Press(double now, bool overhead = false, double anticipation = 0)
    {
        if (now - Started >= Wire.SwingSeconds)
        {
            Started = now - (overhead ? 0 : Math.Max(0, Math.Min(0.16, anticipation)));
            Reverse = false;
            Chained = false;
            Queued = false;
            blocked = false;
            Overhead = overhead;
            return true;
        }
        if (!Queued)
        {
            Queued = true;
            queuedOverhead = overhead;
            // Only a ground segment extends directly into another ground segment. Once a turn is queued, the chain belongs to the old segment.
            next = Started + (!blocked && !Overhead && !overhead && now - Started <=
                    Motion.ChainSeconds ? Motion.ChainSeconds :
                    Wire.SwingSeconds);
        }
        return false;
    }

    public bool Tick(double now)
    {
        if (!Queued || now < next)
            return false;
        Queued = false;
        // A queued press more than 0.2 s past its slot is discarded, and Queued is already
        // cleared.
        if (now - next > 0.20)
            return false;
        // next - Started is 0.57 when Press chose the chain point, which is below 0.899. Reverse
        // flips on every queued segment, so consecutive swings alternate sides.
        Chained = !blocked && !Overhead && !queuedOverhead && next - Started <
            0.899;
        Started = next;
        Reverse = !Reverse;
        blocked = false;
        Overhead = queuedOverhead;
        return true;
    }

    public void Cancel()
    {
        Queued = false;
        Started = -100;
        Reverse = false;
        Chained = false;
        blocked = false;
        Overhead = false;
    }

    public void CancelQueue() => Queued = false;
}

// A quick tap is ground strike; 0.18 s of hold is reserved for the overhead arc.
public sealed class AttackGesture
{
    public const double HoldSeconds = 0.18;

    public bool Holding { get; private set; }
    public double Started { get; private set; }

    public void Press(double now)
    {
        if (!Holding)
        {
            Holding = true;
            Started = now;
        }
    }

    /// <summary>
    /// Anticipation is the time the button was held, and 0.18 s or more makes the attack overhead.
    /// Returns false when no hold was active.
    /// </summary>
    public bool Release(double now, out bool overhead, out double anticipation)
    {
        anticipation = Holding ? Math.Max(0, now - Started) : 0;
        overhead = anticipation >= HoldSeconds;
        var had = Holding;
        Holding = false;
        return had;
    }

    public void Cancel() => Holding = false;
}

public sealed class EquipHint
{
    public const double HoldSeconds = 2.5;
    public const double FadeSeconds = 0.75;
    private double selected = -100;

    public void Select(bool equipped, double now) => selected = equipped ? now : -100;
    /// <summary>
    /// Alpha stays at 1 for 2.5 s after Select, then fades to 0 over 0.75 s. Unequipping sets
    /// selected to -100, so the hint is already faded.
    /// </summary>
    public float Alpha(double now) => 1 - Motion.Smooth((float)((now - selected - HoldSeconds) / FadeSeconds));
    public bool Visible(double now) => Alpha(now) > 0;

    /// <summary>
    /// The Counter segment is added only for a non-empty key, and Settings reuses the equip key
    /// behind Shift+.
    /// </summary>
    public static string Controls(string equip, string swing, string hand, string counter = null, bool settings = false)
    {
        var text = Segment(equip, "Stow") + " | " + Segment(swing, "Swing") + " | " + Segment(hand, "Switch Hand");
        if (!string.IsNullOrEmpty(counter))
            text += " | " + Segment(counter, "Counter");
        if (settings)
            text += " | " + Segment("Shift+" + equip, "Settings");
        return text;
    }

    private static string Segment(string key, string explanation) =>
        key + ": <color=#BDB0A6>" + explanation + "</color>";
}
