using System;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using System.Threading.Tasks;
using System.Linq;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Models;
using System.Collections.Generic;

/// <summary>
/// Serializable struct to send required data across the network between host and client
/// </summary>
public struct NetCCMapAction : INetAction
{
	public string cmd;
	public int rng;
	public string choice;
	public List<ulong> play;
	public string viewer;

	public NetCCMapAction()
	{
		cmd = null;
		rng = 0;
		choice = null;
		viewer = null;
		play = new List<ulong>();
	}
	
	/// <summary>
    /// Handles writing of object to byte stream
    /// </summary>
    /// <param name="writer"></param>
    public void Serialize(PacketWriter writer)
    {
        // Same wire layout as NetCCGameAction. Writer and reader must change together, or the
        // remaining fields are read out of place.
        writer.WriteString(cmd);
        writer.WriteInt(rng, 32);
        writer.WriteString(choice);
        writer.WriteString(viewer);
        writer.WriteInt(play.Count, 32);
        foreach (var p in play)
        {
        	writer.WriteULong(p, 64);
        }
    }

    /// <summary>
    /// Handles reading of object from byte stream
    /// </summary>
    /// <param name="reader"></param>
    public void Deserialize(PacketReader reader)
    {
    	// Reset before reading so a reused instance holds only this packet's player ids.
    	play.Clear();
        cmd = reader.ReadString();
        rng = reader.ReadInt(32);
        choice = reader.ReadString();
        viewer = reader.ReadString();
        int c = reader.ReadInt(32);
        for (int i = 0; i < c; i++)
        {
        	play.Add(reader.ReadULong(64));
        }
    }
    
    /// <summary>
    /// Creates a CCMapAction from the data of this object
    /// </summary>
    /// <param name="player">Reciever of action</param>
    /// <returns>CCMapAction</returns>
    public GameAction ToGameAction(Player player)
    {
        return new CCMapAction(player, cmd, rng, choice, play, viewer);
    }
}

/// <summary>
/// Represents a custom map action that, when the action is played, also plays the passed in command.
/// </summary>
public class CCMapAction : GameAction
{
	public override ulong OwnerId => Player.NetId;

    /// <summary>
    /// MapOpen type ties the action to map-open timing, unlike NetCCGameAction's NonCombat.
    /// </summary>
    public override GameActionType ActionType => GameActionType.MapOpen;

    public Player Player { get; private set; }
    public string choice { get; private set; }
    public string Cmd { get; private set; }
    public int rng { get; private set; }
    public string viewer { get; private set; }
    public List<ulong> play = new();

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="player">Reciever of action</param>
    /// <param name="cmd">Command to be ran on host</param>
    /// <param name="_rng">Value used when determining pseudorandom action results</param>
    /// <param name="cho">String choice to be used as base for some pseudorandom action results</param>
    /// <param name="_play">List of players needed to resolve some of the command results</param>
    /// <param name="view">The user who initiated the command</param>
	public CCMapAction(Player player, string cmd, int _rng, string cho, List<ulong> _play, string view)
    {
    	Player = player;
    	Cmd = cmd;
    	rng = _rng;
    	choice = cho;
    	play = _play;
    	viewer = view;
    }

    /// <summary>
    /// Tells the CCController to manage command once GameAction is recieved
    /// </summary>
    protected override Task ExecuteAction()
    {
        // Runs the same controller path as CCGameAction but does not set CCController.host first.
        return PriroTia.CCController.instance.ExecuteCommand(Cmd, -1, rng, choice, play, viewer);
    }

    /// <summary>
    /// The play list is shared with the network struct, not copied.
    /// </summary>
    public override INetAction ToNetAction() => new NetCCMapAction { cmd = Cmd, rng = rng, choice = choice, viewer = viewer, play = play};
}
