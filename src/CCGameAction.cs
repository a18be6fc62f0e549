using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using System.Linq;
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Models;
using System.Collections.Generic;
using Godot;
using PriroTia;

/// <summary>
/// Serializable struct to send required data across the network between host and client
/// </summary>
public struct NetCCGameAction : INetAction
{
	/// <summary>
	/// Field order here must match Serialize and Deserialize exactly, because the stream carries no
	/// field names.
	/// </summary>
	public string cmd;
	public int rng;
	public string choice;
	public List<ulong> play;
	public string viewer;

	public NetCCGameAction()
	{
		// Reference fields start null, and play starts as an empty list so Serialize never reads
		// Count on null.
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
        writer.WriteString(cmd);
        writer.WriteInt(rng, 32);
        writer.WriteString(choice);
        writer.WriteString(viewer);
        // The count is written before the entries so Deserialize knows how many 64-bit ids follow;
        // an empty list is sent as a count of 0.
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
    	// Cleared first so a reused instance does not keep ids from an earlier packet.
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
    /// Creates a CCGameAction from the data of this object
    /// </summary>
    /// <param name="player">Reciever of action</param>
    /// <returns>CCGameAction</returns>
    public GameAction ToGameAction(Player player)
    {
        // Shares the play list with the action rather than making a copy.
        return new CCGameAction(player, cmd, rng, choice, play, viewer);
    }
}

/// <summary>
/// Represents a custom game action that, when the action is played, also plays the passed in command.
/// </summary>
public class CCGameAction : GameAction
{
	/// <summary>
	/// Ownership follows the receiving player, and ExecuteAction records this id as the host.
	/// </summary>
	public override ulong OwnerId => Player.NetId;
    /// <summary>
    /// NonCombat type lets the action be queued outside a fight.
    /// </summary>
    public override GameActionType ActionType => GameActionType.NonCombat;
    // The player whose client will take the action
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
	public CCGameAction(Player player, string cmd, int _rng, string cho, List<ulong> _play, string view)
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
    	// Set before running the command, so ExecuteCommand sees the owner of this action as host.
    	CCController.host = OwnerId;
        return CCController.instance.ExecuteCommand(Cmd, -1, rng, choice, play, viewer);
    }

    /// <summary>
    /// Passes the same list reference to the network struct; changes to play after this call would
    /// show up in what is serialized.
    /// </summary>
    public override INetAction ToNetAction() => new NetCCGameAction { cmd = Cmd, rng = rng, choice = choice, play = play, viewer = viewer };
}
