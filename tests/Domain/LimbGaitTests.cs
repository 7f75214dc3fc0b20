using RenroNor.ConcernedLadders.Domain.Animation;

namespace RenroNor.ConcernedLadders.Tests.Domain;

public class LimbGaitTests
{
    const float Pitch = 0.3f;
    const int LastRung = 10;

    // Climbing up past the top and back down: a planted limb is always on a rung, and no limb
    // ever leaves the ladder's rungs, even while the feet go beyond them.
    [Fact]
    public void PlantedLimbsStayOnTheLaddersRungs()
    {
        var gait = new LimbGait();
        Assert.True(gait.Bind(new GaitShape(), 0f, Pitch, 0, LastRung, 1.4f, 0f));
        bool swung = false;
        foreach (float step in new[] { 0.018f, -0.018f })
            for (int frame = 0; frame < 250; frame++)
            {
                float feet = step > 0 ? frame * step : 4.5f + frame * step;
                Assert.True(gait.Update(feet, 0.02f, false));
                for (int limb = LimbGait.LeftHand; limb <= LimbGait.RightFoot; limb++)
                {
                    var contact = gait.Contact(limb);
                    Assert.InRange(contact.Height, -0.001f, LastRung * Pitch + 0.001f);
                    swung |= contact.Swing > 0;
                    if (!contact.Planted) continue;
                    float rung = contact.Height / Pitch;
                    Assert.Equal(System.Math.Round(rung), rung, 3);
                }
            }
        Assert.True(swung);
    }
}
