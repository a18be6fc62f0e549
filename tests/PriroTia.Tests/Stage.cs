using System.Linq;
using Godot;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Runs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriroTia.Tests;

// The game's part for the tests: the run node, the mod loaded once, and a new run for each test.
public static class Stage
{
    static Stage()
    {
        var game = new Node { Name = "Game" };
        var container = new Node { Name = "RootSceneContainer" };
        ((SceneTree)Engine.GetMainLoop()).Root.AddChild(game);
        game.AddChild(container);
        container.AddChild(new NRun { Name = "Run" });
        PriroTiaMod.Initialize();
    }

    public static CCController Controller => CCController.instance;

    // A new run of the given number of players, the first one local, in a fight with two monsters.
    public static Player Fight(int players = 1)
    {
        var run = new RunState(Enumerable.Range(1, players).Select(i => new Player((ulong)i, new Adventurer())),
            new ActMap([MapPointType.Monster], [MapPointType.Monster, MapPointType.Shop, MapPointType.Boss], [MapPointType.Boss]), 1);
        RunManager.Instance.Launch(run);
        RunManager.Instance.EnterMapPoint(run.Map.Points[0]).Wait();
        Controller.spawned.Clear();
        Controller.automove = Controller.addchest = Controller.addshop = Controller.addelite = Controller.addrest = Controller.addevent = false;
        return run.Players[0];
    }

    // Runs the effect for real, as a played card does.
    public static void Run(string code, params Player[] players)
        => Controller.ExecuteCommand(code, -1, 1, null, players.Select(p => p.NetId).ToList(), "sam").Wait();

    // Checks the effect as a request does and gives the recorded outcome.
    public static CCStatus Check(string code, Player player)
    {
        Controller.results.Clear();
        Controller.ExecuteCommand(code, 7, 1, null, [player.NetId], "sam").Wait();
        return Controller.results[7];
    }
}
