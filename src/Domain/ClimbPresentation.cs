/*
 * Read-only value types describe what a renderer needs for one frame. RungProfile gives the rung
 * size within a band of world heights. ClimbPresentationFrame carries the session counters,
 * motion, gait, feet, run and rung layout of one frame, and finds the profile for a height from
 * its band array. LastRungOf turns a run height, rung origin and pitch into the index of the
 * highest rung.
 */
namespace RenroNor.ConcernedLadders.Domain;

/// <summary>
/// One rung's own size: bottom and top world height and cross-section dimensions.
/// </summary>
internal readonly struct RungProfile(float bottomY, float topY, float halfHeight, float halfDepth, float radius)
{
    /// <summary>
    /// BottomY and TopY are the world-height band in which this profile applies.
    /// </summary>
    internal float BottomY { get; } = bottomY;
    internal float TopY { get; } = topY;
    internal float HalfHeight { get; } = halfHeight;
    internal float HalfDepth { get; } = halfDepth;

    /// <summary>Rung radius; 0 for the box silhouette.</summary>
    internal float Radius { get; } = radius;

    internal bool Round => Radius > 0f;

    /// <summary>The wood rung; the fallback for probing outside every band.</summary>
    internal static RungProfile Wood => new(float.MinValue, float.MaxValue, LadderStyle.Wood.RungHalfHeight, LadderStyle.Wood.RungHalfDepth, 0f);
}

/// <summary>
/// Where the body is and what it is doing for one rendered frame.
/// </summary>
internal readonly struct ClimbPresentationFrame(
    int session,
    int discontinuity,
    int geometryRevision,
    long sample,
    float sampleTime,
    PresentedMotion motion,
    ClimbGait gait,
    float travel,
    float stepTravel,
    Ladders.ClimbPoint feet,
    Ladders.LadderGeometry run,
    LadderFace face,
    float rungPlane,
    float rungOrigin,
    int lastRung,
    float transition,
    Ladders.ClimbPoint transitionFrom,
    Ladders.ClimbPoint transitionTo,
    NativeActionParts nativeAction,
    bool hammerEquipped,
    bool menuHold,
    RungProfile[] profiles = null
)
{
    internal const float RiseShare = 0.4f;

    internal RungProfile[] Profiles { get; } = profiles;

    /// <summary>Profile for the band covering this world height, wood fallback off every band.</summary>
    internal RungProfile ProfileAt(float worldY)
    {
        // Bands are searched in array order, and the first match wins. Each bound is widened by
        // 0.001, so at a shared seam the earlier band takes the height. A null array or a height
        // outside every band gives Wood.
        var profiles = Profiles;
        if (profiles != null)
        {
            foreach (var p in profiles)
            {
                if (worldY >= p.BottomY - 0.001f && worldY < p.TopY + 0.001f)
                {
                    return p;
                }
            }
        }

        return RungProfile.Wood;
    }

    // Rung box dimensions of the wood style.
    internal static float HalfWidth => LadderStyle.Wood.RungHalfLength;
    internal static float HalfHeight => LadderStyle.Wood.RungHalfHeight;

    internal static float HalfDepth => LadderStyle.Wood.RungHalfDepth;

    /// <summary>
    /// Index of the highest rung whose height, origin + index × pitch, is still within runHeight.
    /// The 0.0001 added before Floor keeps an exact multiple from dropping to the rung below
    /// through rounding. Example: height 2, origin 1/6 and pitch 1/3 give 5.5, so rung 5.
    /// </summary>
    internal static int LastRungOf(float runHeight, float rungOrigin, float pitch)
    {
        if (!ClimbPolicy.Finite(runHeight) || !ClimbPolicy.Finite(pitch) || pitch <= 0f || runHeight < rungOrigin)
        {
            // -1 means no rung: either the pitch or height is invalid, or the run ends below the
            // first rung.
            return -1;
        }

        return (int)Math.Floor((runHeight - rungOrigin) / pitch + 0.0001f);
    }

    internal int Session { get; } = session;
    internal int Discontinuity { get; } = discontinuity;
    internal int GeometryRevision { get; } = geometryRevision;
    internal long Sample { get; } = sample;
    internal float SampleTime { get; } = sampleTime;
    internal PresentedMotion Motion { get; } = motion;
    internal ClimbGait Gait { get; } = gait;
    internal float Travel { get; } = travel;
    internal float StepTravel { get; } = stepTravel;
    internal Ladders.ClimbPoint Feet { get; } = feet;
    internal Ladders.LadderGeometry Run { get; } = run;
    internal LadderFace Face { get; } = face;
    internal float RungPlane { get; } = rungPlane;
    internal float RungOrigin { get; } = rungOrigin;
    internal int LastRung { get; } = lastRung;
    internal float Transition { get; } = transition;
    internal Ladders.ClimbPoint TransitionFrom { get; } = transitionFrom;
    internal Ladders.ClimbPoint TransitionTo { get; } = transitionTo;
    internal NativeActionParts NativeAction { get; } = nativeAction;
    internal bool HammerEquipped { get; } = hammerEquipped;
    internal bool MenuHold { get; } = menuHold;
}
