// The host's part, and no more: builds the stand-in world, loads the plugin as BepInEx does,
// raises Jotunn's start events, puts the Iron Shovel (when enabled) in the hand of the player, who
// looks at the ground ahead, steps frames, hands each line of standard input to the game's
// console (a frame after each), and at end of input quits (the plugin's OnDestroy runs).
using RenroNor.ConcernedLadders;
using StandIn;

World.Build();
World.Load<Plugin>();
// The player holds the Iron Shovel when the mod adds it, so `cl_excavate plan` has an aimed outline to tell.
UnityEngine.GameObject shovel = World.ObjectDB.GetItemPrefab("tcc_iron_shovel");
if (shovel != null) Input.Equip(shovel.GetComponent<ItemDrop>().m_itemData.Clone());
World.Step(50);
for (string line = System.Console.In.ReadLine(); line != null; line = System.Console.In.ReadLine())
{
    Input.Command(line);
    World.Step();
}
World.Quit();
return 0;
