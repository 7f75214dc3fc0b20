// The host's part, and no more: builds the stand-in world, loads the plugin as BepInEx does,
// raises Jotunn's start events, steps frames, hands each line of standard input to the game's
// console (a frame after each), and at end of input quits (the plugin's OnDestroy runs).
using RenroNor.ConcernedLadders;
using StandIn;

World.Build();
World.Load<Plugin>();
World.Step(50);
for (string line = System.Console.In.ReadLine(); line != null; line = System.Console.In.ReadLine())
{
    Input.Command(line);
    World.Step();
}
World.Quit();
return 0;
