/*
 * Returns 0 when the full set is occupied at HatchMotion.Angle(0f) but the movers are not;
 * otherwise it defers to HatchMotion.Settle with the full set.
 */
namespace RenroNor.ConcernedLadders.Domain.Doors
{
    internal static class CellarSettle
    {
        internal static float First<TAll, TMovers>(bool open, TAll all, TMovers movers)
            where TAll : IHatchOccupancy where TMovers : IHatchOccupancy
        {
            if (all.Occupied(HatchMotion.Angle(0f)) && !movers.Occupied(HatchMotion.Angle(0f))) return 0f;
            return HatchMotion.Settle(open, all);
        }
    }
}
