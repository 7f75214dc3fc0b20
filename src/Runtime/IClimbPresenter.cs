/*
 * Presents climbs for players: installed with an id, given frames and end reasons, updated with
 * elapsed time, and disposable.
 */
using System;

namespace RenroNor.ConcernedLadders.Runtime;

internal interface IClimbPresenter : IDisposable
{
    bool Install(string harmonyId);
    void Publish(Player player, in Domain.ClimbPresentationFrame frame);
    void End(Player player, Domain.ClimbEnd reason);
    void Update(float deltaTime);
}
