using Godot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Runs;

namespace PriroTia;

/// <summary>
/// An effect request from the CC app.
/// </summary>
public class CCRequest
{
    public int id { get; set; }
    public string code { get; set; }
    public string viewer { get; set; }
}

public partial class CCController : Node2D
{
    /// <summary>
    /// The CC app listens on this machine; each message either way is one JSON object and a zero
    /// byte.
    /// </summary>
    public const string ccaddress = "127.0.0.1";
    public const int ccport = 58430;

    private readonly ConcurrentQueue<CCRequest> requests = new();
    private NetworkStream stream;

    public override void _Ready()
    {
        instance = this;
        new Thread(Listen) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Reader thread: queues every request for _Process, and connects again a few seconds after the
    /// CC app goes away or is not there yet.
    /// </summary>
    private void Listen()
    {
        while (true)
        {
            try
            {
                using TcpClient client = new TcpClient(ccaddress, ccport);
                stream = client.GetStream();
                GD.Print("[PriroTia] Connected to the CC app");
                List<byte> message = new List<byte>();
                int b;
                while ((b = stream.ReadByte()) != -1)
                {
                    if (b != 0)
                    {
                        message.Add((byte)b);
                        continue;
                    }
                    requests.Enqueue(JsonSerializer.Deserialize<CCRequest>(message.ToArray()));
                    message.Clear();
                }
            }
            catch (Exception) {}
            stream = null;
            Thread.Sleep(3000);
        }
    }

    private void Answer(int id, CCStatus status)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new { id, status = (int)status, message = "" });
        try
        {
            stream?.Write([.. json, 0]);
        }
        catch (Exception) {}
    }

    /// <summary>
    /// Runs the queued requests on the main thread, empties spawned outside a fight, and applies the
    /// pending map changes once the map screen is open.
    /// </summary>
    public override async void _Process(double delta)
    {
        if (!IsCombat(-1)) spawned.Clear();

        while (requests.TryDequeue(out CCRequest request))
        {
            try
            {
                await RunRequest(request);
            }
            catch (Exception e)
            {
                GD.Print("[PriroTia] " + request.code + " failed: " + e.Message);
                Answer(request.id, CCStatus.Failure);
            }
        }

        if (IsCombat(-1) || NRun.Instance?.GlobalUi.MapScreen.IsOpen != true) return;
        if (addchest) { addchest = false; await executechest(); }
        if (addshop) { addshop = false; await executeshop(); }
        if (addelite) { addelite = false; await executeelite(); }
        if (addrest) { addrest = false; await executerest(); }
        if (addevent) { addevent = false; await executeevent(); }
        if (automove) { automove = false; await executemove(); }
    }

    /// <summary>
    /// Checks the effect for its players and, when it can land, delivers it: as a CCCard in the local
    /// hand during a fight, else as a CCGameAction.
    /// </summary>
    private async Task RunRequest(CCRequest request)
    {
        string code = request.code;
        string stripped = code.Replace("multi", "").Replace("every", "");
        int rng = new Random().Next();
        rngover = rng;

        RunState runState = RunManager.Instance.DebugOnlyGetState();
        Player local = GetLocalPlayer();
        List<ulong> players = new List<ulong> { local.NetId };
        // "every" hits all players, "multi" one other player picked with the request's rng.
        if (code.StartsWith("every"))
        {
            players = runState.Players.Select(p => p.NetId).ToList();
        }
        else if (code.StartsWith("multi"))
        {
            List<Player> others = runState.Players.Where(p => p != local).ToList();
            if (others.Count == 0)
            {
                Answer(request.id, CCStatus.Retry);
                return;
            }
            players = new List<ulong> { others[randomize(others.Count)].NetId };
        }

        results.Remove(request.id);
        await ExecuteCommand(stripped, request.id, rng, null, players, request.viewer);
        CCStatus status = results.GetValueOrDefault(request.id, CCStatus.Failure);
        results.Remove(request.id);
        if (status != CCStatus.Success)
        {
            Answer(request.id, status);
            return;
        }

        if (IsCombat(request.id))
        {
            CCCard card = (CCCard)ModelDb.Card<CCCard>().ToMutable();
            card.effect = code;
            card.rng = rng;
            card.choice = null;
            card.viewer = request.viewer;
            card.players = players;
            await CardPileCmd.AddGeneratedCardToCombat(card, PileType.Hand, local);
        }
        else
        {
            RunManager.Instance.ActionQueueSynchronizer.RequestEnqueue(new CCGameAction(local, stripped, rng, null, players, request.viewer));
        }
        Answer(request.id, CCStatus.Success);
    }
}
