using System;
using System.Numerics;

namespace ManKind.Client;

/// <summary>
/// Eases the hover distance along the direction from <see cref="HoverSlide.Direction"/>: a longer
/// reading is taken at once; a shorter one (beyond <see cref="Deadband"/>, or zero) is followed only
/// after a <see cref="HoldSeconds"/> hold, at rate <see cref="InRate"/>. Dips inside the deadband are ignored.
/// </summary>
public struct HoverEase
{
    public const float Deadband = 0.5f;
    public const float HoldSeconds = 0.35f;
    public const float InRate = 2f;

    public float Distance;
    private float _hold;

    public Vector2 Step(float dt, Vector2 cam, float camHeight, Vector2 heading, Vector2 half, float top, float belly, Vector2 nose, Vector2 starboard, HoverSlide.Level[] levels)
    {
        Vector2 dir = HoverSlide.Direction(cam, heading, half);
        float want = HoverSlide.Slide(cam, camHeight, half, top, belly, nose, starboard, dir, levels);
        // Any equal or longer reading is taken at once and cancels a pending hold.
        if (want >= Distance) { Distance = want; _hold = 0f; }
        else if (want < Distance - Deadband || want == 0f || _hold >= HoldSeconds) // real loss, empty reading, or an ease already under way
        {
            // a zero reading also waits out the hold
            _hold += dt;
            if (_hold >= HoldSeconds) // sustained: ease toward it
            {
                // Exponential approach independent of frame rate; at InRate 2 and dt 0.016 each
                // step closes about 3.2% of the gap.
                Distance += (want - Distance) * (1f - MathF.Exp(-InRate * dt));
                // Snaps once within 0.02 so the ease does not approach forever.
                if (Distance - want < 0.02f) Distance = want;
            }
        }
        else _hold = 0f; // flicker inside the deadband: reset, don't chase
        return dir * Distance;
    }
}
