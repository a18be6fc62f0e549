/*
 * Checks that the two network actions keep their fields through a packet, and that the
 * controller's check and run paths act directly on a player without the TCP link.
 */
using System.Collections.Generic;
using System.Linq;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using Xunit;

namespace PriroTia.Tests;

public class CoreTests
{
    [Theory]
    [InlineData(2)]
    [InlineData(0)]
    public void NetActionsCarryEveryFieldThroughThePacket(int count)
    {
        var player = Stage.Fight();
        // Ids such as 1 << 40 need more than 32 bits, so a narrowed write would show; count 0
        // covers an empty list.
        var ids = Enumerable.Range(1, count).Select(i => (ulong)i << 40).ToList();
        var writer = new PacketWriter();
        new NetCCGameAction { cmd = "goldup_10", rng = -5, choice = "STRIKE", play = ids, viewer = "sam" }.Serialize(writer);
        new NetCCMapAction { cmd = "movemap", rng = 9, choice = null, play = ids, viewer = "ann" }.Serialize(writer);

        // Both actions share one packet and must be read back in the order written.
        var reader = new PacketReader(writer.ToArray());
        var game = new NetCCGameAction();
        game.Deserialize(reader);
        var map = new NetCCMapAction();
        map.Deserialize(reader);

        var action = (CCGameAction)game.ToGameAction(player);
        Assert.Equal(("goldup_10", -5, "STRIKE", "sam"), (action.Cmd, action.rng, action.choice, action.viewer));
        Assert.Equal(ids, action.play);
        var mapAction = (CCMapAction)map.ToGameAction(player);
        // A null choice has to come back as null.
        Assert.Equal(("movemap", 9, null, "ann"), (mapAction.Cmd, mapAction.rng, mapAction.choice, mapAction.viewer));
        Assert.Equal(ids, mapAction.play);
    }

    [Fact]
    public void ExecuteCommandRunsChecksAndRefusesCodes()
    {
        var player = Stage.Fight();
        // A refused check leaves gold at its starting 99, while the real run adds 10.
        Assert.Equal(CCStatus.Retry, Stage.Check("golddown_100", player));
        Assert.Equal(99, player.Gold);

        Stage.Run("goldup_10", player);
        Assert.Equal(109, player.Gold);
        Assert.Equal(CCStatus.Failure, Stage.Check("nosuch_5", player));
    }
}
