namespace RenroNor.ConcernedLadders.Domain.Animation;

// One seconds-long action per transition, as keyed tables over one 0–1 progress.
// Tune by replacing these keys (or the seconds passed to the Builder).
internal static class DefaultTransitions
{
    const int LH = LimbGait.LeftHand, RH = LimbGait.RightHand, LF = LimbGait.LeftFoot, RF = LimbGait.RightFoot;

    /// <summary>
    /// Each kind appears once; GroundMount's weights are keyed as progress/value pairs, so
    /// (.08,0,.4,1) ramps from .08 to .4.
    /// </summary>
    internal static TransitionAction[] All() =>
    [
        // Grounded mount: the limbs take the ladder one after another, right hand first.
        new TransitionAction.Builder(TransitionKind.GroundMount, .3f)
            .Weight(RH, .08f, 0, .4f, 1)
            .Weight(LF, .15f, 0, .5f, 1)
            .Weight(LH, .3f, 0, .65f, 1)
            .Weight(RF, .5f, 0, .95f, 1)
            // Each limb arcs out and up while it travels to its rung.
            .Arc(RH, .08f, .45f, 0, .08f, .04f)
            .Arc(LH, .3f, .7f, 0, .08f, .04f)
            .Arc(LF, .15f, .55f, 0, .1f, .06f)
            .Arc(RF, .5f, 1, 0, .12f, .08f)
            .Body(0, 0, .25f, .2f, .9f, 1)
            .Build(),
        new TransitionAction.Builder(TransitionKind.AirCatch, .25f)
            .Weight(LH, 0, 0, .35f, 1)                        // the first hand takes the rung
            .Weight(RH, .1f, 0, .45f, 1)                      // the second lands a beat later
            .Weight(LF, .3f, 0, .8f, 1)
            .Weight(RF, .45f, 0, 1, 1)
            .Arc(LF, .3f, .8f, 0, .12f, .05f)
            .Arc(RF, .45f, 1, 0, .12f, .05f)
            .Body(0, .2f, .8f, 1)
            .Build(),
        // Exits: every limb lets go, staggered slightly, and the body weight goes with them.
        new TransitionAction.Builder(TransitionKind.TopExit, 1f)
            .Weight(LH, 0, 1, .2f, 0) // all let go almost at once - heavy body.
            .Weight(RH, .02f, 1, .22f, 0)
            .Weight(LF, .04f, 1, .24f, 0)
            .Weight(RF, .06f, 1, .26f, 0)
            .Body(0, 1, .3f, 0)
            .Build(),
        new TransitionAction.Builder(TransitionKind.SideExit, 1f)
            .Weight(LH, 0, 1, .2f, 0) // all let go almost at once - heavy body.
            .Weight(RH, .02f, 1, .22f, 0)
            .Weight(LF, .04f, 1, .24f, 0)
            .Weight(RF, .06f, 1, .26f, 0)
            .Body(0, 1, .3f, 0)
            .Build(),
        new TransitionAction.Builder(TransitionKind.BottomStepOff, 1f)
            .Weight(LH, 0, 1, .2f, 0) // all let go almost at once - heavy body.
            .Weight(RH, .02f, 1, .22f, 0)
            .Weight(LF, .04f, 1, .24f, 0)
            .Weight(RF, .06f, 1, .26f, 0)
            .Body(0, 1, .3f, 0)
            .Build(),
        // Top entry: feet first, then hands, take the ladder in the second half of the action.
        new TransitionAction.Builder(TransitionKind.TopEntry, 1f)
            .Weight(LF, .5f, 0, .9f, 1).Weight(RF, .52f, 0, .92f, 1)
            .Weight(LH, .54f, 0, .94f, 1).Weight(RH, .56f, 0, .96f, 1)
            .Body(0, 0, .5f, 0, 1, 1)
            .Build(),
    ];
}
