using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Tests.Jobs;

/// <summary>J14: earth blocks over the sloping border of a dug hole, and the hammer taking one away for nothing.</summary>
public sealed class EarthFillTests : WorldTest
{
    /// <summary>The earth blocks standing around the origin, by the cell their base covers.</summary>
    static Dictionary<(int X, int Z), GameObject> Blocks()
    {
        var hits = new Collider[256];
        int count = Physics.OverlapBoxNonAlloc(new Vector3(3f, World.Ground, 3f), new Vector3(8f, 5f, 8f), hits, Quaternion.identity,
            LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore);
        return hits.Take(count).Select(hit => hit.GetComponentInParent<ZNetView>().gameObject).Where(go => go.name.StartsWith("tcc_earth_fill")).Distinct()
            .ToDictionary(go => ((int)MathF.Floor(go.transform.position.x), (int)MathF.Floor(go.transform.position.z)));
    }

    [Fact]
    public void J14_BorderHoldsEarthUpToTheGroundAndTheHammerRemovesABlockForNothing()
    {
        ShovelWorld.Start(_root);
        ShovelWorld.AimAt(3, 3);
        ShovelWorld.Press("Attack");

        // The 2 m hole spans vertices 2 to 4; its sloping border is the ring of cells 1 to 4 around cells 2 and 3.
        Dictionary<(int X, int Z), GameObject> blocks = Blocks();
        var ring = from x in Enumerable.Range(1, 4) from z in Enumerable.Range(1, 4) where x is 1 or 4 || z is 1 or 4 select (x, z);
        Assert.Equal(ring.OrderBy(c => c), blocks.Keys.OrderBy(c => c));
        foreach (var ((x, z), block) in blocks)
        {
            float beside = new[] { (x, z), (x + 1, z), (x, z + 1), (x + 1, z + 1) }.Max(corner => ShovelWorld.Height(corner.Item1, corner.Item2));
            Assert.Equal(48f, block.transform.position.y, 2);
            Assert.Equal(beside, block.transform.position.y + block.transform.localScale.y, 2);
        }

        Input.Equip(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone());
        Input.SelectPiece("woodwall");
        Input.Aim(new Vector3(1.5f, World.Ground, 2.5f));
        World.Step();
        int objects = ZNetScene.instance.NrOfInstances();
        Input.Press("SecondaryAttack");
        World.Step();

        Assert.DoesNotContain((1, 2), Blocks().Keys);
        Assert.Equal(11, Blocks().Count);
        // One networked object fewer: the block went and no refund was dropped.
        Assert.Equal(objects - 1, ZNetScene.instance.NrOfInstances());
    }

    [Fact]
    public void J14_EarthFillOffPlacesNoBlocks()
    {
        ShovelWorld.Start(_root);
        World.Quit();
        SwitchOff("Excavation", "EarthFill");
        ShovelWorld.Start(_root);
        ShovelWorld.AimAt(3, 3);

        ShovelWorld.Press("Attack");

        ShovelWorld.AssertHeights(48f, 2, 2, 4, 4);
        Assert.Empty(Blocks());
    }
}
