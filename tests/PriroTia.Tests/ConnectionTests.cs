/*
 * Drives the mod end to end over its TCP link, with this class acting as the app the mod connects
 * to. One static stream is opened by listening on the controller's port and waiting for the mod,
 * loaded through Stage, to connect. Each test starts a fight and sends effect requests as
 * zero-terminated JSON. It then pumps engine frames until the matching answer arrives and checks
 * where the effect went: a card in hand during a fight, an immediate change outside one, or a
 * change to the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Runs;
using Xunit;

namespace PriroTia.Tests;

// The tests play the CC app: the mod connects to this listener within a few seconds of its start.
public class ConnectionTests
{
    /// <summary>
    /// Set by the static initializer, so every test shares this one connection and the id counter
    /// below.
    /// </summary>
    private static readonly NetworkStream app = Connect();
    private static int lastId;

    private static NetworkStream Connect()
    {
        var listener = new TcpListener(IPAddress.Loopback, CCController.ccport);
        listener.Start();
        // Reading Stage.Controller runs Stage's static constructor, which loads the mod; the
        // listener is already started, so AcceptTcpClient can take the mod's connection.
        _ = Stage.Controller;
        return listener.AcceptTcpClient().GetStream();
    }

    // Sends a request and runs frames until its answer comes back; gives the answer's status.
    private static int Request(string code)
    {
        int id = ++lastId;
        // A single 0 byte after the JSON marks the end of the message, and answers end the same
        // way.
        app.Write([.. JsonSerializer.SerializeToUtf8Bytes(new { id, code, viewer = "sam", type = 1 }), 0]);
        var answer = new List<byte>();
        // Each pass runs a 0.05-second engine frame, since answers only come while frames advance,
        // then sleeps 10 ms; after 10 seconds without bytes it throws.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; Thread.Sleep(10))
        {
            ((SceneTree)Engine.GetMainLoop()).RunFrame(0.05);
            // Stops at the 0 terminator, which is consumed but not stored.
            for (int b; app.DataAvailable && (b = app.ReadByte()) != 0;) answer.Add((byte)b);
            if (answer.Count == 0) continue;
            var json = JsonDocument.Parse(answer.ToArray()).RootElement;
            Assert.Equal(id, json.GetProperty("id").GetInt32());
            return json.GetProperty("status").GetInt32();
        }
        throw new TimeoutException("no answer to " + code);
    }

    [Fact]
    public async Task InAFightTheEffectComesAsACardThatBlocksOtherPlaysAndAutoPlays()
    {
        var player = Stage.Fight();
        // Gold starts at 99 and stays there until the card is played, so the 10 only shows after
        // the turn ends: 109.
        Assert.Equal(0, Request("goldup_10"));
        var hand = PileType.Hand.GetPile(player);
        var card = Assert.Single(hand.Cards.OfType<CCCard>());
        Assert.Equal("Gain 10 Gold", card.Title);
        // While the effect card waits in hand, other cards refuse to be played.
        Assert.False(hand.Cards.First(c => c != card).TryManualPlay(CombatManager.Instance.DebugOnlyGetState().Enemies.First()));

        await PlayerCmd.EndTurn(player, false);
        Assert.Equal(109, player.Gold);
        Assert.Contains(card, PileType.Exhaust.GetPile(player).Cards);
    }

    [Fact]
    public void EffectsThatCannotLandAnswerRetryOrFailure()
    {
        var player = Stage.Fight();
        // 99 gold cannot drop by 100, so this answers 3, matching the test name's retry, while an
        // unknown code answers 1.
        Assert.Equal(3, Request("golddown_100"));
        Assert.Equal(1, Request("nosuch"));
        Assert.DoesNotContain(PileType.Hand.GetPile(player).Cards, c => c is CCCard);
    }

    [Fact]
    public void OutsideAFightTheEffectComesAsAnAction()
    {
        var player = Stage.Fight();
        CombatManager.Instance.EndCombat();
        // With no combat the gold lands at once, 99 + 25 = 124, while the energy change answers 3.
        Assert.Equal(0, Request("goldup_25"));
        Assert.Equal(124, player.Gold);
        Assert.Equal(3, Request("energyup"));
    }

    [Fact]
    public async Task MultiAndEveryChooseTheirPlayers()
    {
        Stage.Fight();
        Assert.Equal(3, Request("multigoldup_10"));

        var local = Stage.Fight(2);
        var other = RunManager.Instance.DebugOnlyGetState().Players[1];
        var hand = PileType.Hand.GetPile(local);
        Assert.Equal(0, Request("everygoldup_10"));
        // The every card, played by hand with no target, gives both players 10.
        Assert.True(hand.Cards.OfType<CCCard>().Single().TryManualPlay(null));
        Assert.Equal((109, 109), (local.Gold, other.Gold));

        Assert.Equal(0, Request("multigoldup_10"));
        await PlayerCmd.EndTurn(local, false);
        // The multi effect reached only the other player: 109 + 10 = 119.
        Assert.Equal((109, 119), (local.Gold, other.Gold));
    }

    [Fact]
    public async Task MapEffectsChangeTheNextPointsAndMoveOnceTheMapOpens()
    {
        var player = Stage.Fight();
        Assert.Equal(0, Request("chestmap"));
        Assert.Equal(0, Request("movemap"));
        await PlayerCmd.EndTurn(player, false);
        CombatManager.Instance.EndCombat();
        ((SceneTree)Engine.GetMainLoop()).RunFrame(0.05);

        var run = RunManager.Instance.DebugOnlyGetState();
        var children = run.Map.Points[0].Children;
        // Every non-boss child of the first point became a treasure, and the run moved once, to
        // one of those children.
        Assert.All(children.Where(p => p.PointType != MapPointType.Boss), p => Assert.Equal(MapPointType.Treasure, p.PointType));
        Assert.Equal(2, run.VisitedMapCoords.Count);
        Assert.Contains(children, p => p.coord == run.VisitedMapCoords[1]);
    }
}
