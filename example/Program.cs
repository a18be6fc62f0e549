// The game's part, played on the stand-in for the game (stubs/Sts2): builds a run, loads the mod as
// the game does, runs frames and takes the player's typed moves. It has no game logic of its own.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.AutoSlay.Helpers;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Runs;

public static class Program
{
    /// <summary>
    /// The word list Move understands. It is printed at start and again for any unknown word.
    /// </summary>
    private const string Help = "moves: state | play N | end | leave | map | path N | help | quit";

    /// <summary>
    /// Filled by the reader thread and drained only on the main loop, so every game call runs on
    /// one thread.
    /// </summary>
    private static readonly ConcurrentQueue<string> moves = new();
    private static RunState run;
    private static Player player;
    /// <summary>
    /// The lines last printed; ShowChanges compares each new summary against them.
    /// </summary>
    private static List<string> shown = new();

    public static void Main()
    {
        // Builds the node chain Root, then Game, then RootSceneContainer, then an NRun named Run.
        // Later code reaches the map screen through NRun.Instance.
        var game = new Node { Name = "Game" };
        var container = new Node { Name = "RootSceneContainer" };
        var tree = (SceneTree)Engine.GetMainLoop();
        tree.Root.AddChild(game);
        game.AddChild(container);
        container.AddChild(new NRun { Name = "Run" });

        player = new Player(1, new Adventurer());
        run = new RunState([player], new ActMap([MapPointType.Monster], [MapPointType.Monster, MapPointType.Treasure, MapPointType.Shop],
            [MapPointType.RestSite, MapPointType.Monster], [MapPointType.Boss]), 1);
        RunManager.Instance.Launch(run);
        // Blocks until entering the first map point has finished. The mod is then loaded into a
        // run that already stands in its first room.
        RunManager.Instance.EnterMapPoint(run.Map.Points[0]).GetAwaiter().GetResult();
        LoadMod("PriroTia");

        Console.WriteLine(Help);
        Show();
        // A background thread, so a ReadLine still waiting does not keep the process alive after
        // Main returns.
        new Thread(ReadMoves) { IsBackground = true }.Start();
        // Each pass runs all queued moves, printing changes after each one. It then advances one
        // 0.05 s frame, prints what that frame changed, and sleeps 50 ms.
        while (true)
        {
            while (moves.TryDequeue(out string move))
            {
                // Only "quit" makes Move return false; returning from Main then ends the program.
                if (!Move(move.Split(' ', StringSplitOptions.RemoveEmptyEntries))) return;
                ShowChanges();
            }
            tree.RunFrame(0.05);
            ShowChanges();
            Thread.Sleep(50);
        }
    }

    // As the game does: the static method that the [ModInitializer] of a class in the mod names.
    private static void LoadMod(string name)
    {
        // Every type in the named assembly is searched. A type carrying the attribute has its
        // named static method, public or not, called with no arguments.
        foreach (Type type in Assembly.Load(name).GetTypes())
        {
            var initializer = type.GetCustomAttribute<ModInitializerAttribute>();
            if (initializer == null) continue;
            type.GetMethod(initializer.InitializerMethod, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
        }
    }

    private static void ReadMoves()
    {
        string line;
        while ((line = Console.ReadLine()) != null) moves.Enqueue(line);
        // End of input becomes a "quit", so a closed stdin ends the main loop.
        moves.Enqueue("quit");
    }

    // Returns false to quit.
    private static bool Move(string[] words)
    {
        // A blank line does nothing and keeps the loop going.
        if (words.Length == 0) return true;
        // The second word as a number. Missing or non-numeric text gives 0, which Play and
        // TakePath reject as below 1: "play 2" gives 2, "play x" gives 0.
        int n = words.Length > 1 && int.TryParse(words[1], out int number) ? number : 0;
        // Any exception from a move is printed as "<word> failed: <message>", and the loop goes
        // on.
        try
        {
            switch (words[0])
            {
                case "state":
                    Show();
                    break;
                case "play":
                    Play(n);
                    break;
                case "end":
                    // GetResult blocks until the end-turn command completes, before the changes
                    // are printed.
                    if (!CombatManager.Instance.IsInProgress) Console.WriteLine("no fight is on");
                    else PlayerCmd.EndTurn(player, false).GetAwaiter().GetResult();
                    break;
                case "leave":
                    // In a fight this ends the fight. Otherwise it opens the map when the map is
                    // closed.
                    if (CombatManager.Instance.IsInProgress) CombatManager.Instance.EndCombat();
                    else if (!NRun.Instance.GlobalUi.MapScreen.IsOpen) NRun.Instance.GlobalUi.MapScreen.Open();
                    else Console.WriteLine("already on the map");
                    break;
                case "map":
                    ShowMap();
                    break;
                case "path":
                    TakePath(n);
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(words[0] + " failed: " + e.Message);
        }
        return true;
    }

    private static void Play(int n)
    {
        IReadOnlyList<CardModel> hand = PileType.Hand.GetPile(player).Cards;
        // n is 1-based, matching the numbers that the "hand" line prints.
        if (!CombatManager.Instance.IsInProgress || n < 1 || n > hand.Count)
        {
            Console.WriteLine("no such card in hand");
            return;
        }
        CardModel card = hand[n - 1];
        // The first enemy, or null when none is left, is the target for every played card.
        Creature target = CombatManager.Instance.DebugOnlyGetState().Enemies.FirstOrDefault();
        if (!card.TryManualPlay(target)) Console.WriteLine(card.Title + " can't be played now (refused)");
    }

    /// <summary>
    /// Enabled map point nodes under the map screen, in the order they are found. "map" numbers
    /// them from 1 and "path N" indexes this same list.
    /// </summary>
    private static List<NMapPoint> Reachable()
        => UiHelper.FindAll<NMapPoint>(NRun.Instance.GlobalUi.MapScreen).Where(p => p.IsEnabled).ToList();

    private static void ShowMap()
    {
        // Rows are printed from the highest row number down.
        foreach (var row in run.Map.Points.GroupBy(p => p.coord.row).Reverse())
            Console.WriteLine("  row " + row.Key + ": " + string.Join(", ", row.Select(p => p.PointType)));
        List<NMapPoint> points = Reachable();
        if (points.Count == 0) Console.WriteLine("  the map is not open: leave the room first");
        else Console.WriteLine("  paths: " + string.Join("  ", points.Select((p, i) => (i + 1) + " " + p.Point.PointType)));
    }

    private static void TakePath(int n)
    {
        List<NMapPoint> points = Reachable();
        if (n < 1 || n > points.Count)
        {
            Console.WriteLine("no such path; see map");
            return;
        }
        UiHelper.Click(points[n - 1]).GetAwaiter().GetResult();
    }

    // One "key: value" line for each thing shown; ShowChanges prints the lines that differ.
    private static List<string> Summary()
    {
        Creature me = player.Creature;
        var lines = new List<string>
        {
            "HP: " + me.CurrentHp + "/" + me.MaxHp,
            "block: " + me.Block,
            "gold: " + player.Gold,
            "powers: " + Powers(me),
            "potions: " + List(player.PotionSlots.Select(p => p == null ? "(empty)" : Name(p.Id.Entry))),
            "relics: " + List(player.Relics.Select(r => Name(r.Id.Entry)))
        };
        // Null before any map point is visited. `here` then stays null, "at" shows "start" and
        // "next" lists the row 0 points.
        MapCoord? at = run.VisitedMapCoords.Count > 0 ? run.VisitedMapCoords[^1] : null;
        MapPoint here = run.Map.Points.FirstOrDefault(p => p.coord == at);
        // Fight is tested first, then the open map; anything else counts as being in a room.
        string where = CombatManager.Instance.IsInProgress ? "fight" : NRun.Instance.GlobalUi.MapScreen.IsOpen ? "map" : "room";
        lines.Add("at: " + (here == null ? "start" : "row " + here.coord.row + " " + here.PointType) + " (" + where + ")");
        lines.Add("next: " + List((here?.Children ?? run.Map.Points.Where(p => p.coord.row == 0)).Select(p => p.PointType.ToString())));
        // Outside a fight the summary stops here, so the combat lines later show up as "gone".
        if (!CombatManager.Instance.IsInProgress) return lines;

        PlayerCombatState combat = player.PlayerCombatState;
        lines.Add("energy: " + combat.Energy + "/" + combat.MaxEnergy);
        lines.Add("stars: " + combat.Stars);
        lines.Add("orbs: " + List(combat.OrbQueue.Orbs.Select(o => Name(o.Id.Entry))) + " (" + combat.OrbQueue.Capacity + " slots)");
        lines.Add("hand: " + List(PileType.Hand.GetPile(player).Cards.Select((c, i) => (i + 1) + " " + c.Title)));
        // One counter is shared by enemies and allies, so the numbers run on across both sides.
        int n = 0;
        foreach (Creature c in CombatManager.Instance.DebugOnlyGetState().Creatures.Where(c => c.Player == null))
            lines.Add((c.Side == CombatSide.Enemy ? "enemy " : "ally ") + ++n + " " + Name(c.Name) + ": HP " + c.CurrentHp + "/" + c.MaxHp
                + ", block " + c.Block + ", powers " + Powers(c));
        return lines;
    }

    private static string Powers(Creature c) => List(c.Powers.Select(p => Name(p.Id.Entry) + " " + p.Amount));

    /// <summary>
    /// An empty list shows as "-" rather than an empty string.
    /// </summary>
    private static string List(IEnumerable<string> items) => items.Any() ? string.Join(", ", items) : "-";

    // BOWLBUG_ROCK is "Bowlbug Rock".
    private static string Name(string entry) => string.Join(" ", entry.Split('_').Select(w => w[0] + w.Substring(1).ToLowerInvariant()));

    private static void Show()
    {
        // The full print also resets the baseline, so the next ShowChanges only reports what came
        // after it.
        shown = Summary();
        shown.ForEach(l => Console.WriteLine("  " + l));
    }

    private static void ShowChanges()
    {
        List<string> now = Summary();
        // A line counts as unchanged only if the same exact text was shown before.
        var changed = now.Where(l => !shown.Contains(l)).ToList();
        var keys = now.Select(l => l.Split(':')[0]).ToHashSet();
        // The key is the text before the first colon, for example "enemy 1 Bowlbug Rock". When a
        // fight ends, the shown "energy: 3/3" line has no key in the new summary and is reported
        // as "energy: gone".
        changed.AddRange(shown.Where(l => !keys.Contains(l.Split(':')[0])).Select(l => l.Split(':')[0] + ": gone"));
        shown = now;
        if (changed.Count == 0) return;
        Console.WriteLine("changed:");
        changed.ForEach(l => Console.WriteLine("  " + l));
    }
}
