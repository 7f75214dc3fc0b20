using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Tests.Jobs;

public sealed class CellarDoorTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("cb-cellar-").FullName;
    static void Log(string s) => File.AppendAllText("/tmp/scratch/cellar.txt", s + "\n");
    public void Dispose() { World.Quit(); Directory.Delete(_root, true); }

    [Theory]
    [InlineData(true, -1)]
    [InlineData(false, -1)]
    [InlineData(true, 1)]
    [InlineData(true, 0)]
    public void Scratch(bool open, int snap)
    {
        Log("---- open " + open + " snap " + snap);
        var log = new System.Collections.Generic.List<string>();
        BepInEx.Logging.ManualLogSource.LineWritten += log.Add;
        World.Build(_root);
        World.Load<Plugin>();
        float g = World.Ground;
        GameObject placed = UnityEngine.Object.Instantiate(World.Scene.GetPrefab("tcc_cellardoor_wood"), new Vector3(0f, g + 2f, 3f), Quaternion.identity);
        foreach (var (x, z) in new[] { (0f, 1f), (0f, 5f), (-2f, 3f), (2f, 3f), (-2f, 1f), (2f, 1f), (-2f, 5f), (2f, 5f) })
            UnityEngine.Object.Instantiate(World.Scene.GetPrefab("wood_floor"), new Vector3(x, g + 2f, z), Quaternion.identity);
        World.Step(2);
        Player p = World.Player;
        p.transform.position = new Vector3(0f, g + 2f, 0.6f);
        World.Step(5);
        var ladder = World.Scene.GetPrefab("tcc_ladder_wood");
        for (int i = 0; i < ladder.transform.childCount; i++) if (ladder.transform.GetChild(i).gameObject.tag == "snappoint") Log("snap " + ladder.transform.GetChild(i).name + " " + ladder.transform.GetChild(i).localPosition);
        Input.Equip(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData);
        Input.SelectPiece("tcc_ladder_wood");
        Input.SelectSnapPoint(snap);
        Input.Aim(new Vector3(0.3f, g + 2.2f, 2.1f));
        World.Step(2);
        Log("ghost " + Screen.Ghost?.transform.position + " valid " + Screen.GhostShownValid + " hover " + Screen.Hovered?.name);
        Input.Press("Attack"); World.Step(2);
        Input.SetBuildMode(false);
        Input.Equip(null);
        World.Step(2);
        if (open) { Input.Press("Use"); World.Step(60); }
        Log("leaves " + placed.transform.Find("slope/hinge_left").localRotation.eulerAngles + " state " + placed.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state));
        p.transform.position = new Vector3(0f, g, 2.8f);
        World.Step(5);
        Input.Aim(new Vector3(0f, g + 1.6f, 2.2f)); World.Step(2);
        Log("hover " + Screen.Hovered?.name + " " + Screen.Hovered?.GetComponentInParent<Hoverable>()?.GetHoverText());
        Input.Press("Use"); World.Step(20);
        Log("mounted " + p.transform.position);
        Input.Move(0f, 1f);
        for (int i = 0; i < 8; i++) { World.Step(10); Log("t " + p.transform.position); }
        foreach (var m in Screen.Messages) Log("msg " + m.Text);
        foreach (var l in log.Where(l => !l.Contains("egistered"))) Log(l);
        foreach (var e in Frames.Errors) Log(e.ToString());
    }
}
