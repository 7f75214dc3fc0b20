/*
 * Checks how ladder sections join into one climbable run. Each helper section is a 2 m ladder
 * measured between two points on one vertical line. The tests hand lists of sections to
 * LadderRules.TryBuildRun with a starting id, then read which ids joined the run and the run's
 * bottom, top and height.
 */
using System.Collections.Generic;
using RenroNor.ConcernedLadders.Domain;
using RenroNor.Ladders;

namespace RenroNor.ConcernedLadders.Tests.Domain;

public class LadderRunTests
{
    /// <summary>
    /// Builds a section 2 m tall at the given x and bottom, heading along +z; the test fails at
    /// once if the measurement is refused, so every sample handed on is valid.
    /// </summary>
    static LadderSample Section(int id, float x, float bottom)
    {
        Assert.True(LadderGeometry.TryMeasure(new ClimbPoint(x, bottom, 0f), new ClimbPoint(x, bottom + 2f, 0f),
            ClimbHeading.FromXz(0f, 1f), 0.6f, 0.3f, out var geometry));
        return new LadderSample(id, geometry);
    }

    // A second section on top joins within 3 cm; one set aside or lifted further stays out of the run.
    [Theory]
    [InlineData(0f, 0f, 2, 4f)]
    [InlineData(0.02f, 0.02f, 2, 4.02f)]
    [InlineData(0.1f, 0f, 1, 2f)]
    [InlineData(0f, 0.2f, 1, 2f)]
    public void StackedSectionsJoinOnlyWhenAligned(float shift, float gap, int sections, float top)
    {
        // Section 1 spans 0 to 2 m and section 2 is moved by shift and lifted by gap. With a 2 cm
        // shift and a 2 cm gap they still join, and the top is 2 + 2.02 = 4.02 m. A 10 cm shift or
        // a 20 cm gap leaves section 1 alone with its 2 m top.
        var samples = new List<LadderSample> { Section(1, 0f, 0f), Section(2, shift, 2f + gap) };

        Assert.True(LadderRules.TryBuildRun(samples, 1, out var ids, out var run));
        Assert.Equal(sections, ids.Count);
        Assert.Equal(1, ids[0]);
        Assert.True(run.IsClimbable);
        Assert.Equal(top, run.Top.Y, 3);
    }

    [Fact]
    public void ThreeSectionsFromTheMiddleBuildOneRunBottomUp()
    {
        var samples = new List<LadderSample> { Section(7, 0f, 2f), Section(3, 0f, 4f), Section(5, 0f, 0f) };

        Assert.True(LadderRules.TryBuildRun(samples, 7, out var ids, out var run));
        // Starting from id 7 in the middle, the ids still come out bottom to top (5 at 0 m, 7 at 2
        // m, 3 at 4 m), for 6 m.
        Assert.Equal(new[] { 5, 7, 3 }, ids);
        Assert.Equal(0f, run.Bottom.Y);
        Assert.Equal(6f, run.Height, 3);
    }

    [Fact]
    public void OverlappingTwinMakesTheRunAmbiguous()
    {
        // Section 2 starts at 1 m, inside section 1's 0 to 2 m, so the run is refused and the run
        // given back is not climbable.
        var samples = new List<LadderSample> { Section(1, 0f, 0f), Section(2, 0f, 1f) };

        Assert.False(LadderRules.TryBuildRun(samples, 1, out _, out var run));
        Assert.False(run.IsClimbable);
    }
}
