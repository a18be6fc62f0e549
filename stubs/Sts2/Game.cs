// Stand-in for the game's run and fight: the run with its players, map and rngs, the fight with
// its creatures, the action queue (single player: an action runs on this machine at once), the
// packet format of net actions, hooks, card generation and the mod loader's attribute.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Multiplayer;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Monsters;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Multiplayer.Serialization;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.Combat
{
    public class CombatState
    {
        internal readonly List<Creature> creatures;

        internal CombatState(RunState runState)
        {
            RunState = runState;
            creatures = runState.Players.Select(p => p.Creature).ToList();
        }

        public RunState RunState { get; }

        public IEnumerable<Player> Players => RunState.Players;

        public IEnumerable<Creature> Creatures => creatures;

        public IEnumerable<Creature> Enemies => creatures.Where(c => c.Side == CombatSide.Enemy);

        // The players' creatures and their pets.
        public IEnumerable<Creature> Allies => creatures.Where(c => c.Side == CombatSide.Player);
    }

    public class CombatManager
    {
        private CombatState state;

        public static CombatManager Instance { get; } = new();

        public bool IsInProgress { get; private set; }

        // Outside a fight the state still holds the run's players.
        public CombatState DebugOnlyGetState() => state ??= new CombatState(RunManager.Instance.DebugOnlyGetState());

        // Each player's deck is copied into a shuffled draw pile, energy fills and five cards are drawn.
        public async Task StartCombat(IEnumerable<MonsterModel> monsters)
        {
            var runState = RunManager.Instance.DebugOnlyGetState();
            state = new CombatState(runState);
            foreach (var monster in monsters) await CreatureCmd.Add(monster.ToMutable(), state, CombatSide.Enemy, null);
            IsInProgress = true;
            NCombatRoom.Instance = new NCombatRoom();
            foreach (var player in runState.Players)
            {
                player.PlayerCombatState = new PlayerCombatState();
                player.PlayerCombatState.Energy = player.PlayerCombatState.MaxEnergy;
                foreach (var card in runState.Rng.Shuffle.Shuffle(player.Deck)) PileType.Draw.GetPile(player).Add(card.ToMutable());
                await CardPileCmd.Draw(new BlockingPlayerChoiceContext(), 5, player);
            }
        }

        public Task CheckWinCondition()
        {
            if (IsInProgress && !state.Enemies.Any()) EndCombat();
            return Task.CompletedTask;
        }

        // The fight is over: monsters and pets leave, block falls off and the map screen opens.
        public void EndCombat()
        {
            IsInProgress = false;
            state.creatures.RemoveAll(c => c.Player == null);
            state.creatures.ForEach(c => c.Block = 0);
            NCombatRoom.Instance = null;
            NRun.Instance?.GlobalUi.MapScreen.Open();
        }

        internal void Reset()
        {
            state = null;
            IsInProgress = false;
        }
    }
}

namespace MegaCrit.Sts2.Core.Runs
{
    public class UnlockState {}

    public enum CardMultiplayerConstraint
    {
        None
    }

    public class RunRngSet(int seed)
    {
        public Rng CombatCardGeneration { get; } = new(seed + 1);

        public Rng Shuffle { get; } = new(seed + 2);

        public Rng Encounters { get; } = new(seed + 3);
    }

    public class RunState
    {
        internal readonly List<MapCoord> visitedMapCoords = new();

        public RunState(IEnumerable<Player> players, ActMap map, int seed)
        {
            Players = players.ToList();
            foreach (var player in Players) player.RunState = this;
            Map = map;
            Rng = new RunRngSet(seed);
        }

        public IReadOnlyList<Player> Players { get; }

        public ActMap Map { get; }

        public int CurrentActIndex { get; set; }

        public RunRngSet Rng { get; }

        public CardMultiplayerConstraint CardMultiplayerConstraint => CardMultiplayerConstraint.None;

        public IReadOnlyList<MapCoord> VisitedMapCoords => visitedMapCoords;
    }

    public class RunManager
    {
        private RunState state;

        public static RunManager Instance { get; } = new();

        public NetService NetService { get; } = new();

        public ActionQueueSynchronizer ActionQueueSynchronizer { get; } = new();

        public RunState DebugOnlyGetState() => state;

        public void Launch(RunState runState)
        {
            state = runState;
            CombatManager.Instance.Reset();
        }

        // Travelling closes the map; a monster, elite or boss room starts a fight with two monsters.
        public Task EnterMapPoint(MapPoint point)
        {
            state.visitedMapCoords.Add(point.coord);
            NRun.Instance?.GlobalUi.MapScreen.Close();
            if (point.PointType is not (MapPointType.Monster or MapPointType.Elite or MapPointType.Boss)) return Task.CompletedTask;
            var monsters = ModelDb.Monsters.Where(m => m is not Osty).ToList();
            return CombatManager.Instance.StartCombat(Enumerable.Range(0, 2).Select(_ => monsters[state.Rng.Encounters.NextInt(monsters.Count)]).ToList());
        }
    }
}

namespace MegaCrit.Sts2.Core.Map
{
    public enum MapPointType
    {
        Unknown,
        Monster,
        Elite,
        Boss,
        Treasure,
        Shop,
        RestSite
    }

    public record struct MapCoord(int col, int row);

    public class MapPoint(MapCoord coord, MapPointType pointType)
    {
        public MapCoord coord = coord;

        public MapPointType PointType { get; set; } = pointType;

        public List<MapPoint> Children { get; } = new();
    }

    // Rows of points, each point leading to every point of the next row.
    public class ActMap
    {
        public ActMap(params MapPointType[][] rows)
        {
            Points = rows.SelectMany((row, r) => row.Select((type, c) => new MapPoint(new MapCoord(c, r), type))).ToList();
            foreach (var point in Points) point.Children.AddRange(Points.Where(p => p.coord.row == point.coord.row + 1));
        }

        public IReadOnlyList<MapPoint> Points { get; }
    }
}

namespace MegaCrit.Sts2.Core.Helpers
{
    public class Rng(int seed)
    {
        private readonly Random random = new(seed);

        public int NextInt(int max) => random.Next(max);

        internal List<T> Shuffle<T>(IEnumerable<T> items) => items.OrderBy(_ => random.Next()).ToList();
    }
}

namespace MegaCrit.Sts2.Core.Multiplayer.Game
{
    public enum NetGameType
    {
        Singleplayer,
        Host,
        Client
    }

    public class NetService
    {
        public NetGameType Type { get; set; } = NetGameType.Singleplayer;
    }

    public class ActionQueueSynchronizer
    {
        public void RequestEnqueue(GameAction action) => action.ExecuteAction().GetAwaiter().GetResult();
    }
}

namespace MegaCrit.Sts2.Core.GameActions
{
    public enum GameActionType
    {
        Combat,
        NonCombat,
        MapOpen
    }

    public abstract class GameAction
    {
        public abstract ulong OwnerId { get; }

        public abstract GameActionType ActionType { get; }

        protected internal abstract Task ExecuteAction();

        public abstract INetAction ToNetAction();
    }
}

namespace MegaCrit.Sts2.Core.Entities.Multiplayer
{
    public interface INetAction
    {
        void Serialize(PacketWriter writer);

        void Deserialize(PacketReader reader);

        GameAction ToGameAction(Player player);
    }
}

namespace MegaCrit.Sts2.Core.Multiplayer.Serialization
{
    // Numbers take their bit count rounded up to whole bytes, low byte first; a string is a
    // presence byte and, when present, its length-prefixed UTF-8.
    public class PacketWriter
    {
        private readonly MemoryStream stream = new();
        private readonly BinaryWriter writer;

        public PacketWriter() => writer = new BinaryWriter(stream);

        public void WriteString(string value)
        {
            writer.Write(value != null);
            if (value != null) writer.Write(value);
        }

        public void WriteInt(int value, int bits) => WriteULong((uint)value, bits);

        public void WriteULong(ulong value, int bits)
        {
            for (int shift = 0; shift < bits; shift += 8) writer.Write((byte)(value >> shift));
        }

        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }
    }

    public class PacketReader(byte[] data)
    {
        private readonly BinaryReader reader = new(new MemoryStream(data));

        public string ReadString() => reader.ReadBoolean() ? reader.ReadString() : null;

        public int ReadInt(int bits) => (int)ReadULong(bits);

        public ulong ReadULong(int bits)
        {
            ulong value = 0;
            for (int shift = 0; shift < bits; shift += 8) value |= (ulong)reader.ReadByte() << shift;
            return value;
        }
    }
}

namespace MegaCrit.Sts2.Core.GameActions.Multiplayer
{
    public abstract class PlayerChoiceContext {}

    public class BlockingPlayerChoiceContext : PlayerChoiceContext {}
}

namespace MegaCrit.Sts2.Core.Context
{
    // The stand-in runs every player on this machine; the first player of the run is this one's.
    public static class LocalContext
    {
        public static Player GetMe(RunState runState) => runState.Players[0];
    }
}

namespace MegaCrit.Sts2.Core.Hooks
{
    public static class Hook
    {
        // Every model in play is asked: the cards in each player's hand and the creatures' powers.
        public static bool ShouldPlay(CombatState combatState, CardModel card, out AbstractModel modelForHook, AutoPlayType autoPlayType)
        {
            modelForHook = combatState.Players.SelectMany(p => PileType.Hand.GetPile(p).Cards)
                .Concat<AbstractModel>(combatState.Creatures.SelectMany(c => c.Powers))
                .FirstOrDefault(m => !m.ShouldPlay(card, autoPlayType));
            return modelForHook == null;
        }

        // No stand-in model acts on a procured potion.
        public static Task AfterPotionProcured(RunState runState, CombatState combatState, PotionModel potion) => Task.CompletedTask;
    }
}

namespace MegaCrit.Sts2.Core.Factories
{
    public static class CardFactory
    {
        // Up to count distinct cards, picked with the given rng, as new cards of the player's.
        public static IEnumerable<CardModel> GetDistinctForCombat(Player player, IEnumerable<CardModel> cards, int count, Rng rng)
        {
            var pool = cards.Distinct().ToList();
            var picked = new List<CardModel>();
            while (picked.Count < count && pool.Count > 0)
            {
                var card = pool[rng.NextInt(pool.Count)];
                pool.Remove(card);
                var copy = card.ToMutable();
                copy.Owner = player;
                picked.Add(copy);
            }
            return picked;
        }
    }
}

namespace MegaCrit.Sts2.Core.Modding
{
    // The game calls the named static method of each class that carries this, once the mod is loaded.
    [AttributeUsage(AttributeTargets.Class)]
    public class ModInitializerAttribute(string initializerMethod) : Attribute
    {
        public string InitializerMethod { get; } = initializerMethod;
    }
}
