namespace EltaTia.Client.Input;

/// <summary>
/// Turns a wheel's trickle of small detents into whole steps.
///
/// Truncating each message on its own would discard every fractional detent. This banks
/// the leftovers between messages, and drops them when the direction reverses rather
/// than letting stale scroll pull against the new one.
/// </summary>
public sealed class WheelAccumulator
{
    private float _sum;

    /// <summary>Banks <paramref name="detents"/>; returns the whole steps now payable.</summary>
    public int Add(float detents)
    {
        if (detents == 0f)
            return 0;
        if (System.Math.Sign(detents) != System.Math.Sign(_sum))
            _sum = 0f;
        _sum += detents;
        int whole = (int)System.Math.Truncate(_sum);
        _sum -= whole;
        return whole;
    }

    public void Reset() => _sum = 0f;
}
