using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Runs;

namespace PriroTia;

/// <summary>
/// Outcome of a request's check, sent back to the CC app as the answer's status.
/// </summary>
public enum CCStatus
{
    Success = 0,
    Failure = 1,
    Retry = 3
}

public partial class CCController : Node2D
{
    public static CCController instance;

    /// <summary>
    /// Owner of the last CCGameAction that ran.
    /// </summary>
    public static ulong host;

    /// <summary>
    /// The rng, choice, target player and viewer of the command being run.
    /// </summary>
    public int rngover;
    public string choiceover;
    public ulong playover;
    public string viewover;

    /// <summary>
    /// Creatures the spawn effects added in this fight.
    /// </summary>
    public List<Creature> spawned = new();

    /// <summary>
    /// Map changes waiting for the map screen.
    /// </summary>
    public bool automove, addchest, addshop, addelite, addrest, addevent;

    /// <summary>
    /// Outcome of each request id's check; a Retry from any player wins over a Success.
    /// </summary>
    public Dictionary<int, CCStatus> results = new();

    public NetGameType nettype => RunManager.Instance.NetService.Type;

    public bool IsCombat(int id)
    {
        return CombatManager.Instance.IsInProgress;
    }

    public void Success(int id)
    {
        if (id != -1) results.TryAdd(id, CCStatus.Success);
    }

    public void Retry(int id)
    {
        if (id != -1) results[id] = CCStatus.Retry;
    }

    public void Failure(int id)
    {
        if (id != -1) results[id] = CCStatus.Failure;
    }

    public Player GetTargetPlayer(List<Player> players)
    {
        return players.FirstOrDefault(p => p.NetId == playover);
    }

    public Player GetLocalPlayer()
    {
        return LocalContext.GetMe(RunManager.Instance.DebugOnlyGetState());
    }

    /// <summary>
    /// An index below max from the command's rng, so every client picks the same.
    /// </summary>
    public int randomize(int max)
    {
        return new Random(rngover).Next(max);
    }

    public int TotalHealth(Creature creature)
    {
        return creature.CurrentHp + creature.Block;
    }

    /// <summary>
    /// Runs the effect method named by the code before its first "_" with the rest as arg, once for
    /// each player in players. A request id only checks; -1 runs the effect for real.
    /// </summary>
    public async Task ExecuteCommand(string cmd, int id, int rng, string choice, List<ulong> players, string viewer)
    {
        rngover = rng;
        choiceover = choice;
        viewover = viewer;

        int split = cmd.IndexOf('_');
        string name = split < 0 ? cmd : cmd.Substring(0, split);
        string arg = split < 0 ? "" : cmd.Substring(split + 1);

        MethodInfo method = GetType().GetMethod(name, new[] { typeof(int), typeof(string), typeof(bool) });
        if (method == null)
        {
            GD.Print("[PriroTia] No effect named " + name);
            Failure(id);
            return;
        }

        foreach (ulong player in players)
        {
            playover = player;
            await (Task)method.Invoke(this, new object[] { id, arg, id != -1 });
        }
    }
}
